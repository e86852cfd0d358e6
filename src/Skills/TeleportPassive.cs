/*
 * Gives the Mage skills for adding elemental orbs and a passive air teleport bound to a skill
 * slot. Each orb skill puts its element on the shared WeaveController. If the character lacks the
 * weave primary and the config allows it, the orb skill starts aiming the completed spell at once.
 * The teleport skill attaches a TeleportPassive, which copies the primary's cooldown modifiers
 * onto its own slot whenever stats are recalculated. A Harmony prefix on the Mage's jump handling
 * sends a mid-air jump press to the teleport first.
 */
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ElementalWeave.Skills
{
    public class OrbSkillDef : SkillDef
    {
        public Core.Element element;

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return new InstanceData { controller = Core.WeaveController.Ensure(skillSlot.characterBody) };
        }

        private static Core.WeaveController Controller(GenericSkill skillSlot)
        {
            return (skillSlot.skillInstanceData as InstanceData)?.controller;
        }

        public override bool CanExecute(GenericSkill skillSlot)
        {
            // Needs a controller as well as stock, while IsReady checks stock alone.
            return skillSlot.stock >= requiredStock && Controller(skillSlot);
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            return skillSlot.stock >= requiredStock;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            // Stock is spent before the controller check, so a press with no controller still uses
            // a charge.
            skillSlot.stock -= stockToConsume;
            Core.WeaveController controller = Controller(skillSlot);
            if (!controller) return;
            controller.AddOrbAuthority(element);
            TryAutoCast(skillSlot, controller);
        }

        private static void TryAutoCast(GenericSkill skillSlot, Core.WeaveController controller)
        {
            // Auto-casting applies only when the option is on and the primary is not the weave
            // primary, since that primary already casts the pending spell itself.
            if (!WeaveConfig.General.AutoCastWithoutWeavePrimary.Value || controller.HasWeavePrimary()) return;
            Core.SpellId spell = controller.PendingSpell;
            if (spell == Core.SpellId.None || !controller.IsSpellReady(spell)) return;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(skillSlot.gameObject, "Weapon");
            // Skips the cast if the "Weapon" machine is missing, already has a queued state, or
            // cannot be interrupted at skill priority.
            if (!machine || machine.HasPendingState() || !machine.CanInterruptState(EntityStates.InterruptPriority.PrioritySkill)) return;
            // Passes along which loadout slot triggered the cast, or SkillSlot.None when the slot
            // cannot be resolved.
            SkillSlot slot = skillSlot.characterBody && skillSlot.characterBody.skillLocator ? skillSlot.characterBody.skillLocator.FindSkillSlot(skillSlot) : SkillSlot.None;
            machine.SetInterruptState(States.AimSpellPlacement.Begin(controller, spell, slot), EntityStates.InterruptPriority.PrioritySkill);
        }

        private sealed class InstanceData : BaseSkillInstanceData
        {
            internal Core.WeaveController controller;
        }
    }

    public class TeleportSkillDef : SkillDef
    {
        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            // Reuses an existing passive on the slot's object and rebinds it, so the skill can be
            // assigned more than once without adding duplicates.
            TeleportPassive passive = skillSlot.GetComponent<TeleportPassive>();
            if (!passive) passive = skillSlot.gameObject.AddComponent<TeleportPassive>();
            passive.Bind(skillSlot);
            return null;
        }

        public override void OnUnassigned(GenericSkill skillSlot)
        {
            TeleportPassive passive = skillSlot.GetComponent<TeleportPassive>();
            if (passive) Object.Destroy(passive);
            base.OnUnassigned(skillSlot);
        }
    }

    public class TeleportPassive : MonoBehaviour
    {
        public GenericSkill slot { get; private set; }

        private CharacterBody body;

        internal void Bind(GenericSkill skillSlot)
        {
            slot = skillSlot;
            body = GetComponent<CharacterBody>();
            if (!body) return;
            // Unsubscribing first keeps a repeated Bind from registering the handler twice.
            body.onRecalculateStats -= SyncCooldown;
            body.onRecalculateStats += SyncCooldown;
            SyncCooldown(body);
        }

        private void OnDestroy()
        {
            if (body) body.onRecalculateStats -= SyncCooldown;
        }

        private void SyncCooldown(CharacterBody b)
        {
            GenericSkill primary = b && b.skillLocator ? b.skillLocator.primary : null;
            if (!slot || !primary) return;
            // The teleport slot takes on the primary's cooldown scale and flat reduction, so the
            // same cooldown modifiers apply to both.
            slot.cooldownScale = primary.cooldownScale;
            slot.flatCooldownReduction = primary.flatCooldownReduction;
        }

        internal bool TryTeleport()
        {
            CharacterMotor motor = body ? body.characterMotor : null;
            // Teleport is only available while airborne.
            if (!slot || !motor || motor.isGrounded) return false;
            // With ExtraJumpsFirst on, it refuses while jumpCount is still below maxJumpCount, so
            // the remaining air jumps are used first.
            if (WeaveConfig.Teleport.ExtraJumpsFirst.Value && motor.jumpCount < body.maxJumpCount) return false;
            return slot.ExecuteIfReady();
        }
    }

    [HarmonyPatch(typeof(EntityStates.Mage.MageCharacterMain), "ProcessJump")]
    internal static class MageJumpPatch
    {
        /// <summary>
        /// Gives a writable reference to the private jumpInputReceived field, so the prefix can
        /// consume the press.
        /// </summary>
        private static readonly AccessTools.FieldRef<EntityStates.GenericCharacterMain, bool> JumpInput = AccessTools.FieldRefAccess<EntityStates.GenericCharacterMain, bool>("jumpInputReceived");

        private static bool Prefix(EntityStates.Mage.MageCharacterMain __instance)
        {
            TeleportPassive passive = __instance.outer ? __instance.outer.GetComponent<TeleportPassive>() : null;
            if (!passive) return true;
            ref bool input = ref JumpInput(__instance);
            // Clears the jump input only when a teleport actually fires, so a failed attempt still
            // falls back to a normal jump.
            if (input && passive.TryTeleport()) input = false;
            if (WeaveConfig.Teleport.KeepHover.Value) return true;
            // Without KeepHover, the prefix calls the ProcessJump overload that takes a bool,
            // passing false, and returns false so the Mage override itself is skipped.
            __instance.ProcessJump(false);
            return false;
        }
    }
}
