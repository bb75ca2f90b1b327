/*
 * Runs one swing of a three-step cane combo, with the step set by the stepped skill through
 * SetStep and sent to other clients in the state's network data. OnEnter scales the swing by
 * attack speed, and FixedUpdate calls Strike once at the hit time and returns to the main state
 * when the swing ends. Strike plays effects on every client, while only the authority fires the
 * blast and its echoes.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace PlagueDoctor.States
{
    /// <summary>
    /// Комбо тростью из трёх ударов. За каждые 100% скорости атаки сверх базовой удар
    /// повторяется эхом на половину урона (до трёх эхо).
    /// </summary>
    public class CaneSwing : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        private static readonly float[] DamageCoefficients = { 3.2f, 3.2f, 6f };
        private static readonly float[] BaseDurations = { 0.5f, 0.5f, 0.75f };
        private static readonly float[] StrikeFrames = { 8f, 8f, 11f };

        private const float EchoDamage = 0.5f;
        private const float ReachCenter = 1.3f;
        private const int MaxEchoes = 3;

        private int _step;
        private float _duration;
        private float _hitTime;
        private bool _fired;

        /// <summary>
        /// Clamping keeps the step a valid index into the three per-step arrays.
        /// </summary>
        public void SetStep(int i) => _step = Mathf.Clamp(i, 0, 2);

        public override void OnEnter()
        {
            base.OnEnter();
            _duration = BaseDurations[_step] / attackSpeedStat;
            _hitTime = _duration * (_step == 2 ? 0.45f : 0.35f);
            StartAimMode(2f);

            // кадр удара в клипе (30 кадров/с) подгоняем под момент удара
            float strikeTime = StrikeFrames[_step] / 30f;
            // The rate makes the clip's strike frame land at the hit time. For step 0 at attack
            // speed 1, the duration is 0.5 s and the hit is at 0.175 s. Frame 8 is at 8/30 ≈ 0.267
            // s, so the rate is ≈ 1.52. At attack speed 2 the times halve and the rate doubles to
            // ≈ 3.05.
            Anim.Play(this, "Gesture, Override", strikeTime / _hitTime, "Swing" + (_step + 1), "SlashBlade");
            Util.PlayAttackSpeedSound("Play_merc_sword_swing", gameObject, attackSpeedStat);
            CaneTrail.Set(this, true);

            // The finisher adds a push of 16 along the flattened aim. Aiming straight up or down
            // leaves a near-zero vector, which normalizes to zero and gives no push.
            if (_step == 2 && isAuthority && characterMotor != null)
            {
                Vector3 forward = GetAimRay().direction;
                forward.y = 0f;
                characterMotor.velocity += forward.normalized * 16f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!_fired && fixedAge >= _hitTime)
            {
                _fired = true;
                Strike();
            }
            if (fixedAge >= _duration && isAuthority)
                outer.SetNextStateToMain();
        }

        private void Strike()
        {
            Ray aimRay = GetAimRay();
            Vector3 center = characterBody.corePosition + aimRay.direction * ReachCenter;
            float radius = _step == 2 ? 1.9f : 1.5f;

            if (PlagueDoctorContent.SlashEffect != null)
                EffectManager.SpawnEffect(PlagueDoctorContent.SlashEffect, new EffectData { origin = center, scale = radius }, false);
            Fx.Splash(center);

            if (!isAuthority) return;

            // Echoes are whole attack speed above 1, capped at 3. Speed 2.5 gives floor(1.5) = 1
            // echo, and any speed below 2 gives none. A finisher at speed 2.5 deals 600% and then
            // 300%, and both blasts share one crit roll.
            int echoes = Mathf.Clamp(Mathf.FloorToInt(attackSpeedStat - 1f), 0, MaxEchoes);
            bool crit = RollCrit();
            for (int i = 0; i <= echoes; i++)
            {
                // Echoes hit the same sphere at half damage and half proc coefficient. Only the
                // first blast carries knockback and the finisher's upward launch.
                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = center,
                    radius = radius,
                    baseDamage = damageStat * DamageCoefficients[_step] * (i == 0 ? 1f : EchoDamage),
                    baseForce = i == 0 ? 600f : 0f,
                    bonusForce = _step == 2 && i == 0 ? Vector3.up * 1800f : Vector3.zero,
                    procCoefficient = i == 0 ? 1f : 0.5f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    crit = crit,
                    damageType = Plague.Source(DamageSource.Primary, DamageType.Generic),
                }.Fire();
            }

            // Each airborne strike also applies SmallHop with 4.
            if (characterMotor != null && !characterMotor.isGrounded)
                SmallHop(characterMotor, 4f);
        }

        public override void OnExit()
        {
            CaneTrail.Set(this, false);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step travels as one byte, and OnDeserialize reads it back so remote copies index
            // the same array entries.
            writer.Write((byte)_step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            _step = reader.ReadByte();
        }
    }
}
