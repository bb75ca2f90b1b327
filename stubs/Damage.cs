// Stand-in for the game's damage: health, damage reports and events, blast attacks, effects and projectiles.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType { Generic = 0, DoT = 1 << 0 }

    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special, Equipment, DoT }

    public enum DamageColorIndex { Default, Poison }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
    }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public Vector3 position;
        public Vector3 force;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public float procCoefficient = 1f;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public GameObject attacker;
        public CharacterBody attackerBody;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public float damageDealt;
    }

    public class DamageDealtMessage
    {
        public GameObject victim;
        public GameObject attacker;
        public float damage;
        public bool crit;
        public Vector3 position;
        public DamageTypeCombo damageType;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        internal static void Dealt(DamageReport report, bool killed)
        {
            if (NetworkServer.active) onServerDamageDealt?.Invoke(report);
            onClientDamageNotified?.Invoke(new DamageDealtMessage
            {
                victim = report.victim.gameObject,
                attacker = report.attacker,
                damage = report.damageDealt,
                crit = report.damageInfo.crit,
                position = report.damageInfo.position,
                damageType = report.damageInfo.damageType,
            });
            if (killed) onCharacterDeathGlobal?.Invoke(report);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public static event Action<HealthComponent, float> onCharacterHealServer;

        public float health;

        public CharacterBody body { get; private set; }
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;
        public float combinedHealthFraction => fullHealth > 0f ? health / fullHealth : 0f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            health = fullHealth;
        }

        /// <summary>A dead or hidden-invincible victim takes nothing; a crit doubles; at 0 health the body dies.</summary>
        public void TakeDamage(DamageInfo info)
        {
            // A hidden-invincible victim is recognised by its buff only, and a crit always doubles
            // the damage here.
            if (!alive || body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return;
            float amount = info.crit ? info.damage * 2f : info.damage;
            health = Math.Max(0f, health - amount);
            CharacterMotor motor = body.characterMotor;
            if (motor) motor.ApplyForce(info.force);
            var report = new DamageReport
            {
                damageInfo = info,
                attacker = info.attacker,
                attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null,
                victim = this,
                victimBody = body,
                damageDealt = amount,
            };
            GlobalEventManager.Dealt(report, !alive);
            if (!alive) Destroy(gameObject);
        }

        /// <summary>
        /// procChainMask and nonRegen are ignored here; they change nothing about the amount healed
        /// or the event raised.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float healed = Math.Min(amount, fullHealth - health);
            health += healed;
            if (healed > 0f) onCharacterHealServer?.Invoke(this, healed);
            return healed;
        }
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public float procCoefficient = 1f;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        /// <summary>Hits each live body of another team whose core is within the radius plus its own, never the attacker.</summary>
        public int Fire()
        {
            var hits = CharacterBody.readOnlyInstancesList.Where(b =>
                b.gameObject != attacker && b.healthComponent && b.healthComponent.alive
                && b.teamComponent && b.teamComponent.teamIndex != teamIndex
                && (b.corePosition - position).magnitude <= radius + b.radius).ToList();
            foreach (CharacterBody body in hits)
            {
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage,
                    position = body.corePosition,
                    force = (body.corePosition - position).normalized * baseForce + bonusForce,
                    crit = crit,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    procCoefficient = procCoefficient,
                });
            }
            return hits.Count;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        /// <summary>Places a copy of the effect at its origin and scale, gone after 2 s.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // The transmit flag is ignored and the copy is made only on this machine; in the game
            // a transmitted effect is also sent to clients over the network.
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab);
            effect.name = effectPrefab.name;
            effect.transform.position = effectData.origin;
            effect.transform.rotation = effectData.rotation;
            effect.transform.localScale = Vector3.one * effectData.scale;
            UnityEngine.Object.Destroy(effect, 2f);
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
    }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public bool crit;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        public void FireProjectile(FireProjectileInfo info)
        {
            // The projectile is instantiated at once on this machine with no network spawn, unlike
            // the game's ProjectileManager, which spawns fired projectiles through Unity
            // networking on the server.
            GameObject projectile = UnityEngine.Object.Instantiate(info.projectilePrefab);
            projectile.name = info.projectilePrefab.name;
            projectile.transform.position = info.position;
            projectile.transform.rotation = info.rotation;
            projectile.GetComponent<ProjectileController>().owner = info.owner;
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            damage.damage = info.damage;
            damage.crit = info.crit;
        }
    }
}
