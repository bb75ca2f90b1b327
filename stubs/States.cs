// Stand-in for the game's entity states and skills: state machines, base states, skill slots and skill defs.
using System;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;
        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        protected bool isAuthority
        {
            get
            {
                NetworkIdentity identity = outer.GetComponent<NetworkIdentity>();
                return identity && identity.hasAuthority;
            }
        }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            moveSpeedStat = body.moveSpeed;
        }

        protected Ray GetAimRay() =>
            inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, Vector3.forward);

        /// <summary>Turns the body to the aim for a while; the stand-in has no facing to turn.</summary>
        protected void StartAimMode(float duration) { }

        protected void SmallHop(CharacterMotor motor, float velocity)
        {
            motor.Motor.ForceUnground(0.1f);
            motor.velocity.y = Mathf.Max(motor.velocity.y, velocity);
        }

        protected TeamIndex GetTeam()
        {
            TeamComponent team = outer.GetComponent<TeamComponent>();
            return team ? team.teamIndex : TeamIndex.None;
        }

        protected bool RollCrit() => characterBody && characterBody.RollCrit();
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    public class Idle : EntityState { }

    /// <summary>The body's main state: runs the four skills from the input bank's buttons.</summary>
    public class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// Only the skill buttons are handled here. The game's GenericCharacterMain also handles
        /// movement, jumping and sprinting, none of which happens in this stub.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank || !skillLocator) return;
            Run(skillLocator.primary, inputBank.skill1);
            Run(skillLocator.secondary, inputBank.skill2);
            Run(skillLocator.utility, inputBank.skill3);
            Run(skillLocator.special, inputBank.skill4);
        }

        private static void Run(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot || !slot.skillDef) return;
            if (slot.skillDef.mustKeyPress ? button.justPressed : button.down) slot.ExecuteIfReady();
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        /// <summary>Raised after each state change, for whoever watches the game.</summary>
        public static event Action<EntityStateMachine, EntityStates.EntityState> onStateChangedGlobal;

        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType;
        public EntityStates.SerializableEntityStateType mainStateType;

        private EntityStates.EntityState _nextState;

        public EntityStates.EntityState state { get; private set; }
        public bool hasPendingState => _nextState != null;

        public static EntityStateMachine FindByCustomName(GameObject go, string name) =>
            go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name);

        private void Start()
        {
            if (state == null && _nextState == null && initialStateType.stateType != null)
                SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType));
        }

        public void SetNextState(EntityStates.EntityState next) => _nextState = next;

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType));

        public bool CanInterruptState(EntityStates.InterruptPriority priority) =>
            _nextState == null && (state == null || priority >= state.GetMinimumInterruptPriority());

        public bool SetInterruptState(EntityStates.EntityState next, EntityStates.InterruptPriority priority)
        {
            if (state != null && priority < state.GetMinimumInterruptPriority()) return false;
            SetNextState(next);
            return true;
        }

        public void SetState(EntityStates.EntityState next)
        {
            state?.OnExit();
            state = next;
            next.outer = this;
            onStateChangedGlobal?.Invoke(this, next);
            next.OnEnter();
        }

        private void FixedUpdate()
        {
            if (_nextState != null)
            {
                EntityStates.EntityState next = _nextState;
                _nextState = null;
                SetState(next);
            }
            state?.FixedUpdate();
        }

        private void OnDestroy() => state?.OnExit();
    }

    public class GenericSkill : MonoBehaviour
    {
        private SkillFamily _skillFamily;
        private bool _inSkill;
        private float _idle;

        public int stock;
        public float rechargeStopwatch;
        public int step;

        public SkillFamily skillFamily => _skillFamily;
        /// <summary>
        /// Always the family's first variant. The game's GenericSkill uses the variant picked by
        /// the loadout or its default index, and can take overrides.
        /// </summary>
        public SkillDef skillDef => _skillFamily && _skillFamily.variants.Length > 0 ? _skillFamily.variants[0].skillDef : null;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        /// <summary>
        /// The def's base interval is used directly, here and in FixedUpdate. The game shortens the
        /// recharge through the body's cooldown scaling, so cooldowns here run at full length.
        /// </summary>
        public float cooldownRemaining => stock < maxStock ? skillDef.baseRechargeInterval - rechargeStopwatch : 0f;
        public EntityStateMachine stateMachine =>
            skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        private void Awake()
        {
            if (skillDef && skillDef.fullRestockOnAssign) stock = maxStock;
        }

        private void FixedUpdate()
        {
            SkillDef def = skillDef;
            EntityStateMachine machine = stateMachine;
            if (!def || !machine) return;
            if (_inSkill && !machine.hasPendingState && machine.state?.GetType() == machine.mainStateType.stateType) _inSkill = false;
            if (stock < maxStock && !(def.beginSkillCooldownOnSkillEnd && _inSkill))
            {
                rechargeStopwatch += Time.fixedDeltaTime;
                if (rechargeStopwatch >= def.baseRechargeInterval)
                {
                    rechargeStopwatch = 0f;
                    stock = Math.Min(maxStock, stock + def.rechargeStock);
                }
            }
            if (def is SteppedSkillDef stepped && !_inSkill && (_idle += Time.fixedDeltaTime) > stepped.stepGraceDuration) step = 0;
        }

        /// <summary>Runs the skill's state in its machine when stock and the current state allow it.</summary>
        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            EntityStateMachine machine = stateMachine;
            if (!def || !machine || stock < def.requiredStock || !machine.CanInterruptState(def.interruptPriority)) return false;
            EntityStates.EntityState state = EntityStateCatalog.InstantiateState(def.activationState.stateType);
            if (def is SteppedSkillDef stepped)
            {
                (state as SteppedSkillDef.IStepSetter)?.SetStep(step);
                step = (step + 1) % stepped.stepCount;
            }
            if (state is EntityStates.BaseSkillState skillState) skillState.activatorSkillSlot = this;
            machine.SetInterruptState(state, def.interruptPriority);
            stock -= def.stockToConsume;
            _inSkill = true;
            _idle = 0f;
            return true;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public EntityStates.SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public EntityStates.InterruptPriority interruptPriority;
        public bool isCombatSkill;
        public bool mustKeyPress;
        /// <summary>
        /// These flags are read nowhere in this stub, so skills neither cancel sprinting nor are
        /// canceled by it. The game does both based on these flags.
        /// </summary>
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation;
        public bool fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd;
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter
        {
            void SetStep(int i);
        }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
    }
}
