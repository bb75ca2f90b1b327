/*
 * Smashes a flask at the feet and launches the character along the aim. Effects play on every
 * client. Only the authority fires the 400% blast, spawns the acid pool at 50% and sets the launch
 * velocity. After 0.25 s the authority returns to the main state.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace PlagueDoctor.States
{
    /// <summary>Колба разбивается под ногами, оставляет лужу яда и швыряет доктора по направлению взгляда.</summary>
    public class FlyingFlask : BaseSkillState
    {
        private const float Duration = 0.25f;
        private const float Radius = 7f;

        public override void OnEnter()
        {
            base.OnEnter();
            Anim.Play(this, "Gesture, Override", "ThrowFlask");

            Vector3 feet = characterBody.footPosition;
            if (PlagueDoctorContent.ToxicBlast != null)
                EffectManager.SpawnEffect(PlagueDoctorContent.ToxicBlast, new EffectData { origin = feet, scale = Radius }, false);
            Fx.FlaskBlast(feet, Radius, false);

            if (!isAuthority) return;

            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = feet,
                radius = Radius,
                baseDamage = damageStat * 4f,
                baseForce = 1200f,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                crit = RollCrit(),
                damageType = Plague.Source(DamageSource.Secondary, DamageType.Generic),
            }.Fire();
            FirePool(feet, 0.5f);

            Vector3 launch = GetAimRay().direction * 30f;
            // The vertical part is raised to at least zero and then gains 13. Aiming straight down
            // gives (0, 13, 0). A level aim gives 30 forward and 13 up, and aiming 45° up gives
            // about 21 forward and 34 up.
            launch.y = Mathf.Max(launch.y, 0f) + 13f;
            // Ungrounding first lets the new velocity take the motor off the ground.
            characterMotor.Motor.ForceUnground(0.1f);
            characterMotor.velocity = launch;
        }

        /// <summary>
        /// Without an acid pool prefab no pool is made. The pool rolls its own crit, separately
        /// from the blast's.
        /// </summary>
        private void FirePool(Vector3 position, float coefficient)
        {
            if (PlagueDoctorContent.AcidPool == null) return;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = PlagueDoctorContent.AcidPool,
                position = position,
                rotation = Quaternion.identity,
                owner = gameObject,
                damage = damageStat * coefficient,
                crit = RollCrit(),
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= Duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
