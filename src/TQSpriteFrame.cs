/*
 * Holds one of a bank's sixteen frames: its own source coordinates, read as two Int16 values, with
 * all size, collision, hotspot and action-spot values forwarded from the owning bank, so every
 * frame of a bank shares them.
 */
using System.IO;

namespace renbezo
{
    internal class TQSpriteFrame
    {
        private readonly TQSpriteBank _Owner;

        public TQSpriteFrame(BinaryReader reader, TQSpriteBank bank)
        {
            _Owner = bank;
            SourceX = reader.ReadInt16();
            SourceY = reader.ReadInt16();
        }

        public int Width => _Owner.Width;
        public int Height => _Owner.Height;
        public int CollisionLeft => _Owner.CollisionLeft;
        public int CollisionTop => _Owner.CollisionTop;
        public int CollisionWidth => _Owner.CollisionWidth;
        public int CollisionHeight => _Owner.CollisionHeight;
        public int HotspotX => _Owner.HotspotX;
        public int HotspotY => _Owner.HotspotY;
        public int ActionSpotX => _Owner.ActionSpotX;
        public int ActionSpotY => _Owner.ActionSpotY;
        public int SourceX;
        public int SourceY;
    }
}
