// Stand-in for the game's bodies: stats, buffs, teams, inputs, the model's parts and the run that spawns them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, IgnoreFallDamage = 1 }

        private static readonly List<CharacterBody> _instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = _instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor;
        public Texture portraitIcon;
        public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseDamage, levelDamage;
        public float baseAttackSpeed = 1f, baseCrit, baseArmor, baseMoveSpeed, baseJumpPower;
        public float sprintingSpeedMultiplier = 1.45f;
        public float radius = 0.5f;
        public BodyFlags bodyFlags;
        public GameObject preferredPodPrefab;
        public SerializableEntityStateType preferredInitialStateType;
        public BodyIndex bodyIndex = BodyIndex.None;

        private int[] _buffs;
        private List<KeyValuePair<BuffIndex, float>> _timedBuffs;

        /// <summary>Level-1 stats, read from the base values when the body wakes.</summary>
        public float maxHealth { get; set; }
        public float damage { get; private set; }
        public float attackSpeed { get; set; }
        public float moveSpeed { get; private set; }
        public float crit { get; set; }

        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }

        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;

        private void Awake()
        {
            // Stats are copied from the base values once; the level fields are never read, and
            // unlike the game's RecalculateStats nothing recomputes them when buffs or items
            // change.
            maxHealth = baseMaxHealth;
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            moveSpeed = baseMoveSpeed;
            crit = baseCrit;
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>();
            _buffs = new int[BuffCatalog.buffCount];
            _timedBuffs = new List<KeyValuePair<BuffIndex, float>>();
        }

        private void OnEnable() => _instances.Add(this);
        private void OnDisable() => _instances.Remove(this);
        private void Start() => onBodyStartGlobal?.Invoke(this);

        private void FixedUpdate()
        {
            foreach (var timed in _timedBuffs.Where(t => t.Value <= Time.fixedTime).ToList())
            {
                _timedBuffs.Remove(timed);
                SetBuffCount(timed.Key, GetBuffCount(timed.Key) - 1);
            }
        }

        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < _buffs.Length ? _buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index >= 0 && (int)index < _buffs.Length) _buffs[(int)index] = Math.Max(0, count);
        }

        public void AddBuff(BuffDef def)
        {
            if (!def) return;
            int count = GetBuffCount(def.buffIndex);
            SetBuffCount(def.buffIndex, def.canStack ? count + 1 : 1);
        }

        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            if (!def.canStack) _timedBuffs.RemoveAll(t => t.Key == def.buffIndex);
            AddBuff(def);
            _timedBuffs.Add(new KeyValuePair<BuffIndex, float>(def.buffIndex, Time.fixedTime + duration));
        }
    }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool justPressed;

            public void PushState(bool newState)
            {
                justPressed = newState && !down;
                down = newState;
            }
        }

        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4;

        public Vector3 aimOrigin => GetComponent<CharacterBody>().corePosition;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Animator modelAnimator;
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    public class ModelLocator : MonoBehaviour
    {
        private Transform _modelTransform;
        public Transform modelBaseTransform;

        public Transform modelTransform { get => _modelTransform; set => _modelTransform = value; }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public bool autoPopulateLightInfos;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        public HealthComponent healthComponent;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public int indexInGroup;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        private NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int Count => transformPairs.Length;
        public string FindChildName(int index) => transformPairs[index].name;
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public struct LayerIndex
    {
        public int intVal;
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
    }

    /// <summary>A run: spawns bodies and tells the game when it ends.</summary>
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunDestroyGlobal;

        public static Run Begin()
        {
            var run = new GameObject("Run").AddComponent<Run>();
            instance = run;
            return run;
        }

        /// <summary>Spawns a body; its Body machine starts in the body's preferred initial state.</summary>
        public CharacterBody SpawnBody(GameObject bodyPrefab, Vector3 position, TeamIndex team)
        {
            GameObject go = Instantiate(bodyPrefab);
            go.name = bodyPrefab.name;
            CharacterBody body = go.GetComponent<CharacterBody>();
            EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(go, "Body");
            if (bodyMachine && body.preferredInitialStateType.stateType != null)
                bodyMachine.initialStateType = body.preferredInitialStateType;
            go.transform.position = position;
            go.GetComponent<TeamComponent>().teamIndex = team;
            // Authority is assigned directly here, while in UNet NetworkIdentity.hasAuthority is
            // read-only and set by the networking layer.
            go.GetComponent<NetworkIdentity>().hasAuthority = NetworkServer.active;
            return body;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }
}
