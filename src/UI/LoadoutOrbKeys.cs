/*
 * Patches the loadout panel's rebuild so each skill row whose family offers an orb skill gets an
 * extra key button cloned from one of that row's own stock buttons. The postfix reads the panel's
 * private rows and display data by reflection. It walks the body's skill components in step with
 * the visible rows and passes each match to OrbKeyButton.Create. Each button then polls every
 * frame: it dims unless the selected variant is an orb, and while listening it scans keys and
 * writes the chosen one into that orb's config entry, clearing it from the other orbs. With no key
 * bound it shows the slot's own game binding instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElementalWeave.Content;
using ElementalWeave.Core;
using ElementalWeave.Skills;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ElementalWeave.UI
{
    /// <summary>Adds a remapping button next to the weavable skills in the loadout screen.</summary>
    [HarmonyPatch(typeof(LoadoutPanelController), nameof(LoadoutPanelController.Rebuild))]
    internal static class LoadoutOrbKeys
    {
        /// <summary>
        /// Private panel fields read by reflection; if a lookup finds nothing, the later GetValue
        /// fails inside Attach and the postfix's catch reports it.
        /// </summary>
        private static readonly FieldInfo RowsField = AccessTools.Field(typeof(LoadoutPanelController), "rows");
        private static readonly FieldInfo DisplayField = AccessTools.Field(typeof(LoadoutPanelController), "currentDisplayData");
        /// <summary>
        /// Looked up lazily from the first qualifying row object's runtime type, then reused on
        /// every later rebuild.
        /// </summary>
        private static FieldInfo rowPanelField;
        /// <summary>
        /// Static, so the failure warning is logged once while the plugin is loaded rather than on
        /// every rebuild.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// Harmony postfix run after each Rebuild; any exception stops here, so a failure only
        /// means no orb buttons.
        /// </summary>
        private static void Postfix(LoadoutPanelController __instance)
        {
            try { Attach(__instance); }
            catch (Exception e)
            {
                if (!warned) { warned = true; WeavePlugin.Log.LogWarning("Orb key buttons not added to the loadout panel: " + e.Message); }
            }
        }

        private static void Attach(LoadoutPanelController panel)
        {
            var display = (LoadoutPanelController.DisplayData)DisplayField.GetValue(panel);
            var body = BodyCatalog.GetBodyPrefabBodyComponent(display.bodyIndex);
            var rows = RowsField.GetValue(panel) as System.Collections.IList;
            // Leaves the panel untouched when the body prefab is missing, the rows value is not a
            // list, or there is no profile to bind against.
            if (!body || rows == null || display.userProfile == null) return;

            // The order of the skill components matches the skill rows the panel creates.
            GenericSkill[] skills = body.GetComponents<GenericSkill>();
            SkillLocator locator = body.GetComponent<SkillLocator>();
            int row = 0;
            // row counts only visible skills while i counts all of them: with skills A (hidden),
            // B, C, B pairs with rows[0] and C with rows[1], yet B is passed on as index 1, the
            // index Update later gives GetSkillVariant.
            for (int i = 0; i < skills.Length; i++)
            {
                GenericSkill skill = skills[i];
                if (skill.hideInLoadoutSelect) continue;
                // Stops once the panel has fewer rows than visible skills, so rows is never read
                // past its end.
                if (row >= rows.Count) break;
                object rowData = rows[row++];

                // A row qualifies when any variant in its family is an orb, not only the selected
                // one; the first orb variant decides the element.
                OrbSkillDef orb = skill.skillFamily
                    ? skill.skillFamily.variants.Select(v => v.skillDef).OfType<OrbSkillDef>().FirstOrDefault()
                    : null;
                if (!orb) continue;

                if (rowPanelField == null) rowPanelField = AccessTools.Field(rowData.GetType(), "rowPanelTransform");
                // The action name is empty when there is no locator or the skill is in none of the
                // four slots; SlotGlyph then shows a dash.
                OrbKeyButton.Create(rowPanelField.GetValue(rowData) as RectTransform, orb.element,
                    display.userProfile, display.bodyIndex, i, skill,
                    ActionName(locator ? locator.FindSkillSlot(skill) : SkillSlot.None));
            }
        }

        /// <summary>
        /// Maps a slot to the input action name used to look up its glyph; any other slot gives an
        /// empty string.
        /// </summary>
        private static string ActionName(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return "PrimarySkill";
                case SkillSlot.Secondary: return "SecondarySkill";
                case SkillSlot.Utility: return "UtilitySkill";
                case SkillSlot.Special: return "SpecialSkill";
                default: return "";
            }
        }
    }

    /// <summary>
    /// One key button per weavable orb in the loadout. Clicking it waits for the next key press;
    /// that key then weaves the orb.
    /// </summary>
    public class OrbKeyButton : MonoBehaviour
    {
        public Core.Element Element => element;

        private Core.Element element;
        private UserProfile profile;
        private BodyIndex bodyIndex;
        private int slotIndex;
        private GenericSkill slot;
        private string slotAction;
        private HGButton button;
        private CanvasGroup group;
        private TMPro.TextMeshProUGUI caption, label, footnote;
        private MPEventSystemLocator eventSystemLocator;

        /// <summary>
        /// Capture state: listenSince uses unscaled time, so the timer runs even while the game is
        /// paused, and after ListenTimeout seconds Listen ends capture on its own.
        /// </summary>
        private bool listening;
        private float listenSince;
        private const float ListenTimeout = 8f;

        /// <summary>
        /// Adds nothing when the row has no ButtonContainer or it holds no HGButton; inactive
        /// buttons count as templates too.
        /// </summary>
        internal static void Create(RectTransform rowPanel, Core.Element element, UserProfile profile,
            BodyIndex bodyIndex, int slotIndex, GenericSkill slot, string slotAction)
        {
            Transform container = rowPanel ? rowPanel.Find("ButtonContainer") : null;
            HGButton template = container ? container.GetComponentsInChildren<HGButton>(true).FirstOrDefault() : null;
            if (!template) return;

            // Lay it out with the stock buttons, then strip the stock button's contents.
            GameObject go = Instantiate(template.gameObject, container, false);
            go.name = "ElementalWeaveOrbKey";
            // Places the clone after the stock buttons in the container's order.
            go.transform.SetAsLastSibling();

            HGButton button = go.GetComponent<HGButton>();
            UnityEngine.UI.Graphic keep = button.targetGraphic;
            // Collects every transform from each visual the button still references up to, but not
            // including, the clone's root; any direct child outside this set is destroyed,
            // removing the copied contents while keeping what the target graphic and hover
            // highlight need.
            var protect = new HashSet<Transform>();
            foreach (UnityEngine.Component c in new UnityEngine.Component[]
            {
                keep, button.imageOnHover, button.imageOnInteractable,
                button.hoverHighlightGameObject ? button.hoverHighlightGameObject.transform : null
            })
                for (Transform t = c ? c.transform : null; t && t != go.transform; t = t.parent) protect.Add(t);
            // Walks backwards because DestroyImmediate removes the child at once, shifting the
            // indices after it.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = go.transform.GetChild(i);
                if (!protect.Contains(child)) DestroyImmediate(child.gameObject);
            }
            var viewable = go.GetComponent<ViewableTag>();
            if (viewable) DestroyImmediate(viewable);

            var key = go.AddComponent<OrbKeyButton>();
            key.element = element;
            key.profile = profile;
            key.bodyIndex = bodyIndex;
            key.slotIndex = slotIndex;
            key.slot = slot;
            key.slotAction = slotAction;
            key.button = button;
            // Found on an ancestor; SlotGlyph needs it to read the slot's current binding.
            key.eventSystemLocator = go.GetComponentInParent<MPEventSystemLocator>();
            key.Build(keep);
        }

        /// <summary>
        /// Rewires the cloned button to Toggle, tints the keycap, adds the three texts and the
        /// tooltip and hover text, then draws the first state.
        /// </summary>
        private void Build(UnityEngine.UI.Graphic graphic)
        {
            // Update sets this group's alpha to dim the button.
            group = gameObject.GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();

            UnityEngine.UI.ColorBlock colors = button.colors;
            colors.colorMultiplier = 1f;
            button.colors = colors;
            // Drops the listeners copied from the stock button so a click only toggles capture.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(Toggle);
            // Makes the clone clickable by pointer and gamepad whatever the template's settings
            // were.
            button.interactable = true;
            button.disablePointerClick = false;
            button.disableGamepadClick = false;

            Color color = Core.Elements.ColorOf(element);

            // Arcane keycap behind the key label.
            var image = graphic as UnityEngine.UI.Image;
            if (image != null && WeaveAssets.UiKeycap)
            {
                image.sprite = WeaveAssets.UiKeycap;
                // The keycap is tinted a quarter of the way from the element colour toward white.
                image.color = Color.Lerp(color, Color.white, 0.25f);
            }

            RectTransform rt = (RectTransform)transform;
            // Anchors are fractions of the button: caption from 70% to 96% of its height, key from
            // 22% to 74%, footnote from 3% to 24%, so the bands overlap slightly.
            caption = Text("Caption", rt, new Vector2(0.05f, 0.70f), new Vector2(0.95f, 0.96f), color, 18f);
            label = Text("Key", rt, new Vector2(0.06f, 0.22f), new Vector2(0.94f, 0.74f), Color.white, 40f);
            footnote = Text("Footnote", rt, new Vector2(0.05f, 0.03f), new Vector2(0.95f, 0.24f), new Color(0.65f, 0.68f, 0.75f), 15f);

            // Hovering shows the log book's description panel.
            string name = Language.GetString(OrbToken(element));
            string title = Language.GetString("ELEMENTALWEAVE_KEY_TITLE") + ": " + name;
            string help = Language.GetString("ELEMENTALWEAVE_KEY_HELP");
            TooltipProvider tooltip = GetComponent<TooltipProvider>();
            if (tooltip)
            {
                tooltip.titleColor = color;
                tooltip.overrideTitleText = title;
                tooltip.overrideBodyText = help;
            }
            // The same title and help feed the tooltip and the hover text; the hover format also
            // gets the element colour at 20% alpha as an RGBA hex string.
            Color titleColor = color;
            titleColor.a = 0.2f;
            button.hoverToken = Language.GetStringFormatted("LOGBOOK_HOVER_DESCRIPTION_FORMAT",
                title, help, ColorUtility.ToHtmlStringRGBA(titleColor));

            Refresh();
        }

        /// <summary>
        /// Any element other than Ice or Lightning, None included, gets the fire name.
        /// </summary>
        private static string OrbToken(Core.Element element)
        {
            switch (element)
            {
                case Core.Element.Ice: return "ELEMENTALWEAVE_ORB_ICE_NAME";
                case Core.Element.Lightning: return "ELEMENTALWEAVE_ORB_LIGHTNING_NAME";
                default: return "ELEMENTALWEAVE_ORB_FIRE_NAME";
            }
        }

        /// <summary>
        /// Builds a child text filling the given anchor box with zero offsets; auto-sizing shrinks
        /// it from maxSize down to 6 so long key names stay on one line, and it takes no raycasts
        /// so clicks reach the button.
        /// </summary>
        private static TMPro.TextMeshProUGUI Text(string name, RectTransform parent, Vector2 min, Vector2 max, Color color, float maxSize)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var tmp = go.AddComponent<RoR2.UI.HGTextMeshProUGUI>();
            tmp.alignment = TMPro.TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.raycastTarget = false;
            tmp.richText = false;
            tmp.color = color;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 6f;
            tmp.fontSizeMax = maxSize;
            return tmp;
        }

        /// <summary>
        /// Read afresh on each access; Refresh handles a null entry.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> Entry => OrbKeys.EntryFor(element);

        /// <summary>
        /// Flips capture and restarts the timer, so clicking again during capture cancels it.
        /// </summary>
        private void Toggle()
        {
            listening = !listening;
            listenSince = Time.unscaledTime;
            Refresh();
        }

        private void Update()
        {
            if (profile != null && slot && slot.skillFamily)
            {
                // Dimmed unless the row has an orb selected.
                uint variantIndex = profile.loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, this.slotIndex);
                // A variant index outside the family's range counts as not an orb.
                bool orb = variantIndex < (uint)slot.skillFamily.variants.Length
                    && slot.skillFamily.variants[(int)variantIndex].skillDef is OrbSkillDef;
                // Full opacity while listening, even on a row set to a non-orb variant.
                group.alpha = orb || listening ? 1f : 0.5f;
            }
            if (listening) Listen();
            // Runs every frame so the blinking dots animate and config changes made elsewhere show
            // up.
            Refresh();
        }

        /// <summary>
        /// Built once on first use and shared by every button.
        /// </summary>
        private static KeyCode[] candidates;

        // Every key and mouse button below the joystick range.
        private void Listen()
        {
            if (Time.unscaledTime - listenSince > ListenTimeout) { listening = false; return; }
            if (Time.unscaledTime - listenSince < 0.1f) return; // ignore the key that opened this

            // Distinct drops enum names that share a value, so each key is tested once.
            if (candidates == null)
                candidates = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
                    .Where(k => k != KeyCode.None && (int)k < 330).Distinct().ToArray();
            // Keys are tested in enum order and the first one down wins; others pressed in the
            // same frame are ignored.
            foreach (KeyCode k in candidates)
            {
                if (!OrbKeys.KeyDownReader(k)) continue;
                if (k == KeyCode.Mouse0)
                {
                    // Click elsewhere to cancel, over the button to bind mouse button one; the
                    // click's own Toggle then ends listening.
                    if (PointerOver()) Assign(k);
                    else listening = false;
                    return;
                }
                // Escape cancels without change; Backspace or Delete clear the binding, after
                // which Refresh shows the slot's own key again.
                if (k == KeyCode.Escape) { listening = false; return; }
                if (k == KeyCode.Backspace || k == KeyCode.Delete)
                {
                    Entry.Value = BepInEx.Configuration.KeyboardShortcut.Empty;
                    listening = false;
                    return;
                }
                Assign(k);
                listening = false;
                return;
            }
        }

        /// <summary>
        /// Loops Ice through Fire by enum order, comparing only main keys: binding Q to Fire while
        /// Ice holds Q empties Ice's entry first, then Fire gets Q with no modifiers.
        /// </summary>
        private void Assign(KeyCode key)
        {
            // A key can only weave one orb.
            for (Core.Element other = Core.Element.Ice; other <= Core.Element.Fire; other++)
            {
                BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry = OrbKeys.EntryFor(other);
                if (other != element && entry != null && entry.Value.MainKey == key)
                    entry.Value = BepInEx.Configuration.KeyboardShortcut.Empty;
            }
            Entry.Value = new BepInEx.Configuration.KeyboardShortcut(key);
            // The click sound plays on the application object when it exists, otherwise on this
            // button.
            Util.PlaySound("Play_UI_menuClick", RoR2Application.instance
                ? RoR2Application.instance.gameObject : gameObject);
        }

        /// <summary>
        /// A screen-space overlay canvas needs a null camera for the hit test; other render modes
        /// use the root canvas's camera.
        /// </summary>
        private bool PointerOver()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            Camera camera = canvas && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform,
                BepInEx.UnityInput.Current.mousePosition, camera);
        }

        private void Refresh()
        {
            // Nothing to update until Build has created the texts.
            if (!label) return;

            if (listening)
            {
                caption.text = Language.GetString("ELEMENTALWEAVE_KEY_WAIT");
                // Blinks the dots: shown for the first 0.4 s of each 0.8 s cycle.
                label.text = Mathf.Repeat(Time.unscaledTime, 0.8f) < 0.4f ? "..." : "";
                footnote.text = "Esc / Backspace";
                return;
            }

            caption.text = Language.GetString("ELEMENTALWEAVE_KEY_CAPTION");
            BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry = Entry;
            // A MainKey of None means no custom binding, the state that Backspace, Delete or
            // another orb's Assign leaves.
            if (entry != null && entry.Value.MainKey != KeyCode.None)
            {
                label.text = OrbKeys.Label(entry.Value);
                label.color = Color.white;
                footnote.text = "";
            }
            else
            {
                // Vanilla key: the slot's own button, which follows gamepads and rebinds too.
                label.text = SlotGlyph();
                label.color = new Color(0.6f, 0.63f, 0.7f);
                footnote.text = Language.GetString("ELEMENTALWEAVE_KEY_GAME");
            }
        }

        // The key or button that fires this slot right now.
        private string SlotGlyph()
        {
            // A dash stands in when there is no event system or no action name to look up.
            if (!eventSystemLocator || !eventSystemLocator.eventSystem || string.IsNullOrEmpty(slotAction)) return "-";
            string glyph = Glyphs.GetGlyphString(eventSystemLocator, slotAction);
            // Text buttons and unbound actions come back empty or as rich text.
            return string.IsNullOrEmpty(glyph) || glyph.Contains("<") ? "-" : glyph;
        }

        /// <summary>
        /// Leaving the screen ends capture, so the button comes back in its normal state.
        /// </summary>
        private void OnDisable() => listening = false;
    }
}
