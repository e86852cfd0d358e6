/*
 * Registers the WeaveBlink state and adds a choosable passive slot to the Mage body prefab, with a
 * variant that mirrors the vanilla passive and a teleport variant. Init reads the prefab's
 * existing passive to copy its name, description, keyword and icon into EnvSuit, builds Teleport
 * from config, and puts both into Family with EnvSuit as default. It then adds a new GenericSkill
 * to the prefab, sets its private family field by reflection and disables the original passive
 * component. If the prefab, its SkillLocator or that field is missing, it logs an error and
 * changes nothing on the prefab.
 */
using System.Reflection;
using ElementalWeave.Core;
using ElementalWeave.Skills;
using ElementalWeave.States;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ElementalWeave.Content
{
    /// <summary>
    /// Mage's Passive becomes a chosen SkillFamily: Environment Suit (vanilla) or
    /// a teleport (see <see cref="WeaveBlink"/>).
    /// </summary>
    internal static class WeavePassive
    {
        /// <summary>
        /// Reflection handle to GenericSkill's non-public family field; it is null when the field
        /// is not found, which Init checks before any use.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill)
            .GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static SkillFamily Family;
        internal static SkillDef EnvSuit;
        internal static TeleportSkillDef Teleport;

        internal static void Init()
        {
            ContentAddition.AddEntityState<WeaveBlink>(out _);

            var mage = WeaveAssets.Load<GameObject>("RoR2/Base/Mage/MageBody.prefab");
            var skillLocator = mage ? mage.GetComponent<SkillLocator>() : null;
            // Both the locator and the reflected field are needed further down, so bailing out
            // here leaves Family, EnvSuit and Teleport unassigned by this method.
            if (!skillLocator || SkillFamilyField == null)
            {
                WeavePlugin.Log.LogError("MageBody / GenericSkill._skillFamily not found: the Teleport passive is not added.");
                return;
            }

            var passive = skillLocator.passiveSkill;
            EnvSuit = ScriptableObject.CreateInstance<SkillDef>();
            // The vanilla tokens are used as-is and the hard-coded tokens only when they are
            // empty; the icon falls back to the teleport icon when the passive has none.
            Setup(EnvSuit, "ElementalWeaveEnvSuit",
                string.IsNullOrEmpty(passive.skillNameToken) ? "MAGE_PASSIVE_NAME" : passive.skillNameToken,
                string.IsNullOrEmpty(passive.skillDescriptionToken) ? "MAGE_PASSIVE_DESCRIPTION" : passive.skillDescriptionToken,
                passive.icon ? passive.icon : WeaveAssets.IconTeleport);
            // Activating this variant only enters Idle, and its recharge is zero.
            EnvSuit.activationState = new SerializableEntityStateType(typeof(Idle));
            EnvSuit.baseRechargeInterval = 0f;
            // Gives an empty array rather than null when the vanilla passive has no keyword.
            EnvSuit.keywordTokens = string.IsNullOrEmpty(passive.keywordToken) ? new string[0] : new[] { passive.keywordToken };
            ContentAddition.AddSkillDef(EnvSuit);

            Teleport = ScriptableObject.CreateInstance<TeleportSkillDef>();
            Setup(Teleport, "ElementalWeaveTeleport",
                "ELEMENTALWEAVE_PASSIVE_TELEPORT_NAME", "ELEMENTALWEAVE_PASSIVE_TELEPORT_DESCRIPTION",
                WeaveAssets.IconTeleport);
            Teleport.activationState = new SerializableEntityStateType(typeof(WeaveBlink));
            // Overrides the Any priority that Setup assigned, so these lines must stay after the
            // Setup call.
            Teleport.interruptPriority = EntityStates.InterruptPriority.Skill;
            // The cooldown is copied from config once, at init time.
            Teleport.baseRechargeInterval = WeaveConfig.Teleport.Cooldown.Value;
            Teleport.keywordTokens = new[] { "ELEMENTALWEAVE_KEYWORD_TELEPORT" };
            ContentAddition.AddSkillDef(Teleport);

            Family = ScriptableObject.CreateInstance<SkillFamily>();
            Family.name = "ElementalWeaveMagePassiveFamily";
            Family.variants = new[] { Variant(EnvSuit), Variant(Teleport) };
            // Index 0 is EnvSuit, so a loadout that never picks a passive gets the vanilla-style
            // variant.
            Family.defaultVariantIndex = 0u;
            ContentAddition.AddSkillFamily(Family);

            // A separate GenericSkill holds the passive family; Mage's original passive is disabled.
            var passiveSkill = mage.AddComponent<GenericSkill>();
            passiveSkill.skillName = "ElementalWeavePassive";
            passiveSkill.loadoutTitleToken = "ELEMENTALWEAVE_LOADOUT_PASSIVE";
            passiveSkill.hideInCharacterSelect = false;
            SkillFamilyField.SetValue(passiveSkill, Family);
            // Only the original component is disabled; it stays on the prefab alongside the new
            // slot.
            skillLocator.passiveSkill.enabled = false;
        }

        /// <summary>
        /// Shared defaults for both passives: one stock, one consumed per use, the Body state
        /// machine, Any priority, no sprint interaction and non-combat; callers overwrite
        /// activation state, recharge and keywords afterwards.
        /// </summary>
        private static void Setup(SkillDef def, string name, string nameToken, string descriptionToken, UnityEngine.Sprite icon)
        {
            def.name = name;
            def.skillName = name;
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descriptionToken;
            def.icon = icon;
            def.activationStateMachineName = "Body";
            def.interruptPriority = EntityStates.InterruptPriority.Any;
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.fullRestockOnAssign = true;
            def.beginSkillCooldownOnSkillEnd = false;
            def.isCombatSkill = false;
            def.mustKeyPress = false;
            def.cancelSprintingOnActivation = false;
            def.canceledFromSprinting = false;
            def.resetCooldownTimerOnUse = false;
            def.suppressSkillActivation = true;
        }

        private static SkillFamily.Variant Variant(SkillDef def) => new SkillFamily.Variant
        {
            skillDef = def,
            unlockableDef = null,
            viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null),
        };
    }
}
