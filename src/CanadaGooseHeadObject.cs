/*
 * Separate enemy object for a Canada goose's head, which mirrors its parent's visibility and
 * removes itself once the parent is removed. The parent positions it every update and calls Honk.
 * Honk is ignored while a cycle is running; otherwise it starts a 30-update cycle that shows
 * sprite frame 1 and fires sound projectiles early in the cycle.
 */
using Microsoft.Xna.Framework;

namespace renbezo {
    internal class CanadaGooseHeadObject : BaseGameEnemy {
        public override string SpriteBankName => "CANADA_GOOSE_HEAD";
        public override int SpriteIndex => _HonkTimer >= 0 ? 1 : 0;
        public override bool NoClipping => true;
        public override int BestiaryID => 0;
        public override int MaxHealth => 99;
        public override int ContactDamage => 0;
        public override bool Visible => _Parent.Visible;
        public override bool HandleOwnCollisionChecks => true;

        private readonly WaterfowlObject _Parent;
        private int _HonkTimer = -1;
        private const int QUACK_TIME = 30;
        private const int QUACK_FIRE_TIME = 15;

        public CanadaGooseHeadObject(TQGameScreen gameScreen, WaterfowlObject parent) : base(gameScreen, 0) {
            _Parent = parent;
        }

        protected override void DoUpdate() {
            base.DoUpdate();
            if (_Parent.Remove) {
                Remove = true;
                return;
            }
            if (_HonkTimer >= 0) {
                // Projectiles fire at _HonkTimer 1, 4, 7, 10 and 13, so each honk fires five
                // StrongSound projectiles.
                if (_HonkTimer % 3 == 1 && _HonkTimer < QUACK_FIRE_TIME) _Game.NewObjects.Add(new ProjectileObject(_Game, ProjectileType.StrongSound, 2, ProjectileOrigin.Other, ActionSpotX, ActionSpotY, DX));
                _HonkTimer++;
                if (_HonkTimer >= QUACK_TIME) _HonkTimer = -1;
            }
        }

        public void Honk() {
            if (_HonkTimer < 0) {
                PlaySoundIfNear("honk");
                _HonkTimer = 0;
            }
        }
    }
}
