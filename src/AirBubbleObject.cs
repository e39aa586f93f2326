/*
 * Air bubble that rises one pixel per update while swaying sideways, and pops when it leaves
 * water. Once Pop is called, from the water probe in DoUpdate or from outside, movement stops and
 * six updates of pop animation run before Remove is set.
 */
using Microsoft.Xna.Framework;
using System;

namespace renbezo {
    class AirBubbleObject : BaseGameObject {
        public bool Popping => _RemoveFrames >= 0;
        public readonly bool IsBigBubble;

        public override bool RemoveOnSuspend => true;

        public override string SpriteBankName => Popping ? (IsBigBubble ? "AIR_BUBBLE_POP_LARGE" : "AIR_BUBBLE_POP_SMALL") : "AIR_BUBBLE";
        public override int SpriteIndex => Popping ? _RemoveFrames / 3 : (IsBigBubble ? Math.Min(FrameCount / 2, 4) : 0);

        private int _RemoveFrames = -1;

        public AirBubbleObject(TQGameScreen gameScreen, bool isBigBubble) : base(gameScreen, 0) {
            IsBigBubble = isBigBubble;
        }

        protected override void DoUpdate() {
            if (_RemoveFrames >= 0) {
                _RemoveFrames++;
                if (_RemoveFrames == 6) Remove = true;
            }
            else {
                int dxFrameChangeRate = IsBigBubble ? 2 : 3;
                int frameOffset = FrameCount % 90;
                // The 90-frame cycle is cut into ten 9-frame slices: 0 and 9 drift left at full
                // rate, 1 and 8 left at half rate, 3 and 6 right at half rate, 4 and 5 right at
                // full rate, and 2 and 7 hold still. Full rate is one pixel every 2 frames for a
                // big bubble and every 3 for a small one.
                switch (frameOffset / 9) {
                    case 0 or 9 :
                        X -= FrameCount % dxFrameChangeRate == 0 ? 1 : 0;
                        break;
                    case 3 or 6 :
                        X += FrameCount % (dxFrameChangeRate * 2) == 0 ? 1 : 0;
                        break;
                    case 4 or 5 :
                        X += FrameCount % dxFrameChangeRate == 0 ? 1 : 0;
                        break;
                    case 1 or 8 :
                        X -= FrameCount % (dxFrameChangeRate * 2) == 0 ? 1 : 0;
                        break;
                }
                Y--;
                // If any of the three probes, above the top or beside the left and right edges, is
                // outside water, the bubble pops.
                if (!Map.CheckForTilePropertyByPixel(new Point(X, Y - (IsBigBubble ? 17 : 4)), MapManager.TILEPROPS_WATER) || !Map.CheckForTilePropertyByPixel(new Point(X - (IsBigBubble ? 8 : 3), Y), MapManager.TILEPROPS_WATER) || !Map.CheckForTilePropertyByPixel(new Point(X + (IsBigBubble ? 8 : 3), Y), MapManager.TILEPROPS_WATER)) Pop();
            }
        }

        public void Pop() {
            if (_RemoveFrames < 0) {
                _RemoveFrames = 0;
            }
        }
    }
}
