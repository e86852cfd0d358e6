// Stand-in for the game's entity state machines (RoR2.EntityStateMachine and EntityStates.*): states entered,
// run and left by priority, the body's main state that turns input into skills and jumps, and the Mage
// states the mod builds on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any = 0, Skill = 1, PrioritySkill = 2, Pain = 3, Stun = 4, Frozen = 5, Vehicle = 6, Death = 7 }

    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string typeName;
        public SerializableEntityStateType(Type type) { typeName = type?.AssemblyQualifiedName ?? ""; }
        public Type stateType => string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName);
    }

    public static class EntityStateCatalog
    {
        /// <summary>
        /// The state is only constructed here, whereas the game's catalog also sets the state's
        /// configured field values, such as prefabs and coefficients, after creating it. States
        /// built here keep their field initialisers, so, for example, FireFireBolt.projectilePrefab
        /// stays null unless set elsewhere.
        /// </summary>
        public static EntityState InstantiateState(SerializableEntityStateType type)
            => type.stateType != null ? (EntityState)Activator.CreateInstance(type.stateType) : null;
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; protected set; }
        public float age { get; protected set; }

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        public SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        public HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        public ModelLocator modelLocator => outer.GetComponent<ModelLocator>();
        public bool isAuthority => !characterBody || characterBody.hasEffectiveAuthority;

        public T GetComponent<T>() => outer.GetComponent<T>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public Ray GetAimRay()
        {
            var bank = inputBank;
            return bank ? bank.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;

        public Transform FindModelChild(string childName)
        {
            var model = GetModelTransform();
            var locator = model ? model.GetComponent<ChildLocator>() : null;
            return locator ? locator.FindChild(childName) : null;
        }

        /// <summary>Animation is not simulated by the stand-in.</summary>
        public void PlayAnimation(string layerName, string animationStateName) { }
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) { }
        public void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) { }
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float critStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }
    }

    public class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class Uninitialized : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    /// <summary>A body's main state: gathers input each frame and performs jumps and skills each fixed step.</summary>
    public class GenericCharacterMain : BaseState
    {
        protected bool jumpInputReceived;
        private readonly bool[] skillPressed = new bool[4];

        public override void Update()
        {
            base.Update();
            if (!isAuthority || !inputBank) return;
            jumpInputReceived |= inputBank.jump.justPressed;
            skillPressed[0] |= inputBank.skill1.justPressed;
            skillPressed[1] |= inputBank.skill2.justPressed;
            skillPressed[2] |= inputBank.skill3.justPressed;
            skillPressed[3] |= inputBank.skill4.justPressed;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            ProcessJump();
            jumpInputReceived = false;
            var bank = inputBank;
            var skills = skillLocator;
            if (bank && skills)
            {
                HandleSkill(skills.primary, ref bank.skill1, 0);
                HandleSkill(skills.secondary, ref bank.skill2, 1);
                HandleSkill(skills.utility, ref bank.skill3, 2);
                HandleSkill(skills.special, ref bank.skill4, 3);
            }
        }

        /// <summary>A held button (or a press seen since the last step) executes the skill if it is ready;
        /// a skill that must be pressed again only executes on a press not yet claimed.</summary>
        private void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button, int index)
        {
            bool pressed = skillPressed[index];
            skillPressed[index] = false;
            if (!slot || !slot.skillDef) return;
            if (!(button.down || pressed)) return;
            if (slot.mustKeyPress && button.hasPressBeenClaimed) return;
            if (slot.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }

        public virtual void ProcessJump() => ProcessJump(false);

        /// <summary>Consumes the jump input: on the ground, or with extra jumps left, the body jumps.</summary>
        public void ProcessJump(bool ignoreRequirements)
        {
            var motor = characterMotor;
            var body = characterBody;
            if (!jumpInputReceived || !motor || !body) return;
            jumpInputReceived = false;
            if (!ignoreRequirements && !motor.isGrounded && motor.jumpCount >= body.maxJumpCount) return;
            motor.Jump(body.jumpPower);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}

namespace EntityStates.Mage
{
    /// <summary>The Mage's main state: adds the Environment Suit hover to the jump.</summary>
    public class MageCharacterMain : GenericCharacterMain
    {
        public const float HoverFallSpeed = 2.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessJump()
        {
            base.ProcessJump();
            var motor = characterMotor;
            var bank = inputBank;
            // Holding jump while falling slows the fall.
            if (motor && bank && bank.jump.down && !motor.isGrounded && motor.velocity.y < -HoverFallSpeed)
                motor.velocity = new Vector3(motor.velocity.x, -HoverFallSpeed, motor.velocity.z);
        }
    }
}

namespace EntityStates.Mage.Weapon
{
    /// <summary>The Mage's bolt: fires its projectile from the hand its step picks and lasts baseDuration over attack speed.</summary>
    public class FireFireBolt : BaseState, SteppedSkillDef.IStepSetter
    {
        public GameObject projectilePrefab;
        public GameObject muzzleflashEffectPrefab;
        public float procCoefficient = 1f;
        public float damageCoefficient = 2.2f;
        public float force = 20f;
        public float baseDuration = 0.5f;
        public string attackSoundString;
        public float attackSoundPitch = 1f;
        protected int step;
        private float duration;

        public void SetStep(int i) { step = i; }

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            string muzzle = step % 2 == 0 ? "MuzzleLeft" : "MuzzleRight";
            Util.PlaySound(attackSoundString, gameObject, attackSoundPitch);
            if (muzzleflashEffectPrefab) EffectManager.SimpleMuzzleFlash(muzzleflashEffectPrefab, gameObject, muzzle, false);
            if (isAuthority) Fire(muzzle);
        }

        private void Fire(string muzzle)
        {
            Ray aim = GetAimRay();
            Transform hand = FindModelChild(muzzle);
            var info = new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = hand ? hand.position : aim.origin,
                rotation = Util.QuaternionSafeLookRotation(aim.direction),
                owner = gameObject,
                damage = damageStat * damageCoefficient,
                force = force,
                crit = Util.CheckRoll(critStat),
            };
            ModifyProjectileInfo(ref info);
            ProjectileManager.instance.FireProjectile(info);
        }

        protected virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public override void OnSerialize(NetworkWriter writer) { writer.Write((byte)step); }
        public override void OnDeserialize(NetworkReader reader) { step = reader.ReadByte(); }
    }

    public class FireLightningBolt : FireFireBolt { }

    /// <summary>The Mage's Snapfreeze aim: its static tuning the mod reads.</summary>
    public class PrepWall : BaseState
    {
        public static float maxDistance = 600f;
        public static float maxSlopeAngle = 70f;
        public static string prepWallSoundString = "Play_mage_shift_start";
        public static GameObject areaIndicatorPrefab;
        public static GameObject goodCrosshairPrefab;
        public static GameObject badCrosshairPrefab;
    }
}

