/*
 * Shared enemy behaviour on top of BaseGameObject. Health is clamped to 0..MaxHealth, and Damage
 * either kills through Die or starts a grace period with optional knockback. DoUpdate counts both
 * timers down and calls OnExitKnockback as knockback ends, while Visible blinks according to the
 * grace timer. Subclasses supply the abstract stats and may override the timings, the knockback
 * step, the view clamp and the damage and collision hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace renbezo
{
    internal abstract class BaseGameEnemy : BaseGameObject
    {
        private int _Health;

        public bool Sighted;

        #region Inheritable

        public abstract int BestiaryID { get; }
        public abstract int MaxHealth { get; }
        public abstract int ContactDamage { get; }

        protected int InvulnerabilityTime;
        protected int KnockbackTime;

        public BaseGameEnemy(TQGameScreen gameScreen, int identifier) : base(gameScreen, identifier)
        {
            Health = MaxHealth;
        }

        #endregion


        public int Health
        {
            get => _Health;
            // Overkill stores 0, and negative damage heals no higher than MaxHealth. With
            // MaxHealth 3 and Health 1, a hit of 2 gives -1, which is stored as 0.
            set => _Health = Math.Clamp(value, 0, MaxHealth);
        }
        public override bool IsEnemy => true;

        protected virtual int GRACE_PERIOD_DURATION => 60;
        protected virtual int KNOCKBACK_DURATION => 30;

        public bool IsInvulnerable => InvulnerabilityTime > 0;
        public bool IsInKnockback => KnockbackTime > 0;

        public virtual bool Invincible => false;

        #region Virtual virtual funcs

        protected virtual int STANDARD_KNOCKBACK_X_CHANGE => -1;
        protected virtual int STANDARD_KNOCKBACK_Y_CHANGE => 3;

        /// <summary>
        /// Keeps a requested view point within 152 px horizontally and 82 px vertically of the
        /// enemy; with X at 400, an inputX of 600 becomes 552.
        /// </summary>
        public virtual void ModifyViewPoint(ref int inputX, ref int inputY)
        {
            inputX = Math.Clamp(inputX, X - 152, X + 152);
            inputY = Math.Clamp(inputY, Y - 82, Y + 82);
        }

        protected virtual void OnExitKnockback()
        {
            // no op
        }

        #endregion

        #region Overrides
        public override bool Visible
        {
            get
            {
                // not invulnerable = always visible
                if (InvulnerabilityTime == 0)
                {
                    return true;
                }

                // flashing on and off every frame
                if (InvulnerabilityTime < 30)
                {
                    return FrameCount % 2 == 0;
                }

                // on for three frames, off for three
                if (InvulnerabilityTime < 60)
                {
                    return FrameCount % 6 < 3;
                }

                // on for five frames, off for five
                return FrameCount % 10 < 5;
            }
        }
        protected override void DoUpdate()
        {
            // OnExitKnockback fires only on the update where the knockback count goes from 1 to 0.
            if (IsInvulnerable)
            {
                InvulnerabilityTime--;
            }

            if (IsInKnockback)
            {
                KnockbackTime--;
                if (KnockbackTime == 0)
                {
                    OnExitKnockback();
                }
            }
        }
        #endregion

        /// <summary>
        /// Moves by -DX horizontally and by 3 along positive Y on each call.
        /// </summary>
        protected void ApplyStandardKnockback()
        {
            MoveStepped(STANDARD_KNOCKBACK_X_CHANGE * DX, STANDARD_KNOCKBACK_Y_CHANGE, false);
        }

        /// <summary>
        /// A knockback origin of 0 leaves DX as it is.
        /// </summary>
        public void Damage(int damage, bool knockback = true, bool ignoreInvulnerable = false)
        {
            Damage(damage, 0, knockback, ignoreInvulnerable);
        }

        /// <summary>
        /// Hits during the grace period are dropped unless ignoreInvulnerable is set, and forced
        /// hits still lower Health but start no grace period or knockback. A nonzero
        /// knockbackOriginDX replaces DX, which ApplyStandardKnockback then moves against.
        /// </summary>
        public void Damage(int damage, int knockbackOriginDX, bool knockback = true, bool ignoreInvulnerable = false)
        {
            if (ignoreInvulnerable || InvulnerabilityTime == 0)
            {
                Health -= damage;
                TQAudio.PlaySound("damage2");
                if (Health == 0)
                {
                    Die();
                    return;
                }

                // Knockback starts only together with a grace period, so a subclass with a
                // GRACE_PERIOD_DURATION of 0 also gets no knockback.
                if (!ignoreInvulnerable && GRACE_PERIOD_DURATION > 0)
                {
                    InvulnerabilityTime = GRACE_PERIOD_DURATION;
                    if (knockback && KNOCKBACK_DURATION > 0)
                    {
                        KnockbackTime = KNOCKBACK_DURATION;
                        if (knockbackOriginDX != 0)
                        {
                            DX = knockbackOriginDX;
                        }
                    }
                }
            }
        }

        public virtual void Die()
        {
            Remove = true;
            _Game.NewObjects.Add(new GhostObject(_Game, this));
            TQAudio.PlaySound("ghost");
        }

        #region Virtual Special Processing

        public virtual void HandleSpecialGaldelioDamage()
        {
            // no op
        }

        public virtual bool HandleOwnCollisionChecks => false;
        public virtual void HandleCustomCollisionChecks(List<BaseGameObject> objects)
        {
            // no op
        }

        #endregion

        public virtual bool IsWithinScreen
        {
            get
            {
                // Hidden flash frames count as off screen, and a sprite rectangle that only partly
                // overlaps ViewRect also gives false.
                if (!Visible)
                {
                    return false;
                }

                var ourRect = SpriteBank.ImageRectFromHotspot;
                ourRect.Offset(X, Y);
                return _Game.ViewRect.Contains(ourRect);
            }
        }
    }
}
