/*
 * Fixed emitter that releases an air bubble from its action spot every 45 updates. Every third
 * release is a big bubble, but only once the player owns the Swim powerup.
 */
using Microsoft.Xna.Framework;

namespace renbezo {
    class AirBubbleSpawnerObject : BaseGameObject {
        public override string SpriteBankName => "BUBBLE_SPAWNER";
        public override int SpriteIndex => 0;
        public override bool SpawnAtBack => true;
        public override bool NoClipping => true;

        private const int BUBBLE_RELEASE_DELAY = 45;
        private const int BIG_BUBBLE_FREQUENCY = 3;

        public AirBubbleSpawnerObject(TQGameScreen gameScreen, int identifier) : base(gameScreen, identifier) {
        }

        protected override void DoUpdate() {
            if (FrameCount % BUBBLE_RELEASE_DELAY == BUBBLE_RELEASE_DELAY - 1) {
                // Releases happen at FrameCount 44, 89, 134 and 179; of these, only 44 and 179
                // satisfy FrameCount % 135 == 44.
                bool isBigBubble = (FrameCount % (BUBBLE_RELEASE_DELAY * BIG_BUBBLE_FREQUENCY) == BUBBLE_RELEASE_DELAY - 1) && _Game.GameData.Powerups[PowerupType.Swim];
                var anchor = GetAnchorPointPosition(RepositionAnchor.ActionSpot);
                _Game.NewObjects.Add(new AirBubbleObject(_Game, isBigBubble) { X = anchor.X, Y = anchor.Y });
            }
        }
    }
}
