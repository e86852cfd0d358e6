/*
 * Registers three entity states, builds a weave primary and three elemental orb skill defs, and
 * appends each one to one of Mage's four vanilla skill families, loaded by asset key. The primary
 * runs ElementalBolt on the Weapon state machine without spending stock. Each orb consumes its
 * single stock, enters Idle and takes its cooldown from its own config entry. Setup fills names,
 * tokens and icon, and AddVariant skips a family that cannot be loaded or already holds the def.
 */
using System.Linq;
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
    /// Weave kit: a primary bolt and three elemental orb casts, each appended as a variant to the
    /// matching vanilla Mage skill family (Primary / Secondary / Utility / Special).
    /// </summary>
    internal static class WeaveSkills
    {
        internal static WeavePrimarySkillDef Primary;
        internal static OrbSkillDef IceOrb;
        internal static OrbSkillDef LightningOrb;
        internal static OrbSkillDef FireOrb;

        internal static void Init()
        {
            ContentAddition.AddEntityState<ElementalBolt>(out _);
            ContentAddition.AddEntityState<CastSpell>(out _);
            ContentAddition.AddEntityState<AimSpellPlacement>(out _);
            Primary = ScriptableObject.CreateInstance<WeavePrimarySkillDef>();
            // Setup derives the tokens ELEMENTALWEAVE_PRIMARY_NAME and
            // ELEMENTALWEAVE_PRIMARY_DESCRIPTION from this base.
            Setup(Primary, "ElementalWeaveBolt", "ELEMENTALWEAVE_PRIMARY", WeaveAssets.IconWeave);
            Primary.activationState = new SerializableEntityStateType(typeof(ElementalBolt));
            Primary.activationStateMachineName = "Weapon";
            Primary.interruptPriority = EntityStates.InterruptPriority.Any;
            Primary.baseRechargeInterval = 0f;
            Primary.baseMaxStock = 1;
            Primary.rechargeStock = 1;
            // With zero stock required and zero consumed, the bolt can fire even on an empty stock
            // and never drains it, so together with the zero recharge interval stock never gates
            // the primary; hideStockCount keeps the counter out of the HUD.
            Primary.requiredStock = 0;
            Primary.stockToConsume = 0;
            Primary.cancelSprintingOnActivation = true;
            Primary.isCombatSkill = true;
            Primary.mustKeyPress = false;
            Primary.hideStockCount = true;
            Primary.keywordTokens = new[] { "ELEMENTALWEAVE_KEYWORD_WEAVE", "ELEMENTALWEAVE_KEYWORD_SPELLS", "KEYWORD_IGNITE" };
            ContentAddition.AddSkillDef(Primary);

            // Each orb's cooldown is read from its config entry here, once, and copied into the
            // def.
            IceOrb = Orb(Element.Ice, "ElementalWeaveIceOrb", "ELEMENTALWEAVE_ORB_ICE", WeaveAssets.IconIceOrb, WeaveConfig.IceOrb.Cooldown);
            LightningOrb = Orb(Element.Lightning, "ElementalWeaveLightningOrb", "ELEMENTALWEAVE_ORB_LIGHTNING", WeaveAssets.IconLightningOrb, WeaveConfig.LightningOrb.Cooldown);
            FireOrb = Orb(Element.Fire, "ElementalWeaveFireOrb", "ELEMENTALWEAVE_ORB_FIRE", WeaveAssets.IconFireOrb, WeaveConfig.FireOrb.Cooldown);

            AddVariant("RoR2/Base/Mage/MageBodyPrimaryFamily.asset", Primary);
            AddVariant("RoR2/Base/Mage/MageBodySecondaryFamily.asset", IceOrb);
            AddVariant("RoR2/Base/Mage/MageBodyUtilityFamily.asset", LightningOrb);
            AddVariant("RoR2/Base/Mage/MageBodySpecialFamily.asset", FireOrb);
        }

        private static OrbSkillDef Orb(Element element, string name, string token, UnityEngine.Sprite icon, BepInEx.Configuration.ConfigEntry<float> cooldown)
        {
            var def = ScriptableObject.CreateInstance<OrbSkillDef>();
            Setup(def, name, token, icon);
            def.element = element;
            def.activationState = new SerializableEntityStateType(typeof(EntityStates.Idle));
            def.activationStateMachineName = "Weapon";
            def.interruptPriority = EntityStates.InterruptPriority.Any;
            def.baseRechargeInterval = cooldown.Value;
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.cancelSprintingOnActivation = false;
            def.canceledFromSprinting = false;
            def.isCombatSkill = false;
            // A new key press is needed for each cast; holding the key does not repeat it.
            def.mustKeyPress = true;
            def.suppressSkillActivation = true;
            def.keywordTokens = new[] { "ELEMENTALWEAVE_KEYWORD_WEAVE", "KEYWORD_AGILE" };
            ContentAddition.AddSkillDef(def);
            return def;
        }

        /// <summary>
        /// Only the fields shared by all four defs; stock, state machine and priority are left to
        /// the callers.
        /// </summary>
        private static void Setup(SkillDef def, string name, string token, UnityEngine.Sprite icon)
        {
            def.name = name;
            def.skillName = name;
            // For example, the base "ELEMENTALWEAVE_ORB_ICE" yields "ELEMENTALWEAVE_ORB_ICE_NAME"
            // and "ELEMENTALWEAVE_ORB_ICE_DESCRIPTION".
            def.skillNameToken = token + "_NAME";
            def.skillDescriptionToken = token + "_DESCRIPTION";
            def.icon = icon;
            def.fullRestockOnAssign = true;
        }

        private static void AddVariant(string familyKey, SkillDef def)
        {
            var family = WeaveAssets.Load<SkillFamily>(familyKey);
            // A missing family skips only this def; the other families still receive theirs.
            if (!family)
            {
                WeavePlugin.Log.LogError($"Artificer skill family not found: {familyKey} ({def.skillName} not added)");
                return;
            }
            // Reference comparison stops the same def being appended twice if this runs again for
            // the same family.
            if (family.variants.Any(v => v.skillDef == def)) return;
            var variant = new SkillFamily.Variant { skillDef = def, unlockableDef = null, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) };
            // Appending at the end keeps the vanilla variants at their existing indices, so the
            // family's default variant is unchanged.
            HG.ArrayUtils.ArrayAppend(ref family.variants, ref variant);
        }
    }
}
