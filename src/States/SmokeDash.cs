/*
 * Dashes horizontally for 0.32 s while hitting everything around the body. OnEnter picks the
 * direction and grants cloak and invincibility buffs on the server. FixedUpdate moves the motor
 * and fires repeated blasts on the authority, while smoke puffs play on every client. Smoke is
 * spawned again on exit.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PlagueDoctor.States
{
    /// <summary>Рывок сквозь врагов в дыму: невидимость и удары по всем, через кого прошёл.</summary>
    public class SmokeDash : BaseSkillState
    {
        private const float Duration = 0.32f;
        private const float SpeedCoefficient = 7f;
        private const float HitInterval = 0.08f;

        private Vector3 _direction;
        private float _nextHit;
        private float _nextPuff;

        public override void OnEnter()
        {
            base.OnEnter();
            Anim.Play(this, "FullBody, Override", "SmokeDash");
            Util.PlaySound("Play_bandit2_shift_enter", gameObject);
            Smoke();
            Fx.FlaskBlast(characterBody.footPosition, 3f, true);

            // Movement input wins when its squared length is above 0.01; otherwise the aim
            // direction is used. Both are flattened and normalized, so the dash stays horizontal.
            _direction = inputBank != null && inputBank.moveVector.sqrMagnitude > 0.01f
                ? inputBank.moveVector
                : GetAimRay().direction;
            _direction.y = 0f;
            _direction.Normalize();

            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.Cloak, 2f);
                characterBody.AddTimedBuff(RoR2Content.Buffs.CloakSpeed, 2f);
                // Invincibility lasts 0.42 s, which is 0.1 s past the end of the dash.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.42f);
            }
        }

        private void Smoke()
        {
            if (PlagueDoctorContent.SmokeEffect != null && characterBody != null)
                EffectManager.SimpleEffect(PlagueDoctorContent.SmokeEffect, characterBody.footPosition, Quaternion.identity, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= _nextPuff)
            {
                _nextPuff = fixedAge + 0.05f;
                Fx.SmokePuff(characterBody.corePosition);
            }

            if (isAuthority && characterMotor != null)
            {
                // Motion is added to rootMotion each tick. At move speed 7 that is 49 units per
                // second, or about 15.7 units over the dash.
                characterMotor.rootMotion += _direction * moveSpeedStat * SpeedCoefficient * Time.fixedDeltaTime;
                // Downward velocity is cut to zero so the character does not sink during the dash,
                // and upward velocity is kept.
                characterMotor.velocity.y = Mathf.Max(characterMotor.velocity.y, 0f);

                if (fixedAge >= _nextHit)
                {
                    // Adding to the schedule keeps blasts on 0.08 s marks from time 0, instead of
                    // counting from the tick that fired, so a late tick catches up one blast per
                    // tick. Four or five blasts land over the dash, each with its own crit roll.
                    _nextHit += HitInterval;
                    new BlastAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = GetTeam(),
                        position = characterBody.corePosition,
                        radius = 3.5f,
                        baseDamage = damageStat * 1.5f,
                        procCoefficient = 0.5f,
                        falloffModel = BlastAttack.FalloffModel.None,
                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                        crit = RollCrit(),
                        damageType = Plague.Source(DamageSource.Utility, DamageType.Generic),
                    }.Fire();
                }
            }

            if (fixedAge >= Duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Smoke();
            Util.PlaySound("Play_bandit2_shift_exit", gameObject);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
