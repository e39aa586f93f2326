/*
 * Decorative flag with no behaviour that loops eight sprite frames, advancing one frame every two
 * updates.
 */
namespace renbezo {
    class FlagObject : BaseGameObject {
        public override string SpriteBankName => "FLAG";
        public override int SpriteIndex => (FrameCount / 2) % 8;

        public FlagObject(TQGameScreen gameScreen, int identifier) : base(gameScreen, identifier) {

        }

        protected override void DoUpdate() {
            
        }
    }
}
