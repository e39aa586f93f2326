/*
 * Reads one sprite bank record: a 20-character name, fourteen single-byte geometry fields, then
 * sixteen frames of two Int16 values each. For single-byte text that totals 20 + 14 + 64 = 98
 * bytes, the record size SpriteBanks uses to count banks. Geometry is relative to the hotspot, and
 * the Flipped properties mirror it horizontally about the hotspot column.
 */
using Microsoft.Xna.Framework;
using System.IO;

namespace renbezo
{
    internal class TQSpriteBank
    {
        private readonly TQSpriteFrame[] Frames = new TQSpriteFrame[16];

        public TQSpriteBank(BinaryReader reader)
        {
            // Names are uppercased and whitespace-trimmed so SpriteBanks can compare them with
            // uppercased lookups.
            Name = new string(reader.ReadChars(20)).Trim().ToUpperInvariant();
            Width = reader.ReadByte();
            Height = reader.ReadByte();
            // Hotspot, collision offsets and action spot are signed bytes, -128 to 127; sizes and
            // check distances are unsigned, 0 to 255.
            HotspotX = reader.ReadSByte();
            HotspotY = reader.ReadSByte();
            CollisionLeft = reader.ReadSByte();
            CollisionTop = reader.ReadSByte();
            CollisionWidth = reader.ReadByte();
            CollisionHeight = reader.ReadByte();
            ActionSpotX = reader.ReadSByte();
            ActionSpotY = reader.ReadSByte();
            FootCheckSideDistance = reader.ReadByte();
            SideCheckBehindDistance = reader.ReadByte();
            SideCheckAheadDistance = reader.ReadByte();
            HeadCheckAboveDistance = reader.ReadByte();
            for (int i = 0; i < 16; i++)
                Frames[i] = new TQSpriteFrame(reader, this);
        }

        public TQSpriteFrame this[int index] => Frames[index];

        public string Name;
        public int Width;
        public int Height;
        public int CollisionLeft;
        public int CollisionTop;
        public int CollisionWidth;
        public int CollisionHeight;
        public int HotspotX;
        public int HotspotY;
        public int ActionSpotX;
        public int ActionSpotY;
        public int FootCheckSideDistance;
        public int SideCheckBehindDistance;
        public int SideCheckAheadDistance;
        public int HeadCheckAboveDistance;

        public Rectangle ImageRectFromHotspot => new Rectangle(-HotspotX, -HotspotY, Width, Height);
        /// <summary>
        /// Mirroring maps pixel column x to -x: width 16 with HotspotX 4 spans -4..11 unflipped and
        /// -11..4 flipped, since 1 - 16 + 4 = -11.
        /// </summary>
        public Rectangle ImageRectFromHotspotFlipped => new Rectangle(1 - Width + HotspotX, -HotspotY, Width, Height);
        public Rectangle CollisionRectFromHotspot => new Rectangle(CollisionLeft, CollisionTop, CollisionWidth, CollisionHeight);
        /// <summary>
        /// Same mirror for the collision box: left -3 with width 6 spans -3..2, and 1 - 6 + 3 = -2
        /// gives -2..3 flipped.
        /// </summary>
        public Rectangle CollisionRectFromHotspotFlipped => new Rectangle(1 - CollisionWidth - CollisionLeft, CollisionTop, CollisionWidth, CollisionHeight);
        public Point ActionSpotFromHotspot => new Point(ActionSpotX, ActionSpotY);
        /// <summary>
        /// The action spot mirrors by negating X; Y is unchanged in every flipped form.
        /// </summary>
        public Point ActionSpotFromHotspotFlipped => new Point(-ActionSpotX, ActionSpotY);
    }
}
