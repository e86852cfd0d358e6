// Stand-in for the game's skill system (RoR2.Skills and RoR2.GenericSkill/SkillLocator): skill definitions,
// families with variants, and skill slots that keep stock and recharge and execute their definition.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class BaseSkillInstanceData { }

    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool hideStockCount;
        public bool suppressSkillActivation;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
            => IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
               && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        /// <summary>Starts the activation state on the slot's machine and spends the stock.</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (!suppressSkillActivation && skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
            => EntityStateCatalog.InstantiateState(activationState);

        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual string GetCurrentNameToken(GenericSkill skillSlot) => skillNameToken;
        public virtual string GetCurrentDescriptionToken(GenericSkill skillSlot) => skillDescriptionToken;
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter
        {
            void SetStep(int i);
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary = 0, Secondary = 1, Utility = 2, Special = 3 }

    public class UnlockableDef : ScriptableObject { }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            /// <summary>
            /// Only the name is kept: isFolder and parent are ignored, whereas the game's Node
            /// stores both and adds itself to the parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent) { this.name = name; }
        }
    }

    /// <summary>One skill slot of a body: the family it draws from, the assigned definition, stock and recharge.</summary>
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;
        public string loadoutTitleToken;
        public bool hideInCharacterSelect;

        public SkillFamily skillFamily => _skillFamily;
        public bool hideInLoadoutSelect => hideInCharacterSelect;
        public SkillDef skillDef { get; private set; }
        public BaseSkillInstanceData skillInstanceData { get; private set; }
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public int stock;
        public int maxStock = 1;
        public float rechargeStopwatch;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;

        public Sprite icon => skillDef ? skillDef.GetCurrentIcon(this) : null;
        public string skillNameToken => skillDef ? skillDef.GetCurrentNameToken(this) : null;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;

        /// <summary>The base interval scaled by cooldownScale less flatCooldownReduction, never under 0.5 s nor over the base.</summary>
        public float finalRechargeInterval
        {
            get
            {
                float b = skillDef ? skillDef.baseRechargeInterval : 0f;
                return Mathf.Min(b, Mathf.Max(0.5f, b * cooldownScale - flatCooldownReduction));
            }
        }

        public float cooldownRemaining => stock < maxStock ? Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch) : 0f;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            if (!skillDef && _skillFamily) SetBaseSkill(_skillFamily.defaultSkillDef);
        }

        private void OnDestroy()
        {
            if (skillDef) skillDef.OnUnassigned(this);
        }

        /// <summary>Assigns a definition: the old one is unassigned, the new one's OnAssigned runs.</summary>
        public void SetBaseSkill(SkillDef def)
        {
            if (skillDef) skillDef.OnUnassigned(this);
            skillDef = def;
            if (!def) return;
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            maxStock = def.baseMaxStock;
            if (def.fullRestockOnAssign) stock = maxStock;
            rechargeStopwatch = 0f;
            skillInstanceData = def.OnAssigned(this);
        }

        /// <summary>
        /// Recharge here ignores beginSkillCooldownOnSkillEnd and keeps running while the
        /// activation state is still active, whereas the game holds the cooldown of such a skill
        /// until that state ends.
        /// </summary>
        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            float interval = finalRechargeInterval;
            while (stock < maxStock && rechargeStopwatch >= interval)
            {
                stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
                rechargeStopwatch -= interval;
                if (interval <= 0f) { rechargeStopwatch = 0f; break; }
            }
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

        public GenericSkill GetSkill(SkillSlot slot)
            => slot == SkillSlot.Primary ? primary : slot == SkillSlot.Secondary ? secondary
             : slot == SkillSlot.Utility ? utility : slot == SkillSlot.Special ? special : null;
    }
}
