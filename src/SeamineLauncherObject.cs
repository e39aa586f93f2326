/*
 * An invisible spawner that releases a SeamineObject at its own position every 225 frames. It does
 * so only while no object with its identifier exists and it lies outside the view inflated by 32
 * px. Alternate launchers switch kind on each 225-frame step.
 */
using System;
using Microsoft.Xna.Framework;

namespace renbezo
{
    internal class SeamineLauncherObject : BaseGameObject
    {
        private const int RELEASE_FREQUENCY = 225;

        private readonly MineKind _Kind;

        public SeamineLauncherObject(TQGameScreen gameScreen, MineKind mineKind, int identifier) : base(gameScreen,
            identifier)
        {
            _Kind = mineKind;
        }

        public override string SpriteBankName => "";

        public override int SpriteIndex => 0;

        public override bool Visible => false;

        public override bool NoClipping => true;

        protected override void DoUpdate()
        {
            if (FrameCount % RELEASE_FREQUENCY == 0 && _Game.ObjectWithIdentifierExists(Identifier, this) == false)
            {
                // mines only spawn when the launcher is outside a rect around (and 32 px beyond) the screen,
                // so they never pop into view.
                var safeRect = _Game.ViewRect;
                safeRect.Inflate(32,32);

                MineKind kind;
                if (_Kind == MineKind.Alternate)
                {
                    // Frame 450 gives step 2, a bouncing mine; frame 675 gives step 3, a seeking
                    // one.
                    kind = ((FrameCount / RELEASE_FREQUENCY % 2 == 0) ? MineKind.Bouncing : MineKind.Seeking);
                }
                else
                {
                    kind = _Kind;
                }

                if (!safeRect.Contains(new Point(X, Y)))
                {
                    _Game.NewObjects.Add(new SeamineObject(_Game, kind, Identifier) {X = X, Y = Y});
                }
                else
                {
                    // If FrameCount rises by one per update, winding back 112 repeats this check
                    // 112 frames later, with the same Alternate choice.
                    FrameCount -= 112;
                }
            }
        }
    }
}
