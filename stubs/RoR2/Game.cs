// Stand-in for the game itself as a host: boots the application, the local user and camera, opens the
// loadout screen, builds the stage (ground, a wall, enemies, an ally) with the player's body from the
// chosen loadout and the HUD, and prints the screen and the world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace RoR2
{
    public static class Game
    {
        public static LocalUser localUser { get; private set; }
        public static NetworkUser networkUser { get; private set; }
        public static GameObject loadoutScreen { get; private set; }
        public static CharacterMaster playerMaster { get; private set; }
        public static CharacterBody player { get; private set; }
        public static HUD hud { get; private set; }
        public static readonly Vector3 PlayerStart = new Vector3(0f, 1f, 0f);
        private static readonly List<GameObject> stage = new List<GameObject>();

        /// <summary>The application, team levels, local user, event system and camera rig.</summary>
        public static void Boot()
        {
            Catalog.Fill();
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            var teams = new GameObject("TeamManager").AddComponent<TeamManager>();
            teams.SetTeamLevel(TeamIndex.Player, 1f);
            teams.SetTeamLevel(TeamIndex.Monster, 1f);
            var events = new GameObject("MPEventSystem").AddComponent<MPEventSystem>();
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.sceneCam = rig.gameObject.AddComponent<Camera>();
            localUser = new LocalUser { eventSystem = events };
            networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            networkUser.localUser = localUser;
            networkUser.cameraRigController = rig;
        }

        private static BodyIndex MageIndex
            => Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageBody.prefab").WaitForCompletion().GetComponent<CharacterBody>().bodyIndex;

        public static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 position)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent) rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        private static RectTransform Canvas(string name)
        {
            var root = NewRect(name, null, new Vector2(1920f, 1080f), new Vector2(960f, 540f));
            root.gameObject.AddComponent<Canvas>();
            root.gameObject.AddComponent<MPEventSystemLocator>().eventSystem = localUser.eventSystem;
            return root;
        }

        /// <summary>The loadout screen for the Mage: the panel rebuilds its rows when it opens.</summary>
        public static LoadoutPanelController OpenLoadout()
        {
            if (loadoutScreen) UnityEngine.Object.DestroyImmediate(loadoutScreen);
            var root = Canvas("LoadoutScreen");
            loadoutScreen = root.gameObject;
            var panel = NewRect("LoadoutPanel", root, new Vector2(1200f, 800f), Vector2.zero).gameObject.AddComponent<LoadoutPanelController>();
            panel.SetDisplayData(new LoadoutPanelController.DisplayData { userProfile = localUser.userProfile, bodyIndex = MageIndex });
            return panel;
        }

        /// <summary>Leaves the loadout screen and builds the stage with the player's Mage, its loadout and the HUD.</summary>
        public static CharacterBody Spawn()
        {
            if (loadoutScreen) UnityEngine.Object.Destroy(loadoutScreen);
            foreach (var go in stage) UnityEngine.Object.DestroyImmediate(go);
            foreach (var left in UnityEngine.World.All<CharacterBody>().Cast<Component>().Concat(UnityEngine.World.All<CharacterMaster>())
                         .Concat(UnityEngine.World.All<Projectile.ProjectileController>()))
                UnityEngine.Object.DestroyImmediate(left.gameObject);
            stage.Clear();
            Solid("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            Solid("Wall", new Vector3(0f, 5f, 40f), new Vector3(60f, 10f, 1f));
            Spawn("RoR2/Base/Lemurian/LemurianBody.prefab", new Vector3(0f, 1f, 8f), TeamIndex.Monster);
            Spawn("RoR2/Base/Golem/GolemBody.prefab", new Vector3(10f, 2f, 20f), TeamIndex.Monster);
            Spawn("RoR2/Base/Titan/TitanBody.prefab", new Vector3(-15f, 4.5f, 30f), TeamIndex.Monster);
            Spawn("RoR2/Base/Commando/CommandoBody.prefab", new Vector3(4f, 1f, 8f), TeamIndex.Player);

            var masterObject = new GameObject("PlayerMaster");
            stage.Add(masterObject);
            masterObject.AddComponent<Inventory>();
            playerMaster = masterObject.AddComponent<CharacterMaster>();
            playerMaster.teamIndex = TeamIndex.Player;
            playerMaster.bodyPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageBody.prefab").WaitForCompletion();
            var controller = masterObject.AddComponent<PlayerCharacterMasterController>();
            controller.networkUser = networkUser;
            player = playerMaster.SpawnBody(PlayerStart, Quaternion.identity);
            var skills = player.GetComponents<GenericSkill>();
            var loadout = localUser.userProfile.loadout.bodyLoadoutManager;
            for (int i = 0; i < skills.Length; i++)
            {
                var family = skills[i].skillFamily;
                if (!family) continue;
                uint variant = loadout.GetSkillVariant(player.bodyIndex, i);
                skills[i].SetBaseSkill(family.variants[variant < family.variants.Length ? variant : 0].skillDef);
            }
            controller.SetBody(player);
            BuildHud(controller);
            return player;
        }

        private static void Solid(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = LayerIndex.world.intVal };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            stage.Add(go);
        }

        private static CharacterBody Spawn(string key, Vector3 position, TeamIndex team)
        {
            var prefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            var go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            go.name = prefab.name;
            go.GetComponent<TeamComponent>().teamIndex = team;
            return go.GetComponent<CharacterBody>();
        }

        private static void BuildHud(PlayerCharacterMasterController controller)
        {
            var root = Canvas("HUD");
            stage.Add(root.gameObject);
            hud = root.gameObject.AddComponent<HUD>();
            var main = NewRect("MainContainer", root, Vector2.zero, Vector2.zero);
            main.anchorMin = Vector2.zero;
            main.anchorMax = Vector2.one;
            hud.mainContainer = main.gameObject;
            hud.targetBodyObject = player.gameObject;
            hud.localUserViewer = localUser;
            var bar = NewRect("SkillBar", main, new Vector2(360f, 90f), new Vector2(700f, -440f));
            var locator = player.GetComponent<SkillLocator>();
            var actions = new[] { "PrimarySkill", "SecondarySkill", "UtilitySkill", "SpecialSkill" };
            hud.skillIcons = new SkillIcon[4];
            for (int i = 0; i < 4; i++)
            {
                var slot = (SkillSlot)i;
                var rect = NewRect("Skill" + (i + 1), bar, new Vector2(80f, 80f), new Vector2(-135f + 90f * i, 0f));
                var icon = rect.gameObject.AddComponent<SkillIcon>();
                icon.targetSkillSlot = slot;
                icon.targetSkill = locator.GetSkill(slot);
                icon.playerCharacterMasterController = controller;
                icon.iconImage = NewRect("IconImage", rect, new Vector2(80f, 80f), Vector2.zero).gameObject.AddComponent<Image>();
                icon.cooldownText = NewRect("CooldownText", rect, new Vector2(80f, 30f), Vector2.zero).gameObject.AddComponent<HGTextMeshProUGUI>();
                icon.stockText = NewRect("StockText", rect, new Vector2(30f, 20f), new Vector2(30f, -30f)).gameObject.AddComponent<HGTextMeshProUGUI>();
                var key = NewRect("KeyText", rect, new Vector2(60f, 20f), new Vector2(0f, -50f));
                key.gameObject.AddComponent<HGTextMeshProUGUI>();
                var display = key.gameObject.AddComponent<InputBindingDisplayController>();
                display.actionName = actions[i];
                display.eventSystemLocator = root.GetComponent<MPEventSystemLocator>();
                display.enabled = false;
                display.enabled = true;
                hud.skillIcons[i] = icon;
            }
        }

        /// <summary>Clicks the named UI button (a name or a path below a canvas), as a pointer would.</summary>
        public static bool Click(string nameOrPath)
        {
            foreach (var button in UnityEngine.World.All<HGButton>().Where(b => b.isActiveAndEnabled))
            {
                if (button.name != nameOrPath && !PathOf(button.transform).EndsWith(nameOrPath)) continue;
                var rect = (RectTransform)button.transform;
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                Input.mousePosition = (corners[0] + corners[2]) * 0.5f;
                // Unity's Button has no public Click method. There, a click arrives through
                // pointer or submit events such as OnPointerClick.
                button.Click();
                return true;
            }
            return false;
        }

        private static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

        /// <summary>The active UI tree: names, texts, sprites, meaningful colours and fills.</summary>
        public static string ScreenDump()
        {
            var sb = new StringBuilder();
            foreach (var canvas in UnityEngine.World.All<Canvas>().Where(c => !c.transform.parent && c.gameObject.activeInHierarchy))
                DumpNode(canvas.transform, 0, sb);
            return sb.ToString();
        }

        private static void DumpNode(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var parts = new List<string> { new string(' ', depth * 2) + t.name };
            foreach (var c in t.GetComponents<Component>())
            {
                switch (c)
                {
                    case TMP_Text text when text.enabled && !string.IsNullOrEmpty(text.text):
                        parts.Add("\"" + text.text.Replace("\n", "\\n") + "\"" + (text.color != Color.white ? " " + Hex(text.color) : ""));
                        break;
                    case Image image when image.enabled:
                        parts.Add("[image" + (image.sprite ? " " + (image.sprite.name.Length > 0 ? image.sprite.name : "sprite") : "") + (image.color != Color.white ? " " + Hex(image.color) : "")
                                  + (image.type == Image.Type.Filled ? " fill " + image.fillAmount.ToString("0.00") : "") + "]");
                        break;
                    case Image _:
                        parts.Add("[image hidden]");
                        break;
                    case CanvasGroup group when group.alpha < 1f:
                        parts.Add("(alpha " + group.alpha.ToString("0.##") + ")");
                        break;
                    case TooltipProvider tooltip:
                        parts.Add("tooltip \"" + tooltip.overrideTitleText + "\" / \"" + (tooltip.overrideBodyText ?? "").Replace("\n", "\\n") + "\"");
                        break;
                    case SkillIcon _:
                    case Canvas nested when nested.transform.parent:
                        var corners = new Vector3[4];
                        ((RectTransform)t).GetWorldCorners(corners);
                        parts.Add("rect (" + corners[0].x.ToString("0.#") + ", " + corners[0].y.ToString("0.#") + ")-("
                                  + corners[2].x.ToString("0.#") + ", " + corners[2].y.ToString("0.#") + ")");
                        break;
                    case HGButton button:
                        var panel = button.GetComponentInParent<LoadoutPanelController>();
                        parts.Add("<button" + (panel && panel.IsChosen(button) ? " chosen" : "") + (button.interactable ? "" : " disabled") + ">");
                        break;
                }
            }
            var rect = t as RectTransform;
            if (rect && (rect.localScale != Vector3.one)) parts.Add("scale " + rect.localScale.x.ToString("0.##"));
            sb.AppendLine(string.Join(" ", parts));
            foreach (Transform child in t) DumpNode(child, depth + 1, sb);
        }

        private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);

        /// <summary>Every body: name, team, position, health, buffs, and the states of its machines.</summary>
        public static string WorldDump()
        {
            var sb = new StringBuilder();
            foreach (var body in UnityEngine.World.All<CharacterBody>())
            {
                var hc = body.healthComponent;
                sb.Append(body.name).Append(" [").Append(body.teamComponent ? body.teamComponent.teamIndex.ToString() : "?").Append("] at ")
                  .Append(body.transform.position).Append(" hp ").Append(hc ? hc.health.ToString("0.#") : "-").Append('/').Append(body.maxHealth.ToString("0.#"));
                var buffs = body.Buffs.Select(b => b.name).ToList();
                if (buffs.Count > 0) sb.Append(" buffs ").Append(string.Join(",", buffs));
                var machines = body.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + m.state?.GetType().Name);
                sb.Append(" states ").Append(string.Join(" ", machines)).AppendLine();
            }
            return sb.ToString();
        }
    }
}
