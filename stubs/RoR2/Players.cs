// Stand-in for the game's players and profiles: the local user and its input source, the player's master
// that polls the keyboard into the body's input bank through fixed bindings, the camera rig, loadouts, the
// body catalog, the language table and the application object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class MPEventSystem : MonoBehaviour
    {
        public enum InputSource { MouseAndKeyboard, Gamepad }
        public InputSource currentInputSource;
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem;
    }

    public class UIInputPassthrough : MonoBehaviour
    {
        public bool OnlyAllowMovement;
    }

    public class LocalUser
    {
        public MPEventSystem eventSystem;
        public bool isUIFocused;
        public UIInputPassthrough uiPassthrough;
        public UserProfile userProfile = new UserProfile();
        public UIInputPassthrough GetUIPassthrough() => uiPassthrough;
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;
        public Camera sceneCam;
        public bool isControlAllowed = true;

        private void OnEnable() { instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }

        /// <summary>The stand-in camera sits at the body, so the aim ray needs no lengthening.</summary>
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            // This stub always returns the ray unchanged with zero extra distance, while the game
            // moves the ray's origin back to its third-person camera and reports that gap as extra
            // raycast distance.
            extraRaycastDistance = 0f;
            return originalAimRay;
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        public LocalUser localUser;
        public CameraRigController cameraRigController;
    }

    public static class Bindings
    {
        /// <summary>The game's fixed default bindings of the stand-in.</summary>
        public static readonly Dictionary<string, KeyCode> Keyboard = new Dictionary<string, KeyCode>
        {
            { "PrimarySkill", KeyCode.Mouse0 }, { "SecondarySkill", KeyCode.Mouse1 }, { "UtilitySkill", KeyCode.LeftShift },
            { "SpecialSkill", KeyCode.R }, { "Jump", KeyCode.Space },
        };

        public static readonly Dictionary<string, string> Gamepad = new Dictionary<string, string>
        {
            { "PrimarySkill", "RT" }, { "SecondarySkill", "LT" }, { "UtilitySkill", "RB" }, { "SpecialSkill", "Y" }, { "Jump", "A" },
        };

        /// <summary>The stand-in pad mirrors the keyboard: whatever the source, the action's key drives it.</summary>
        public static bool Held(string action) => Input.GetKey(Keyboard[action]);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
        private InputBankTest bodyInputs;
        private CharacterBody body;
        /// <summary>Stand-in: the world point the player aims at.</summary>
        public Vector3? aimPoint;

        public void SetBody(CharacterBody newBody)
        {
            body = newBody;
            bodyInputs = newBody ? newBody.GetComponent<InputBankTest>() : null;
        }

        private void Update()
        {
            if (body) PollButtonInput();
        }

        /// <summary>Writes the skill and jump buttons from the bindings, and the aim, into the body's input bank.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PollButtonInput()
        {
            if (!bodyInputs) return;
            var user = networkUser ? networkUser.localUser : null;
            bool allowed = user != null && networkUser.cameraRigController && networkUser.cameraRigController.isControlAllowed
                           && (!user.isUIFocused || user.GetUIPassthrough() && !user.GetUIPassthrough().OnlyAllowMovement);
            // Only the four skills, jump and aim reach the input bank here, read through fixed
            // keys. The game's controller reads rebindable player actions and also fills movement,
            // sprint, interact and equipment, which this stub never sets.
            bodyInputs.skill1.PushState(allowed && Bindings.Held("PrimarySkill"));
            bodyInputs.skill2.PushState(allowed && Bindings.Held("SecondarySkill"));
            bodyInputs.skill3.PushState(allowed && Bindings.Held("UtilitySkill"));
            bodyInputs.skill4.PushState(allowed && Bindings.Held("SpecialSkill"));
            bodyInputs.jump.PushState(allowed && Bindings.Held("Jump"));
            bodyInputs.aimOrigin = body.corePosition;
            // Here the aim comes from aimPoint or from the body's facing, while the game aims
            // along the camera rig's crosshair.
            Vector3 dir = aimPoint.HasValue ? aimPoint.Value - body.corePosition : (body.characterDirection ? body.characterDirection.forward : body.transform.forward);
            if (dir.sqrMagnitude > 1e-6f) bodyInputs.aimDirection = dir.normalized;
            if (body.characterDirection)
            {
                var flat = new Vector3(bodyInputs.aimDirection.x, 0f, bodyInputs.aimDirection.z);
                if (flat.sqrMagnitude > 1e-6f) body.characterDirection.forward = flat.normalized;
            }
        }
    }

    public class UserProfile
    {
        public Loadout loadout = new Loadout();
    }

    public class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
    }

    public class BodyLoadoutManager
    {
        private readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();

        public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
        {
            if (variants.TryGetValue((bodyIndex, skillSlot), out uint v)) return v;
            var body = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
            var skills = body ? body.GetComponents<GenericSkill>() : new GenericSkill[0];
            return skillSlot < skills.Length && skills[skillSlot].skillFamily ? skills[skillSlot].skillFamily.defaultVariantIndex : 0u;
        }

        public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint variant) => variants[(bodyIndex, skillSlot)] = variant;
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> bodies = new List<GameObject>();

        /// <summary>Stand-in: registers a body prefab and gives it its index.</summary>
        public static BodyIndex Register(GameObject prefab)
        {
            bodies.Add(prefab);
            var index = (BodyIndex)(bodies.Count - 1);
            prefab.GetComponent<CharacterBody>().bodyIndex = index;
            return index;
        }

        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex index)
            => index >= 0 && (int)index < bodies.Count ? bodies[(int)index].GetComponent<CharacterBody>() : null;
    }

    public static class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        public static string currentLanguageName { get; set; } = "en";

        /// <summary>Stand-in: the table of one language, created on first use.</summary>
        public static Dictionary<string, string> Table(string language)
        {
            string key = language.ToLowerInvariant();
            if (!tables.TryGetValue(key, out var table)) tables[key] = table = new Dictionary<string, string>();
            return table;
        }

        /// <summary>The token in the current language, else English, else the token itself.</summary>
        public static string GetString(string token)
        {
            if (token == null) return "";
            if (Table(currentLanguageName).TryGetValue(token, out var s)) return s;
            return Table("en").TryGetValue(token, out s) ? s : token;
        }

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }

    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        private void Awake() { instance = this; }
    }
}