namespace EntityStates.Bandit2
{
    public class StealthMode : BaseState
    {
        public static string enterStealthSound = "Play_bandit2_shift_enter";
        public static GameObject smokeBombEffectPrefab;
    }
}

namespace EntityStates.Captain.Weapon
{
    public class CallAirstrikeBase : BaseState { }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType;
        public EntityStates.SerializableEntityStateType mainStateType;
        public EntityStates.EntityState state { get; private set; }
        private EntityStates.EntityState nextState;
        public bool destroying { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject go, string name)
        {
            if (!go) return null;
            foreach (var m in go.GetComponents<EntityStateMachine>())
                if (m.customName == name) return m;
            return null;
        }

        private void Awake()
        {
            state = new EntityStates.Uninitialized { outer = this };
        }

        private void Start()
        {
            if (state is EntityStates.Uninitialized && nextState == null)
                SetState(EntityStates.EntityStateCatalog.InstantiateState(initialStateType.stateType != null ? initialStateType : mainStateType));
        }

        public void SetNextState(EntityStates.EntityState next)
        {
            next.outer = this;
            nextState = next;
        }

        public void SetNextStateToMain() => SetNextState(EntityStates.EntityStateCatalog.InstantiateState(mainStateType));

        public bool CanInterruptState(EntityStates.InterruptPriority priority)
            => (nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public bool SetInterruptState(EntityStates.EntityState next, EntityStates.InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(next);
            return true;
        }

        public bool HasPendingState() => nextState != null;

        /// <summary>Leaves the current state and enters the given one at once.</summary>
        public void SetState(EntityStates.EntityState next)
        {
            if (next == null) return;
            nextState = null;
            next.outer = this;
            state?.OnExit();
            state = next;
            World.Log("[State] " + name + "/" + customName + ": " + next.GetType().Name);
            state.OnEnter();
            var body = GetComponent<CharacterBody>();
            if ((!body || body.hasEffectiveAuthority) && (NetworkServer.active ? NetworkServer.remotePeer : NetworkClient.active))
            {
                var writer = new NetworkWriter();
                next.OnSerialize(writer);
                StateWire.Outbox.Add((this, next.GetType(), writer.ToArray()));
            }
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            state?.Update();
        }

        private void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
        }
    }

    /// <summary>Stand-in: the wire for entity states. A state entered on its authority is written here for the
    /// other machines; delivering it reads it into a new state that the machine enters there.</summary>
    public static class StateWire
    {
        public static readonly List<(EntityStateMachine machine, Type type, byte[] bytes)> Outbox = new List<(EntityStateMachine, Type, byte[])>();

        public static int Deliver()
        {
            var due = Outbox.ToList();
            Outbox.Clear();
            foreach (var (machine, type, bytes) in due)
            {
                if (!machine) continue;
                var state = (EntityStates.EntityState)Activator.CreateInstance(type);
                state.OnDeserialize(new NetworkReader(bytes));
                machine.SetState(state);
            }
            return due.Count;
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        /// <summary>
        /// Matches transform names anywhere under this object, inactive ones included, and returns
        /// the first hit. The game's ChildLocator instead looks the name up in its own list of
        /// name-to-transform pairs, and those names need not equal the objects' names.
        /// </summary>
        public Transform FindChild(string childName)
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == childName) return t;
            return null;
        }
    }
}
