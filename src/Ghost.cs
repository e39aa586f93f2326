using Microsoft.Xna.Framework;
using System;

namespace renbezo
{
    /// <summary>
    /// A special visual effect; it copies the given BaseGameObject, and uses a timer to make it disappear.
    /// It's not itself collidable, or interactive in any way besides allowing movement.
    /// It has a Filter mask to give the Ghost effect (i.e. white-out but mostly preserving the original image).
    /// </summary>
    class GhostObject : BaseGameObject
    {
        public string DisappearMessage;

        /// <summary>
        /// The source's sprite state, copied at creation.
        /// </summary>
        readonly string _SpriteBankName;
        readonly int _SpriteIndex;
        
        /// <summary>
        /// Copies position, facing and sprite once, at creation, and reuses the source's
        /// Identifier. Later changes to the source do not show on the ghost.
        /// </summary>
        public GhostObject(TQGameScreen gameScreen, BaseGameObject source) : base (gameScreen, source.Identifier)
        {
            X = source.X;
            Y = source.Y;
            Flipped = source.Flipped;
            _SpriteBankName = source.SpriteBankName;
            _SpriteIndex = source.SpriteIndex;
        }

        public GhostObject(TQGameScreen gameScreen, BaseGameObject source, string disappearMessage) : this(gameScreen, source)
        {
            DisappearMessage = disappearMessage;
        }
        
        public override string SpriteBankName => _SpriteBankName;
        public override int SpriteIndex => _SpriteIndex;
        public override byte[] Filter => TQBmpFilter.GhostFilter;
        public override bool RemoveOnSuspend => true;
        public override bool NoClipping => true;
        public override bool InFrontOfForeground => true;

        // a sway side to side while rising.
        protected override void DoUpdate()
        {
            int eX;
            // Splits a 60-frame cycle into ten 6-frame steps, 0 to 9. The default case is reached
            // only if FrameCount is negative.
            switch (FrameCount % 60 / 6) {
                case 0: eX = -2; break;
                case 1: eX = -1; break;
                case 2: eX = 0; break;
                case 3: eX = 1; break;
                case 4: eX = 2; break;
                case 5: eX = 2; break;
                case 6: eX = 1; break;
                case 7: eX = 0; break;
                case 8: eX = -1; break;
                case 9: eX = -2; break;
                default: eX = 0; break;
            }

            // ±2 moves one pixel every frame and ±1 moves one pixel on even frames. Each 6-frame
            // step has three even frames, so over the cycle this gives -6-3+0+3+6+6+3+0-3-6 = 0,
            // with no net horizontal drift.
            switch (eX) {
                case -2:
                    X--;
                    break;
                case -1:
                    if (FrameCount % 2 == 0) {
                        X--;
                    }
                    break;
                case 0:
                    break;
                case 1:
                    if (FrameCount % 2 == 0) {
                        X++;
                    }
                    break;
                case 2:
                    X++;
                    break;
                default:
                    break;
            }

            // Rises one pixel every frame, so 60 pixels per sway cycle.
            Y--;
        }
    }

    /// <summary>
    /// A small debris particle that flies out and falls.
    /// </summary>
    class ParticleObject : BaseGameObject
    {
        public ParticleObject(TQGameScreen gameScreen, Point origin) : base(gameScreen, 0)
        {
            // these are randomized-upon-creation, it doesn't need to update anything after
            int px = _Game.RNG.Next(-6, 6), py = _Game.RNG.Next(-6, 6);
            // Picks one of four sprite indices (0 to 3). It is fixed for the particle's lifetime.
            _Kind = _Game.RNG.Next(4);

            X = origin.X + px;
            Y = origin.Y + py;

            // px comes from Next(-6, 6), which gives -6 to 5, so every value has a case. 0 maps to
            // +1, so _HorzSpeed is never zero.
            switch (px) {
                case -6: case -5:
                    _HorzSpeed = -3; break;
                case -4: case -3: case -2:
                    _HorzSpeed = -2; break;
                case -1:
                    _HorzSpeed = -1; break;
                case 0:
                    _HorzSpeed = 1; break;
                case 1: case 2: case 3:
                    _HorzSpeed = 2; break;
                case 4: case 5:
                    _HorzSpeed = 3; break;
            }
            // py is also -6 to 5. Particles spawned higher start with a stronger upward push
            // (-15), lower ones with a weaker one (-3).
            switch (py) {
                case -6: case -5: case -4: case -3:
                    _VertStage = -15; break;
                case -2: case -1: case 0: case 1:
                    _VertStage = -11; break;
                case 2: case 3: case 4:
                    _VertStage = -7; break;
                case 5:
                    _VertStage = -3; break;
            }
        }
        
        public override bool RemoveOnSuspend => true;
        public override string SpriteBankName => "DESTRUCTIBLE_PARTICLE";
        public override int SpriteIndex => _Kind;
        public override bool NoClipping => true;
        public override bool InFrontOfForeground => true;
        readonly int _HorzSpeed;
        int _VertStage;
        readonly int _Kind;

        // a small bounce out and down; the initial pos is much like half a disk.
        protected override void DoUpdate()
        {
            X += _HorzSpeed;
            // Integer division truncates toward zero. A start of -15 gives -3 px per frame, stages
            // -3 to 3 give 0, and the fall caps at 7 px once the stage reaches 28. The stage never
            // stops growing.
            Y += Math.Min(_VertStage / 4, 7);
            _VertStage++;
        }
    }
}
