// Stand-in for RoR2.UI: the HUD with its four skill icons and binding labels, the game's text and button
// components, and the loadout screen whose rows of variant buttons set the user's loadout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    public class HGButton : Button
    {
        public Image imageOnHover;
        public Image imageOnInteractable;
        public GameObject hoverHighlightGameObject;
        public string hoverToken;
        public bool disablePointerClick;
        public bool disableGamepadClick;

        /// <summary>Stand-in: a pointer click, as the example's `click` gives it.</summary>
        public void Click()
        {
            if (interactable && !disablePointerClick && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public Color titleColor;
        public string overrideTitleText;
        public string overrideBodyText;
    }

    public class ViewableTag : MonoBehaviour { }

    public static class Glyphs
    {
        /// <summary>The bound key or button of the action, as the game shows it.</summary>
        public static string GetGlyphString(MPEventSystemLocator locator, string actionName)
        {
            var events = locator ? locator.eventSystem : null;
            if (actionName == null) return "";
            if (events && events.currentInputSource == MPEventSystem.InputSource.Gamepad)
                return Bindings.Gamepad.TryGetValue(actionName, out var pad) ? pad : "";
            return Bindings.Keyboard.TryGetValue(actionName, out var key) ? key.ToString() : "";
        }
    }

    /// <summary>Fills its label with the action's binding when it is enabled.</summary>
    public class InputBindingDisplayController : MonoBehaviour
    {
        public string actionName;
        public MPEventSystemLocator eventSystemLocator;

        private void OnEnable()
        {
            var label = GetComponent<HGTextMeshProUGUI>();
            if (label) label.text = Glyphs.GetGlyphString(eventSystemLocator, actionName);
        }
    }

    /// <summary>Shows its skill's current icon, cooldown and stock each frame.</summary>
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public SkillSlot targetSkillSlot;
        public Image iconImage;
        public TextMeshProUGUI cooldownText;
        public TextMeshProUGUI stockText;
        public PlayerCharacterMasterController playerCharacterMasterController;

        private void Update()
        {
            if (!targetSkill) return;
            if (iconImage) iconImage.sprite = targetSkill.icon;
            float cooldown = targetSkill.cooldownRemaining;
            if (cooldownText) cooldownText.text = targetSkill.stock <= 0 && cooldown > 0f ? Mathf.CeilToInt(cooldown).ToString() : "";
            if (stockText) stockText.text = targetSkill.maxStock > 1 ? targetSkill.stock.ToString() : "";
        }
    }

    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;
        public GameObject mainContainer;
        public GameObject targetBodyObject;
        public LocalUser localUserViewer;
        public SkillIcon[] skillIcons = new SkillIcon[0];

        private void OnEnable() { instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }
    }

    public class LoadoutPanelController : MonoBehaviour
    {
        public struct DisplayData
        {
            public UserProfile userProfile;
            public BodyIndex bodyIndex;
        }

        private class Row
        {
            public RectTransform rowPanelTransform;
            public GenericSkill skill;
            public int skillIndex;
        }

        private readonly List<Row> rows = new List<Row>();
        private DisplayData currentDisplayData;

        public void SetDisplayData(DisplayData data)
        {
            currentDisplayData = data;
            Rebuild();
        }

        /// <summary>A row for each skill shown in the loadout, with a button per variant that sets it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rebuild()
        {
            foreach (var row in rows) Destroy(row.rowPanelTransform.gameObject);
            rows.Clear();
            var body = BodyCatalog.GetBodyPrefabBodyComponent(currentDisplayData.bodyIndex);
            if (!body || currentDisplayData.userProfile == null) return;
            var skills = body.GetComponents<GenericSkill>();
            // Only skill rows are built here, while the game's loadout panel also adds a row for
            // the body's skins.
            for (int i = 0; i < skills.Length; i++)
            {
                var skill = skills[i];
                if (skill.hideInLoadoutSelect || !skill.skillFamily) continue;
                var panel = NewRect("Row" + rows.Count, transform);
                var title = NewRect("Title", panel).gameObject.AddComponent<HGTextMeshProUGUI>();
                title.text = Language.GetString(string.IsNullOrEmpty(skill.loadoutTitleToken) ? TitleOf(body, skill) : skill.loadoutTitleToken);
                var container = NewRect("ButtonContainer", panel);
                var variants = skill.skillFamily.variants;
                // Every variant gets a clickable button in this stub, while the game locks the
                // variants whose unlockable the user lacks.
                for (int v = 0; v < variants.Length; v++) AddButton(container, variants[v].skillDef, i, (uint)v);
                rows.Add(new Row { rowPanelTransform = panel, skill = skill, skillIndex = i });
            }
        }

        private static string TitleOf(CharacterBody body, GenericSkill skill)
        {
            var slot = body.GetComponent<SkillLocator>().FindSkillSlot(skill);
            return slot == SkillSlot.None ? "LOADOUT_SKILL_MISC" : "LOADOUT_SKILL_" + slot.ToString().ToUpperInvariant();
        }

        private void AddButton(RectTransform container, Skills.SkillDef def, int skillIndex, uint variant)
        {
            var rect = NewRect("Button" + variant, container);
            rect.sizeDelta = new Vector2(64f, 64f);
            rect.anchoredPosition = new Vector2(70f * variant, 0f);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = def ? def.icon : null;
            var button = rect.gameObject.AddComponent<HGButton>();
            button.targetGraphic = image;
            button.hoverToken = def ? def.skillNameToken : "";
            var tooltip = rect.gameObject.AddComponent<TooltipProvider>();
            tooltip.overrideTitleText = def ? Language.GetString(def.skillNameToken) : "";
            tooltip.overrideBodyText = def ? Language.GetString(def.skillDescriptionToken) : "";
            rect.gameObject.AddComponent<ViewableTag>();
            var label = NewRect("Name", rect).gameObject.AddComponent<HGTextMeshProUGUI>();
            label.text = def ? Language.GetString(def.skillNameToken) : "";
            var profile = currentDisplayData.userProfile;
            var bodyIndex = currentDisplayData.bodyIndex;
            button.onClick.AddListener(() =>
            {
                profile.loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, skillIndex, variant);
                World.Log("[Loadout] skill " + skillIndex + " = " + (def ? def.skillName : "?"));
            });
        }

        /// <summary>Stand-in: the variant button shows as chosen while its variant is the loadout's.</summary>
        public bool IsChosen(HGButton button)
        {
            foreach (var row in rows)
            {
                var container = row.rowPanelTransform.Find("ButtonContainer");
                int index = container ? container.GetComponentsInChildren<HGButton>(true).ToList().IndexOf(button) : -1;
                if (index >= 0)
                    return currentDisplayData.userProfile.loadout.bodyLoadoutManager.GetSkillVariant(currentDisplayData.bodyIndex, row.skillIndex) == index;
            }
            return false;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }
    }
}
