/*
 * Implements a primary skill that does one of two things. When three orbs form a spell that is
 * ready, it opens spell placement at skill priority. Otherwise it fires an elemental bolt,
 * alternating hands. CanExecute, IsReady and OnExecute each consult the shared WeaveController
 * through WantsCast, so the choice between cast and bolt is made the same way in each place. The
 * icon, name and description switch to those of the pending spell while one is formed.
 */
using ElementalWeave.Core;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ElementalWeave.Skills
{
    public class WeavePrimarySkillDef : SkillDef
    {
        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return new InstanceData { controller = WeaveController.Ensure(skillSlot.characterBody) };
        }

        private static WeaveController Controller(GenericSkill skillSlot)
        {
            return (skillSlot.skillInstanceData as InstanceData)?.controller;
        }

        private static SpellDef PendingDef(GenericSkill skillSlot)
        {
            WeaveController controller = Controller(skillSlot);
            return controller ? SpellBook.Get(controller.PendingSpell) : null;
        }

        private static bool WantsCast(GenericSkill skillSlot, out SpellId spell)
        {
            spell = SpellId.None;
            WeaveController controller = Controller(skillSlot);
            if (!controller) return false;
            spell = controller.PendingSpell;
            if (spell == SpellId.None || !controller.IsSpellReady(spell)) return false;
            // With RequireFreshClick, a press that has already been claimed cannot trigger the
            // cast, so holding the button to fire bolts does not slide into casting.
            if (WeaveConfig.General.RequireFreshClick.Value)
            {
                InputBankTest input = skillSlot.characterBody ? skillSlot.characterBody.inputBank : null;
                if (input && input.skill1.hasPressBeenClaimed) return false;
            }
            return true;
        }

        public override bool CanExecute(GenericSkill skillSlot)
        {
            if (!skillSlot.stateMachine || skillSlot.stateMachine.HasPendingState()) return false;
            // A pending cast asks for skill priority, so it can cut into states that a bolt at the
            // definition's own priority could not.
            EntityStates.InterruptPriority priority = WantsCast(skillSlot, out _) ? EntityStates.InterruptPriority.PrioritySkill : interruptPriority;
            return skillSlot.stateMachine.CanInterruptState(priority);
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            WeaveController controller = Controller(skillSlot);
            SpellId spell = controller ? controller.PendingSpell : SpellId.None;
            // With no pending spell the skill reports ready so bolts still fire; otherwise it
            // waits for that spell's cooldown, the global delay and mana. A missing controller
            // also yields None, so the short circuit avoids dereferencing it.
            return spell == SpellId.None || controller.IsSpellReady(spell);
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            WeaveController controller = Controller(skillSlot);
            EntityStates.EntityState state;
            EntityStates.InterruptPriority priority;
            if (controller && WantsCast(skillSlot, out SpellId spell))
            {
                state = States.AimSpellPlacement.Begin(controller, spell, SkillSlot.Primary);
                priority = EntityStates.InterruptPriority.PrioritySkill;
            }
            else
            {
                States.ElementalBolt bolt = new States.ElementalBolt
                {
                    element = controller ? controller.NextBoltElement() : Element.Fire
                };
                ((SteppedSkillDef.IStepSetter)bolt).SetStep(controller ? controller.NextHand() : 0);
                state = bolt;
                priority = interruptPriority;
            }
            skillSlot.stateMachine.SetInterruptState(state, priority);

            // Applies the sprint cancel, stock use and activation event itself, in that order,
            // after the state is queued.
            if (cancelSprintingOnActivation && skillSlot.characterBody)
                skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (!suppressSkillActivation && skillSlot.characterBody)
                skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public override Sprite GetCurrentIcon(GenericSkill skillSlot)
        {
            SpellDef spell = PendingDef(skillSlot);
            // Falls back to the skill's own icon when no spell is pending or the spell has no
            // icon.
            return spell != null && spell.icon ? spell.icon : icon;
        }

        public override string GetCurrentNameToken(GenericSkill skillSlot)
        {
            SpellDef spell = PendingDef(skillSlot);
            return spell != null ? spell.NameToken : skillNameToken;
        }

        public override string GetCurrentDescriptionToken(GenericSkill skillSlot)
        {
            SpellDef spell = PendingDef(skillSlot);
            return spell != null ? spell.DescriptionToken : skillDescriptionToken;
        }

        private sealed class InstanceData : BaseSkillInstanceData
        {
            internal WeaveController controller;
        }
    }
}
