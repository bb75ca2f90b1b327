/*
 * Adds a playable survivor built from a clone of the Bandit2 body, along with a stacking plague
 * debuff, four skills and localized text. On Awake, Plugin stores the shared logger and plugin
 * folder, registers a content pack provider, patches the language lookup and hooks up the plague
 * mechanics. When the game loads content, PlagueDoctorContent.Build loads game assets by internal
 * path through GameAssets and fills one ContentPack with the buff, body, skills and survivor,
 * which is copied out afterwards. Plague runs only on the server: hits from the body whose index
 * matches add debuff stacks and record the infection in a shared dictionary. Each fixed step then
 * fires queued epidemics, deals periodic damage to infected targets and heals nearby doctors once
 * a second. BodyIndex is set only when the body catalog becomes available, so IsDoctor returns
 * false until then.
 */
using BepInEx;
using BepInEx.Logging;
using RoR2.ContentManagement;

using HarmonyLib;

using RoR2;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace PlagueDoctor
{
    /// <summary>
    /// Caches textures loaded from the icons folder beside the plugin, keyed by file name without
    /// extension.
    /// </summary>
    internal static class Icons
    {
        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();

        public static Texture2D Texture(string name)
        {
            // A missing file is also cached, as null, so TryGetValue succeeds for it and the disk
            // is checked only once per name.
            if (_textures.TryGetValue(name, out Texture2D cached)) return cached;
            string path = Path.Combine(Plugin.Folder, "icons", name + ".png");
            Texture2D texture = null;
            if (File.Exists(path))
            {
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // PNG's own dimensions.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
                texture.name = "texPlagueDoctor_" + name;
            }
            _textures[name] = texture;
            return texture;
        }

        /// <summary>
        /// Builds a new sprite on every call, covering the whole texture with its pivot at the
        /// centre. It returns null when the icon file is missing.
        /// </summary>
        public static Sprite Sprite(string name)
        {
            Texture2D texture = Texture(name);
            return texture
                ? UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f))
                : null;
        }
    }

    /// <summary>
    /// Server-side plague logic. Hits add stacks, stacks drive periodic damage, five stacks cause
    /// an area epidemic, Special hits detonate all stacks, and infected enemies heal nearby
    /// doctors.
    /// </summary>
    internal static class Plague
    {
        public const int EpidemicStacks = 5;
        /// <summary>
        /// Damage values are multiples of the attacker's damage stat. With damage 15 and 3 stacks,
        /// one tick deals 15 * 0.35 * 3 = 15.75.
        /// </summary>
        private const float TickDamage = 0.35f;
        private const float EpidemicDamage = 3f;
        private const float EpidemicRadius = 9f;
        private const float DetonateDamagePerStack = 1.5f;

        /// <summary>
        /// The radius is compared squared against distances. Each infected enemy heals 0.4% of full
        /// health per second, with at most 10 counted, so the heal is capped at 4%.
        /// </summary>
        private const float HealRadius = 30f;
        private const float HealPerEnemy = 0.004f;

        /// <summary>
        /// Per-victim record of the most recent attacker and the fixed time of the next damage
        /// tick.
        /// </summary>
        private sealed class Infection
        {
            public GameObject Attacker;
            public float NextTick;
        }

        /// <summary>
        /// An entry is removed in FixedUpdate once its body is gone or dead or has no stacks left,
        /// and the whole dictionary is cleared when a run is destroyed.
        /// </summary>
        private static readonly Dictionary<HealthComponent, Infection> _infected =
            new Dictionary<HealthComponent, Infection>();
        /// <summary>
        /// Victims that reached the epidemic threshold wait here until the next fixed step. Each
        /// victim appears at most once.
        /// </summary>
        private static readonly List<ValueTuple<CharacterBody, GameObject>> _epidemics =
            new List<ValueTuple<CharacterBody, GameObject>>();

        private static float _nextHeal;

        /// <summary>
        /// Call this once. The subscriptions are never removed, and clearing at run end keeps
        /// components from an old run out of the tables.
        /// </summary>
        public static void Initialize()
        {
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
            RoR2Application.onFixedUpdate += FixedUpdate;
            Run.onRunDestroyGlobal += _ =>
            {
                _infected.Clear();
                _epidemics.Clear();
            };
        }

        /// <summary>
        /// Converts a DamageType into a combo that also carries the skill slot, which OnDamageDealt
        /// uses to choose the effect.
        /// </summary>
        public static DamageTypeCombo Source(DamageSource source, DamageType type = DamageType.Generic)
        {
            DamageTypeCombo combo = type;
            combo.damageSource = source;
            return combo;
        }

        /// <summary>
        /// BodyIndex stays None until the catalog callback in Build runs, so no body counts as a
        /// doctor before then.
        /// </summary>
        private static bool IsDoctor(CharacterBody body)
        {
            return body && PlagueDoctorContent.BodyIndex != BodyIndex.None && body.bodyIndex == PlagueDoctorContent.BodyIndex;
        }

        private static void OnDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report?.damageInfo == null || !IsDoctor(report.attackerBody)) return;
            if (!report.victimBody || !report.victim || !report.victim.alive) return;
            DamageTypeCombo type = report.damageInfo.damageType;
            // Plague ticks and detonations carry the DoT flag, so this check keeps them from
            // adding stacks or detonating again.
            if ((type.damageType & DamageType.DoT) != 0) return;

            // A Special hit does not add stacks. It consumes the stacks the victim already has.
            if (type.damageSource == DamageSource.Special)
            {
                Detonate(report.victimBody, report.attackerBody);
                return;
            }
            // Secondary and Utility hits add 2 stacks. Primary hits and any other source,
            // including epidemic blasts, add 1.
            int stacks = type.damageSource == DamageSource.Secondary || type.damageSource == DamageSource.Utility ? 2 : 1;
            AddStacks(report.victimBody, report.attacker, stacks);
        }

        /// <summary>
        /// Adds the given number of stacks and creates an Infection record if the victim has none
        /// yet. The latest attacker replaces the stored one, so later ticks scale with that
        /// attacker's stats.
        /// </summary>
        public static void AddStacks(CharacterBody victim, GameObject attacker, int stacks)
        {
            if (!PlagueDoctorContent.PlagueBuff || !victim.healthComponent) return;
            for (int i = 0; i < stacks; i++) victim.AddBuff(PlagueDoctorContent.PlagueBuff);
            if (!_infected.TryGetValue(victim.healthComponent, out Infection infection))
            {
                // The first tick comes half a second after infection rather than right away.
                infection = new Infection { NextTick = Time.fixedTime + 0.5f };
                _infected[victim.healthComponent] = infection;
            }
            infection.Attacker = attacker;
            // Once the buff count reaches 5, the victim is queued once. Any keeps a second trigger
            // in the same step from queuing it twice.
            if (victim.GetBuffCount(PlagueDoctorContent.PlagueBuff) >= EpidemicStacks
                && !_epidemics.Any(e => e.Item1 == victim)) _epidemics.Add((victim, attacker));
        }

        /// <summary>
        /// Epidemics run before the tick loop. An epidemic clears the victim's stacks, so that
        /// victim is dropped from _infected in the same pass unless the blast gave it new stacks.
        /// </summary>
        private static void FixedUpdate()
        {
            if (!NetworkServer.active || !PlagueDoctorContent.PlagueBuff) return;
            if (_epidemics.Count > 0)
            {
                // The queue is copied and cleared before any blast fires, so entries added while
                // epidemics are processed wait for the next step and the list is not changed
                // mid-loop.
                List<ValueTuple<CharacterBody, GameObject>> queued = _epidemics.ToList();
                _epidemics.Clear();
                foreach (var (victim, attacker) in queued) Epidemic(victim, attacker);
            }
            float now = Time.fixedTime;
            // Iterates over a copy of the keys because entries are removed inside the loop.
            foreach (HealthComponent key in _infected.Keys.ToList())
            {
                Infection infection = _infected[key];
                // Unity's null check also catches health components whose objects have been
                // destroyed.
                CharacterBody victim = key ? key.body : null;
                int count = victim ? victim.GetBuffCount(PlagueDoctorContent.PlagueBuff) : 0;
                if (!victim || !key.alive || count <= 0) { _infected.Remove(key); continue; }
                if (now < infection.NextTick) continue;
                CharacterBody attacker = infection.Attacker ? infection.Attacker.GetComponent<CharacterBody>() : null;
                // The tick interval is 1 / attack speed, with attack speed floored at 1, so ticks
                // never come more than a second apart. At attack speed 2, ticks come every 0.5 s.
                float rate = attacker ? Mathf.Max(1f, attacker.attackSpeed) : 1f;
                infection.NextTick = now + 1f / rate;
                // The timer still moves forward without an attacker body, so no damage is dealt,
                // but the entry stays until its stacks run out.
                if (attacker == null) continue;
                // Damage grows with the current stack count. The proc coefficient of 0 keeps ticks
                // from triggering item effects.
                key.TakeDamage(new DamageInfo
                {
                    attacker = infection.Attacker,
                    inflictor = infection.Attacker,
                    damage = attacker.damage * TickDamage * count,
                    position = victim.corePosition,
                    damageType = Source(DamageSource.DoT, DamageType.DoT),
                    damageColorIndex = DamageColorIndex.Poison,
                    procCoefficient = 0f,
                });
            }
            // Healing runs once per second, whatever the fixed step rate.
            if (now >= _nextHeal)
            {
                _nextHeal = now + 1f;
                HealDoctors();
            }
        }

        /// <summary>
        /// Clears all of the victim's stacks even if the attacker no longer has a body, then fires
        /// a 9-unit blast at 3x the owner's damage with no falloff. Each hit is neither DoT nor
        /// Special, so it adds one stack through OnDamageDealt.
        /// </summary>
        private static void Epidemic(CharacterBody victim, GameObject attacker)
        {
            if (!victim || !attacker) return;
            CharacterBody owner = attacker.GetComponent<CharacterBody>();
            victim.SetBuffCount(PlagueDoctorContent.PlagueBuff.buffIndex, 0);
            if (!owner) return;
            Vector3 position = victim.corePosition;
            if (PlagueDoctorContent.ToxicBlast)
                EffectManager.SpawnEffect(PlagueDoctorContent.ToxicBlast,
                    new EffectData { origin = position, scale = EpidemicRadius }, true);
            new BlastAttack
            {
                attacker = attacker,
                inflictor = attacker,
                teamIndex = owner.teamComponent.teamIndex,
                position = position,
                radius = EpidemicRadius,
                baseDamage = owner.damage * EpidemicDamage,
                procCoefficient = 0.5f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                crit = owner.RollCrit(),
                damageColorIndex = DamageColorIndex.Poison,
                damageType = Source(DamageSource.NoneSpecified),
            }.Fire();
        }

        /// <summary>
        /// Consumes every stack for one hit of 1.5x damage per stack, and the effect grows with the
        /// count. With damage 15 and 4 stacks: 90 damage, effect scale 7.
        /// </summary>
        private static void Detonate(CharacterBody victim, CharacterBody attacker)
        {
            int count = victim.GetBuffCount(PlagueDoctorContent.PlagueBuff);
            if (count <= 0 || !victim.healthComponent) return;
            victim.SetBuffCount(PlagueDoctorContent.PlagueBuff.buffIndex, 0);
            if (PlagueDoctorContent.ToxicBlast)
                EffectManager.SpawnEffect(PlagueDoctorContent.ToxicBlast,
                    new EffectData { origin = victim.corePosition, scale = 3f + count }, true);
            // This hit is flagged DoT, so it does not feed back into OnDamageDealt. Its proc
            // coefficient of 1 still lets it trigger items.
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                damage = attacker.damage * DetonateDamagePerStack * count,
                position = victim.corePosition,
                crit = attacker.RollCrit(),
                damageType = Source(DamageSource.DoT, DamageType.DoT),
                damageColorIndex = DamageColorIndex.Poison,
                procCoefficient = 1f,
            });
        }

        /// <summary>
        /// For each living doctor, counts tracked infections within 30 units and heals by that
        /// count. With full health 500 and 3 infected enemies: 500 * 0.004 * 3 = 6 HP.
        /// </summary>
        private static void HealDoctors()
        {
            foreach (CharacterBody doctor in CharacterBody.readOnlyInstancesList)
            {
                if (!IsDoctor(doctor) || !doctor.healthComponent || !doctor.healthComponent.alive) continue;
                int infected = 0;
                foreach (HealthComponent key in _infected.Keys)
                {
                    // The == null comparison uses Unity's overload, so destroyed components are
                    // skipped.
                    if (key == null || key.body == null) continue;
                    if ((key.body.corePosition - doctor.corePosition).sqrMagnitude <= HealRadius * HealRadius) infected++;
                }
                if (infected <= 0) continue;
                // Passes a default proc chain mask. The final true marks the heal as non-regen.
                doctor.healthComponent.Heal(doctor.healthComponent.fullHealth * HealPerEnemy * Mathf.Min(infected, 10), default, true);
            }
        }
    }

    /// <summary>
    /// Content pack provider for the survivor. Its static fields are filled by Build and read by
    /// Plague and other code.
    /// </summary>
    internal sealed class PlagueDoctorContent : IContentPackProvider
    {
        public string identifier => Plugin.Guid;

        private readonly ContentPack _pack = new ContentPack();

        public static GameObject BodyPrefab;
        /// <summary>
        /// Set to a real index only by the body catalog callback registered in Build.
        /// </summary>
        public static BodyIndex BodyIndex = BodyIndex.None;
        public static BuffDef PlagueBuff;
        public static GameObject AcidPool;
        public static GameObject ToxicBlast;
        public static GameObject SlamEffect;
        public static GameObject SmokeEffect;
        public static GameObject SlashEffect;

        /// <summary>
        /// Private field on GenericSkill, written by Assign to give each cloned skill slot a new
        /// family.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A failure in Build is logged and swallowed. Loading still reports completion, and the
        /// pack keeps whatever was added before the error.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            try { Build(); }
            catch (Exception e) { Plugin.Log.LogError("Plague Doctor could not be built: " + e); }
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// Hands the pack filled by Build to the game.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(_pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// The order matters. Effect assets and the buff come first, then the cloned body with its
        /// stats and skills, then the optional model swap, then the survivor that references the
        /// body and its display.
        /// </summary>
        private void Build()
        {
            AcidPool = GameAssets.Load<GameObject>("Assets/RoR2/Base/Characters/Croco/Skills/CrocoLeapAcid.prefab");
            ToxicBlast = GameAssets.Load<GameObject>("Assets/RoR2/Base/Characters/Croco/Skills/CrocoLeapExplosion.prefab");
            SlamEffect = GameAssets.Load<GameObject>("Assets/RoR2/Base/Characters/Loader/Skills/LoaderGroundSlam.prefab");
            SmokeEffect = GameAssets.Load<GameObject>("Assets/RoR2/Base/Characters/Bandit2/Skills/Bandit2SmokeBomb.prefab");
            SlashEffect = GameAssets.Load<GameObject>("Assets/RoR2/Base/Common/VFX/Stylized(Omni)/OmniImpactVFXSlash.prefab");

            PlagueBuff = ScriptableObject.CreateInstance<BuffDef>();
            PlagueBuff.name = "bdPlagueDoctorPlague";
            PlagueBuff.canStack = true;
            PlagueBuff.isDebuff = true;
            PlagueBuff.buffColor = new Color(0.45f, 0.95f, 0.3f);
            _pack.buffDefs.Add(new[] { PlagueBuff });
            // The icon assignment waits until the buff catalog is available, and reuses the
            // vanilla Poisoned buff icon.
            BuffCatalog.availability.CallWhenAvailable(() =>
            {
                PlagueBuff.iconSprite = RoR2Content.Buffs.Poisoned.iconSprite;
            });

            // The clone lives under an inactive container (see CloneNetworked), so it acts only as
            // a template.
            BodyPrefab = CloneNetworked(GameAssets.Load<GameObject>("Assets/RoR2/Base/Characters/Bandit2/Bandit2Body.prefab"), "PlagueDoctorBody");
            SetUpBody(BodyPrefab.GetComponent<CharacterBody>());
            CharacterBody bodyComponent = BodyPrefab.GetComponent<CharacterBody>();
            bodyComponent.preferredPodPrefab = GameAssets.Load<GameObject>("Assets/RoR2/Base/Interactables/Vehicles/SurvivorPod/SurvivorPod.prefab");
            bodyComponent.preferredInitialStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterMain));
            SetUpSkills(BodyPrefab.GetComponent<SkillLocator>());

            // If the custom model loads, it replaces the clone's model and the display is built
            // from the body's container. Otherwise the survivor uses the Bandit2 display prefab.
            bool customModel = DoctorModel.Load(Plugin.Folder);
            if (customModel) DoctorModel.ReplaceModel(BodyPrefab);
            _pack.bodyPrefabs.Add(new[] { BodyPrefab });
            // The index can only be looked up after the catalog is built, so it is set in a
            // callback.
            BodyCatalog.availability.CallWhenAvailable(() => BodyIndex = BodyCatalog.FindBodyIndex(BodyPrefab));

            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "PlagueDoctor";
            survivor.bodyPrefab = BodyPrefab;
            survivor.displayPrefab = customModel ? DoctorModel.MakeDisplay(BodyPrefab.transform.parent)
                                                  : GameAssets.Load<GameObject>("Assets/RoR2/Base/Characters/Bandit2/Bandit2Display.prefab");
            survivor.displayNameToken = "PLAGUEDOCTOR_NAME";
            survivor.descriptionToken = "PLAGUEDOCTOR_DESCRIPTION";
            survivor.outroFlavorToken = "PLAGUEDOCTOR_OUTRO";
            survivor.mainEndingEscapeFailureFlavorToken = "PLAGUEDOCTOR_FAIL";
            survivor.primaryColor = new Color(0.45f, 0.95f, 0.3f);
            survivor.desiredSortPosition = 100f;
            _pack.survivorDefs.Add(new[] { survivor });

            // Registers the entity states that the skill definitions activate.
            _pack.entityStateTypes.Add(new[]
            {
                typeof(States.CaneSwing), typeof(States.FlyingFlask), typeof(States.SmokeDash),
                typeof(States.BlackDeathLeap), typeof(States.BlackDeathHover), typeof(States.BlackDeathSlam),
            });
            Plugin.Log.LogInfo("Plague Doctor built.");
        }

        private static void SetUpBody(CharacterBody body)
        {
            body.baseNameToken = "PLAGUEDOCTOR_NAME";
            body.subtitleNameToken = "PLAGUEDOCTOR_SUBTITLE";
            body.bodyColor = new Color(0.45f, 0.95f, 0.3f);
            body.portraitIcon = Icons.Texture("portrait");
            body.baseMaxHealth = 130f;
            body.levelMaxHealth = 39f;
            body.baseRegen = 1.2f;
            body.levelRegen = 0.24f;
            body.baseDamage = 15f;
            body.levelDamage = 3f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 1f;
            body.baseArmor = 12f;
            body.baseMoveSpeed = 7.5f;
            body.baseJumpPower = 16f;
            body.sprintingSpeedMultiplier = 1.5f;
            // Assigning bodyFlags replaces the flags inherited from Bandit2, leaving only
            // IgnoreFallDamage.
            body.bodyFlags = CharacterBody.BodyFlags.IgnoreFallDamage;
        }

        /// <summary>
        /// Replaces the cloned passive and skills. Primary is a three-step combo, and Secondary,
        /// Utility and Special have cooldowns of 5, 6 and 10 seconds. Secondary holds 2 charges.
        /// </summary>
        private void SetUpSkills(SkillLocator locator)
        {
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "PLAGUEDOCTOR_PASSIVE_NAME",
                skillDescriptionToken = "PLAGUEDOCTOR_PASSIVE_DESC",
                icon = Icons.Sprite("passive"),
            };

            var primaryDef = ScriptableObject.CreateInstance<RoR2.Skills.SteppedSkillDef>();
            primaryDef.stepCount = 3;
            primaryDef.stepGraceDuration = 0.6f;
            // Configure sets required stock to 1 and requires a key press. The lines after it then
            // switch the primary to need no stock and to repeat while held, so they must come
            // after this call.
            Configure(primaryDef, "PRIMARY", typeof(States.CaneSwing), "Weapon", 0f, 1, EntityStates.InterruptPriority.Any);
            primaryDef.requiredStock = 0;
            primaryDef.stockToConsume = 0;
            primaryDef.mustKeyPress = false;
            primaryDef.cancelSprintingOnActivation = true;

            RoR2.Skills.SkillDef secondaryDef = Configure(ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>(), "SECONDARY", typeof(States.FlyingFlask), "Body", 5f, 2, EntityStates.InterruptPriority.Skill);
            RoR2.Skills.SkillDef utilityDef = Configure(ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>(), "UTILITY", typeof(States.SmokeDash), "Body", 6f, 1, EntityStates.InterruptPriority.PrioritySkill);
            RoR2.Skills.SkillDef specialDef = Configure(ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>(), "SPECIAL", typeof(States.BlackDeathLeap), "Body", 10f, 1, EntityStates.InterruptPriority.PrioritySkill);
            // The Special cooldown starts only when its state sequence ends, not when it is
            // activated.
            specialDef.beginSkillCooldownOnSkillEnd = true;

            Assign(locator.primary, primaryDef);
            Assign(locator.secondary, secondaryDef);
            Assign(locator.utility, utilityDef);
            Assign(locator.special, specialDef);

            // Removes any inherited GenericSkill beyond the four main slots. DestroyImmediate
            // removes them at once instead of at the end of the frame.
            foreach (GenericSkill extra in locator.GetComponents<GenericSkill>())
            {
                if (extra != locator.primary && extra != locator.secondary && extra != locator.utility && extra != locator.special)
                    UnityEngine.Object.DestroyImmediate(extra);
            }
        }

        /// <summary>
        /// Fills the shared fields of a skill from its slot name. "SECONDARY", for example, gives
        /// the name PlagueDoctorSECONDARY, tokens PLAGUEDOCTOR_SECONDARY_NAME and _DESC, and the
        /// icon icons/secondary.png. The def is also added to the pack.
        /// </summary>
        private RoR2.Skills.SkillDef Configure(RoR2.Skills.SkillDef def, string slot, Type state, string machine,
                                               float cooldown, int stock, EntityStates.InterruptPriority priority)
        {
            def.name = "PlagueDoctor" + slot;
            def.skillName = "PlagueDoctor" + slot;
            def.skillNameToken = "PLAGUEDOCTOR_" + slot + "_NAME";
            def.skillDescriptionToken = "PLAGUEDOCTOR_" + slot + "_DESC";
            def.icon = Icons.Sprite(slot.ToLowerInvariant());
            def.activationState = new EntityStates.SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = stock;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.interruptPriority = priority;
            def.isCombatSkill = true;
            def.mustKeyPress = true;
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = false;
            def.fullRestockOnAssign = true;
            _pack.skillDefs.Add(new[] { def });
            return def;
        }

        /// <summary>
        /// Wraps the def in a single-variant family and writes it straight into the slot's private
        /// field, so the slot offers only this skill.
        /// </summary>
        private void Assign(GenericSkill slot, RoR2.Skills.SkillDef def)
        {
            var family = ScriptableObject.CreateInstance<RoR2.Skills.SkillFamily>();
            family.name = def.skillName + "Family";
            family.variants = new[]
            {
                new RoR2.Skills.SkillFamily.Variant
                {
                    skillDef = def,
                    viewableNode = new RoR2.ViewablesCatalog.Node(def.skillName, false, null),
                },
            };
            SkillFamilyField.SetValue(slot, family);
            _pack.skillFamilies.Add(new[] { family });
        }

        /// <summary>
        /// Clones a prefab under a hidden, persistent, inactive container so the copy stays
        /// inactive and survives scene loads. It also gives the copy its own network asset id.
        /// </summary>
        private static GameObject CloneNetworked(GameObject original, string name)
        {
            var container = new GameObject("PlagueDoctorPrefabs");
            container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(container);
            GameObject clone = UnityEngine.Object.Instantiate(original, container.transform);
            clone.name = name;

            var identity = clone.GetComponent<NetworkIdentity>();
            if (identity)
            {
                using (MD5 md5 = MD5.Create())
                {
                    // MD5 of the plugin id plus the name is deterministic, so every client gets
                    // the same 128-bit asset id for the same name. The 32 hex digits are what
                    // NetworkHash128.Parse reads.
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Plugin.Guid + name));
                    string hex = BitConverter.ToString(hash).Replace("-", "");
                    FieldInfo assetId = typeof(NetworkIdentity).GetField("m_AssetId", BindingFlags.Instance | BindingFlags.NonPublic);
                    assetId.SetValue(identity, NetworkHash128.Parse(hex));
                }
            }
            return clone;
        }
    }

    /// <summary>
    /// Loads vanilla assets by internal path. On first use it builds a case-insensitive index of
    /// every Addressables location whose InternalId starts with "Assets/", and the first match
    /// found wins.
    /// </summary>
    internal static class GameAssets
    {
        private static Dictionary<string, IResourceLocation> _locations;

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (_locations == null)
            {
                _locations = new Dictionary<string, IResourceLocation>(StringComparer.OrdinalIgnoreCase);
                foreach (var locator in Addressables.ResourceLocators)
                {
                    foreach (object key in locator.Keys)
                    {
                        if (!(key is string)) continue;
                        // Only string keys are indexed. Keys that resolve to no location are
                        // skipped.
                        if (!locator.Locate(key, null, out IList<IResourceLocation> found)) continue;
                        foreach (IResourceLocation loc in found)
                        {
                            if (loc.InternalId != null && loc.InternalId.StartsWith("Assets/") && !_locations.ContainsKey(loc.InternalId))
                                _locations[loc.InternalId] = loc;
                        }
                    }
                }
            }
            // Loads synchronously by blocking on the handle. An unknown path logs a warning and
            // returns null to the caller.
            if (_locations.TryGetValue(path, out IResourceLocation location))
                return Addressables.LoadAssetAsync<T>(location).WaitForCompletion();
            Plugin.Log.LogWarning("Game asset not found: " + path);
            return null;
        }
    }

    [BepInPlugin(Guid, "Plague Doctor", "1.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.PlagueDoctor";

        internal static ManualLogSource Log;
        internal static string Folder;

        /// <summary>
        /// Log and Folder are set first because the code registered after them reads both. Folder
        /// is the directory that holds the plugin assembly.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Folder = Path.GetDirectoryName(Info.Location);
            ContentManager.collectContentPackProviders += add => add(new PlagueDoctorContent());
            new Harmony(Guid).PatchAll(typeof(Tokens));
            Plague.Initialize();
            Fx.Initialize();
            Voice.Initialize(Folder);
        }
    }

    /// <summary>
    /// Harmony prefix that answers this mod's tokens from its own tables and leaves every other
    /// token to the game.
    /// </summary>
    [HarmonyPatch]
    internal static class Tokens
    {
        [HarmonyPatch(typeof(Language), nameof(Language.GetLocalizedStringByToken))]
        [HarmonyPrefix]
        private static bool GetLocalizedStringByToken(Language __instance, string token, ref string __result)
        {
            // Returning true lets the original lookup run, both here and at the end when neither
            // table has the token.
            if (token == null || !token.StartsWith("PLAGUEDOCTOR_")) return true;
            string value;
            // The Russian table is used when the language's name is "ru", with a fallback to the
            // English table for tokens it lacks. Returning false skips the original method and
            // keeps the assigned result.
            if ((__instance != null && __instance.name == "ru" ? Texts.Ru : Texts.En).TryGetValue(token, out value)
                || Texts.En.TryGetValue(token, out value))
            { __result = value; return false; }
            return true;
        }
    }
}
