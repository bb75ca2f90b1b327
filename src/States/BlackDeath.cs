using EntityStates;
using RoR2;
using UnityEngine;

namespace PlagueDoctor.States
{
    /// <summary>«Чёрная смерть», начало: взлёт на взрыве колбы.</summary>
    public class BlackDeathLeap : BaseSkillState
    {
        /// <summary>
        /// After this the hover state follows; the leap itself never damages.
        /// </summary>
        private const float Duration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            Anim.Play(this, "FullBody, Override", "UltLeap");
            // Forced, so the line plays even during the voice cooldown.
            Voice.Say(characterBody, Voice.Special, true);

            if (PlagueDoctorContent.ToxicBlast != null)
                EffectManager.SpawnEffect(PlagueDoctorContent.ToxicBlast, new EffectData { origin = characterBody.footPosition, scale = 4f }, false);
            Fx.FlaskBlast(characterBody.footPosition, 4f, false);

            if (isAuthority)
            {
                Vector3 forward = GetAimRay().direction;
                forward.y = 0f;
                characterMotor.Motor.ForceUnground(0.1f);
                // Example: 34 up plus 6 along flattened aim. Aiming straight up makes the forward
                // part zero, so the leap is purely vertical.
                characterMotor.velocity = Vector3.up * 34f + forward.normalized * 6f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= Duration && isAuthority)
                outer.SetNextState(new BlackDeathHover());
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>«Чёрная смерть»: короткое зависание в воздухе с хвостом миазмов перед ударом.</summary>
    public class BlackDeathHover : BaseSkillState
    {
        private const float Duration = 0.45f;

        private ParticleSystem _miasma;

        public override void OnEnter()
        {
            base.OnEnter();
            Anim.Play(this, "FullBody, Override", "UltHover");
            StartAimMode(2f);
            _miasma = Fx.Miasma(characterBody.transform);
        }

        /// <summary>
        /// Miasma and the full-body layer are stopped here, so an interrupted hover cleans up too.
        /// </summary>
        public override void OnExit()
        {
            Fx.Stop(_miasma);
            Anim.Stop(this, "FullBody, Override");
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                // Overwritten every tick: a slow 1.5 rise that cancels both gravity and the leap's
                // momentum.
                characterMotor.velocity = Vector3.up * 1.5f;
                if (fixedAge >= Duration)
                    outer.SetNextState(new BlackDeathSlam());
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>«Чёрная смерть», удар: пике вниз по взгляду и взрыв чумы при приземлении.</summary>
    public class BlackDeathSlam : BaseSkillState
    {
        private const float DiveSpeed = 60f;
        /// <summary>The dive always points at least this far down, so it never rises.</summary>
        private const float MaxAimY = -0.5f;
        /// <summary>Without reaching the ground the slam lands anyway after this long.</summary>
        private const float MaxDuration = 1f;
        private const float Radius = 10f;
        /// <summary>1200% of the texts.</summary>
        private const float DamageCoefficient = 12f;

        private Vector3 _direction;
        private bool _landed;

        public override void OnEnter()
        {
            base.OnEnter();
            Anim.Play(this, "FullBody, Override", "UltSlam");
            CaneTrail.Set(this, true);

            if (isAuthority)
            {
                _direction = GetAimRay().direction;
                _direction.y = Mathf.Min(_direction.y, MaxAimY);
                _direction.Normalize();
                characterMotor.velocity = _direction * DiveSpeed;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (_landed) return;
            if (characterMotor.isGrounded || fixedAge >= MaxDuration)
            {
                _landed = true;
                Land();
            }
            else if (isAuthority)
            {
                // Overwritten every tick, like the hover, so gravity does not bend the dive.
                characterMotor.velocity = _direction * DiveSpeed;
            }
        }

        private void Land()
        {
            Vector3 feet = characterBody.footPosition;
            // The effects play on every client; the blast is dealt by the authority only.
            if (PlagueDoctorContent.SlamEffect != null)
                EffectManager.SpawnEffect(PlagueDoctorContent.SlamEffect, new EffectData { origin = feet, scale = Radius }, false);
            Fx.Shockwave(feet, Radius);
            if (!isAuthority) return;

            // A Special hit detonates the victim's plague through Plague's own damage hook.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = feet,
                radius = Radius,
                baseDamage = damageStat * DamageCoefficient,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                crit = RollCrit(),
                damageType = Plague.Source(DamageSource.Special),
            }.Fire();
            outer.SetNextStateToMain();
        }

        /// <summary>The trail and the full-body layer are stopped here, so an interrupted slam cleans up too.</summary>
        public override void OnExit()
        {
            CaneTrail.Set(this, false);
            Anim.Stop(this, "FullBody, Override");
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
