using BepInEx.Configuration;
using ElementalWeave.Core;
using ElementalWeave.Skills;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ElementalWeave.UI
{
    /// <summary>Orb key labels on the stock skill icons, plus an icon for the teleport passive.</summary>
    public class SkillBarExtras : MonoBehaviour
    {
        private HUD hud;
        private GameObject teleportIcon;
        private SkillIcon teleportSkillIcon;

        private void Awake() => hud = GetComponent<HUD>();

        private void OnDestroy()
        {
            if (teleportIcon) Destroy(teleportIcon);
        }

        /// <summary>
        /// LateUpdate runs after the stock skill icons have set their labels, so the orb key wins
        /// for that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!hud || hud.skillIcons == null) return;

            CharacterBody body = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            // When gamepad slot buttons are enabled and the viewer is on a gamepad, orb keys are
            // not shown.
            bool gamepad = WeaveConfig.Keys.GamepadUsesSlotButtons.Value && OrbKeys.UsesGamepad(hud.localUserViewer);
            // Only the first four icons are tracked, which matches the size of relabelled.
            for (int i = 0; i < hud.skillIcons.Length && i < relabelled.Length; i++)
            {
                SkillIcon icon = hud.skillIcons[i];
                Core.Element element = icon && icon.targetSkill && icon.targetSkill.skillDef is OrbSkillDef def
                    ? def.element : Core.Element.None;
                bool remapped = element != Core.Element.None && OrbKeys.HasKey(element) && !gamepad;
                Relabel(icon, i, remapped ? OrbKeys.EntryFor(element) : null);
            }
            UpdateTeleportIcon(body);
        }

        // With a key the label shows it; without one the stock binding label is restored.
        private void Relabel(SkillIcon icon, int index, ConfigEntry<KeyboardShortcut> key)
        {
            if (!icon) return;
            InputBindingDisplayController[] displays = icon.GetComponentsInChildren<InputBindingDisplayController>(true);
            if (key != null)
            {
                // Only touch the label when it changes; SetText re-runs TMP layout every call.
                string text = OrbKeys.Label(key.Value);
                foreach (InputBindingDisplayController display in displays)
                {
                    var label = display.GetComponent<TMPro.TextMeshProUGUI>();
                    if (label && label.text != text) label.SetText(text);
                }
                relabelled[index] = true;
            }
            else if (relabelled[index])
            {
                relabelled[index] = false;
                foreach (InputBindingDisplayController display in displays)
                {
                    display.enabled = false;
                    display.enabled = true;
                }
            }
        }

        // Which icons currently show an orb key instead of their own binding.
        private readonly bool[] relabelled = new bool[4];

        private void UpdateTeleportIcon(CharacterBody body)
        {
            TeleportPassive passive = body ? body.GetComponent<TeleportPassive>() : null;
            // Shown only for the body this client controls, when the body has the passive with its
            // skill and the config allows it. In every other case it is hidden, not destroyed.
            bool show = passive && passive.slot && body.hasEffectiveAuthority && WeaveConfig.Teleport.ShowHudIcon.Value;
            if (!show)
            {
                if (teleportIcon) teleportIcon.SetActive(false);
                return;
            }

            // Clone an existing icon for its frame, cooldown and key label.
            SkillIcon template = Template();
            if (!template) return;
            if (!teleportIcon)
            {
                teleportIcon = Instantiate(template.gameObject, template.transform.parent, false);
                teleportIcon.name = "ElementalWeaveTeleportIcon";
                // Keep it out of the HUD layout so it does not shove the others around.
                (teleportIcon.GetComponent<UnityEngine.UI.LayoutElement>() ?? teleportIcon.AddComponent<UnityEngine.UI.LayoutElement>()).ignoreLayout = true;
                teleportSkillIcon = teleportIcon.GetComponent<SkillIcon>();
                // It follows the passive's own skill rather than a slot.
                teleportSkillIcon.targetSkillSlot = SkillSlot.None;
                foreach (InputBindingDisplayController display in teleportIcon.GetComponentsInChildren<InputBindingDisplayController>(true))
                {
                    display.actionName = "Jump"; // shows the Jump binding
                    display.enabled = false;
                    display.enabled = true;
                }
            }
            teleportIcon.SetActive(true);
            teleportSkillIcon.targetSkill = passive.slot;
            teleportSkillIcon.playerCharacterMasterController = template.playerCharacterMasterController;

            // Sit up and to the left of the first stock icon, as a small twin of it.
            SkillIcon first = hud.skillIcons[0];
            RectTransform anchor = first ? first.transform as RectTransform : null;
            RectTransform icon = teleportIcon.transform as RectTransform;
            if (anchor && icon)
            {
                icon.localScale = anchor.localScale * 0.8f;
                anchor.GetWorldCorners(corners);
                float width = corners[2].x - corners[1].x;
                float height = corners[1].y - corners[0].y;
                Vector3 topLeft = corners[1];
                icon.pivot = new Vector2(0.5f, 0.5f);
                icon.position = topLeft + new Vector3(-width * 0.78f, height * 0.90f, 0f);
            }
        }

        private SkillIcon Template()
        {
            for (int i = hud.skillIcons.Length - 1; i >= 0; i--)
                if (hud.skillIcons[i]) return hud.skillIcons[i];
            return null;
        }

        private readonly Vector3[] corners = new Vector3[4];
    }

    /// <summary>Adds the weave HUD components to every HUD.</summary>
    internal static class WeaveHud
    {
        /// <summary>
        /// Safe to call every frame because components are added only when missing. The panel is
        /// added only while ShowHud is on, and turning the option off later does not remove it.
        /// </summary>
        internal static void Tick()
        {
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                if (!hud) continue;
                if (!hud.GetComponent<SkillBarExtras>()) hud.gameObject.AddComponent<SkillBarExtras>();
                if (WeaveConfig.General.ShowHud.Value && !hud.GetComponent<WeaveHudPanel>())
                    hud.gameObject.AddComponent<WeaveHudPanel>();
            }
        }
    }
}
