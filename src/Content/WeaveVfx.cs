/*
 * Loads the spell visuals from an assetbundle embedded in the assembly and publishes them as
 * static prefabs for spell code to use. Load reads the resource bytes and opens the bundle, then
 * turns each asset into a projectile ghost or a registered effect by cloning it and adding game
 * components. A missing resource or a failed bundle stops Load early, leaving every prefab null
 * and Loaded false. A single missing asset leaves only its own field null, so callers test each
 * field. MeteorSpin and MarkAuraDisplay run per frame, rolling the meteor rock and keeping the
 * mark aura at a body's feet.
 */
using System.IO;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ElementalWeave.Content
{
    /// <summary>
    /// The spells' visuals, loaded from an assetbundle embedded in the mod. When the bundle is missing,
    /// spells fall back to vanilla visuals.
    /// </summary>
    internal static class WeaveVfx
    {
        /// <summary>
        /// The manifest resource name looked up in this assembly. If no embedded resource has
        /// exactly this name, ReadResource returns null and Load stops.
        /// </summary>
        private const string ResourceName = "ElementalWeave.Vfx.elementalweave_vfx";

        /// <summary>
        /// Stays loaded for the life of the mod. Loaded is derived from it.
        /// </summary>
        private static AssetBundle bundle;

        // Projectile ghosts.
        internal static GameObject IcicleGhost;
        internal static GameObject IceSpikeGhost;
        internal static GameObject VortexGhost;
        internal static GameObject TornadoGhost;
        internal static GameObject MeteorGhost;
        internal static GameObject SunBeamGhost;
        internal static GameObject WaveGhost;
        /// <summary>
        /// IceShatter, VortexBurst and SunBurst are built by Effect, not Ghost. They therefore
        /// carry an EffectComponent and are registered as effects.
        /// </summary>
        internal static GameObject IceShatter;
        internal static GameObject VortexBurst;
        internal static GameObject SunBurst;
        // Instance effects.
        internal static GameObject MarkSigil;
        internal static GameObject VanishCast;
        internal static GameObject VanishAura;
        internal static GameObject MeteorLand;
        internal static GameObject MeteorBlast;

        // The teleport's effects.
        internal static GameObject BlinkDepart;
        internal static GameObject BlinkArrive;
        internal static GameObject BlinkStreak;

        /// <summary>
        /// MarkAura, WallMarker and WallBand, like BlinkStreak, are taken straight from the bundle
        /// without cloning or registration. They are meant to be instantiated directly, as
        /// MarkAuraDisplay does with MarkAura.
        /// </summary>
        internal static GameObject MarkAura;
        internal static GameObject WallMarker;
        internal static GameObject WallBand;

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so this is false both when no bundle was read
        /// and when loading it failed.
        /// </summary>
        internal static bool Loaded
        {
            get { return bundle; }
        }

        internal static void Load()
        {
            // Both early returns come before any asset load, because Ghost and Effect call
            // bundle.LoadAsset and need a loaded bundle.
            byte[] data = ReadResource();
            if (data == null)
            {
                WeavePlugin.Log.LogWarning("VFX bundle not embedded: spells use vanilla visuals.");
                return;
            }

            bundle = AssetBundle.LoadFromMemory(data);
            if (!bundle)
            {
                WeavePlugin.Log.LogError("VFX bundle failed to load: spells use vanilla visuals.");
                return;
            }

            // The named children are the particle systems that Ghost detaches, so their trails
            // fade out when the ghost is destroyed.
            IcicleGhost = Ghost("EW_IcicleGhost", "Snow", "Mist", "Glints");
            IceSpikeGhost = Ghost("EW_IceSpikeGhost");
            // OnGround passes a null ghost through unchanged, so a missing asset still leaves
            // VortexGhost null without an error.
            VortexGhost = OnGround(Ghost("EW_VortexGhost"), -1.45f);
            // The wrappers nest: Ghost clones the asset, Animated adds a GhostAnimator, then
            // OnGround adds a GroundHug. Each step passes null through.
            TornadoGhost = OnGround(Animated(Ghost("EW_TornadoGhost"), 0.7f, 2.5f, false), 0f);
            MeteorGhost = Ghost("EW_MeteorGhost", "Flames", "Trail", "Streaks", "Embers", "Smoke", "LavaDrops", "Debris", "GroundFire", "GroundGlow");
            // AddComponent on a missing ghost would throw, so the spin is added only when the
            // asset loaded.
            if (MeteorGhost)
            {
                MeteorGhost.AddComponent<MeteorSpin>();
            }
            SunBeamGhost = Ghost("EW_SunBeamGhost");
            WaveGhost = Animated(Ghost("EW_WaveGhost"), 0.5f, 4f, true);

            // The arguments are lifetime in seconds, whether the effect scales with the spawn
            // data, and the sound played on spawn.
            IceShatter = Effect("EW_IceShatter", 1.6f, true, "Play_mage_shift_wall_explode");
            VortexBurst = Effect("EW_VortexBurst", 1.4f, true, "Play_mage_m2_impact");
            SunBurst = Effect("EW_SunBurst", 2.2f, true, "Play_item_use_meteor_impact");
            MarkSigil = Effect("EW_MarkSigil", 1.6f, false, "Play_item_proc_warCry");
            VanishCast = Effect("EW_VanishCast", 1.8f, false, null);
            // A lifetime of 0 adds no DestroyOnTimer, so this aura has no timer of its own and
            // stays until something else destroys it.
            VanishAura = Effect("EW_VanishAura", 0f, false, null);
            if (VanishAura)
            {
                // The aura follows the caster it was spawned for and sits on the ground.
                VanishAura.GetComponent<EffectComponent>().parentToReferencedTransform = true;
                OnGround(VanishAura, 0f);
                VanishAura.AddComponent<VanishAuraFx>();
            }
            MeteorLand = Effect("EW_MeteorLand", 2.4f, true, "Play_item_proc_meteorAttackOnHighDamage_impact");
            MeteorBlast = Effect("EW_MeteorBlast", 3.6f, true, "Play_item_use_meteor_impact");

            BlinkDepart = Effect("EW_BlinkDepart", 1.8f, false, null);
            BlinkArrive = Effect("EW_BlinkArrive", 1.8f, false, null);
            // Loaded raw with no EffectComponent, VFXAttributes or registration. Each of these is
            // null if the bundle lacks the asset, and no warning is logged.
            BlinkStreak = bundle.LoadAsset<GameObject>("EW_BlinkStreak");
            MarkAura = bundle.LoadAsset<GameObject>("EW_MarkAura");
            WallMarker = bundle.LoadAsset<GameObject>("EW_IceWallMarker");
            WallBand = bundle.LoadAsset<GameObject>("EW_IceWallBand");
        }

        /// <summary>
        /// Gives a projectile its own ghost. A missing projectile or ghost leaves the original in place.
        /// </summary>
        internal static void SetGhost(GameObject projectile, GameObject ghost)
        {
            // A null projectile short-circuits to a null controller, so neither value needs
            // checking by the caller.
            ProjectileController controller = projectile ? projectile.GetComponent<ProjectileController>() : null;
            if (controller && ghost)
            {
                WeaveAssets.SetGhostPrefab(controller, ghost);
            }
        }

        /// <summary>
        /// Copies the whole resource into memory, since AssetBundle.LoadFromMemory takes a byte
        /// array. Both streams are disposed by the using blocks, even on an early return.
        /// </summary>
        private static byte[] ReadResource()
        {
            using (Stream stream = typeof(WeaveVfx).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// A projectile ghost from the bundle. Every named particle system is set to detach on destroy, so its
        /// trail fades out instead of cutting off.
        /// </summary>
        private static GameObject Ghost(string asset, params string[] trails)
        {
            // A missing asset logs a warning and returns null rather than throwing, so the other
            // visuals still load.
            GameObject prefab = bundle.LoadAsset<GameObject>(asset);
            if (!prefab)
            {
                WeavePlugin.Log.LogWarning("VFX bundle: missing " + asset);
                return null;
            }

            // The clone's name drops the "EW_" prefix for "ElementalWeave", so "EW_IcicleGhost"
            // becomes "ElementalWeaveIcicleGhost". The false argument keeps the clone from being
            // registered for networking.
            GameObject ghost = PrefabAPI.InstantiateClone(prefab, asset.Replace("EW_", "ElementalWeave"), false);
            ghost.AddComponent<ProjectileGhostController>();
            Attributes(ghost);

            // A trail name that is not a direct child, or has no ParticleSystem, is skipped
            // silently. Each trail that is found gets its own detach component on the ghost's
            // root.
            foreach (string trail in trails)
            {
                Transform t = ghost.transform.Find(trail);
                ParticleSystem ps = t ? t.GetComponent<ParticleSystem>() : null;
                if (ps)
                {
                    DetachParticleOnDestroyAndEndEmission detach = ghost.AddComponent<DetachParticleOnDestroyAndEndEmission>();
                    detach.particleSystem = ps;
                }
            }

            return ghost;
        }

        /// <summary>
        /// Keeps a visual on the ground, at the given floor offset.
        /// </summary>
        private static GameObject OnGround(GameObject visual, float floor)
        {
            // A null visual is returned as null, so OnGround can wrap the result of Ghost or
            // Effect directly.
            if (visual)
            {
                GroundHug hug = visual.AddComponent<GroundHug>();
                hug.floor = floor;
            }

            return visual;
        }

        /// <summary>
        /// Gives a ghost its outro, carry damping and upright setting.
        /// </summary>
        private static GameObject Animated(GameObject ghost, float outroDuration, float carryDamping, bool keepUpright)
        {
            // Like OnGround, this skips a null ghost and returns it unchanged.
            if (ghost)
            {
                GhostAnimator animator = ghost.AddComponent<GhostAnimator>();
                animator.outroDuration = outroDuration;
                animator.carryDamping = carryDamping;
                animator.keepUpright = keepUpright;
            }

            return ghost;
        }

        /// <summary>
        /// An instance effect from the bundle, registered as content. A positive lifetime destroys it on a timer.
        /// </summary>
        private static GameObject Effect(string asset, float lifetime, bool applyScale, string sound)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(asset);
            if (!prefab)
            {
                WeavePlugin.Log.LogWarning("VFX bundle: missing " + asset);
                return null;
            }

            GameObject fx = PrefabAPI.InstantiateClone(prefab, asset.Replace("EW_", "ElementalWeave"), false);
            // Both referenced-transform options start off here. VanishAura turns parenting back on
            // after Effect returns.
            EffectComponent component = fx.AddComponent<EffectComponent>();
            component.applyScale = applyScale;
            // A null sound becomes an empty string, so the component's sound name is never null.
            component.soundName = sound ?? "";
            component.positionAtReferencedTransform = false;
            component.parentToReferencedTransform = false;
            Attributes(fx);

            if (lifetime > 0f)
            {
                DestroyOnTimer timer = fx.AddComponent<DestroyOnTimer>();
                timer.duration = lifetime;
            }

            // Registering the clone as effect content lets the game's effect system spawn it.
            ContentAddition.AddEffect(fx);

            return fx;
        }

        /// <summary>
        /// Every ghost and effect gets Always priority, medium intensity and pooling turned off.
        /// </summary>
        private static void Attributes(GameObject go)
        {
            VFXAttributes attributes = go.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            attributes.vfxIntensity = VFXAttributes.VFXIntensity.Medium;
            attributes.DoNotPool = true;
        }
    }

    /// <summary>
    /// Rolls the meteor's rock about the horizontal axis normal to its travel, by the distance it actually moved.
    /// </summary>
    public class MeteorSpin : MonoBehaviour
    {
        /// <summary>
        /// The "Rock" child is the part that spins. Without it, LateUpdate does nothing.
        /// </summary>
        private Transform rock;
        private Vector3 last;
        /// <summary>
        /// The rolling radius, taken from the rock's world scale when enabled. It stays 1 if there
        /// is no rock.
        /// </summary>
        private float radius = 1f;

        private void Awake()
        {
            rock = transform.Find("Rock");
        }

        private void OnEnable()
        {
            // Resetting the last position here keeps the first frame after enabling from counting
            // distance from an earlier position.
            last = transform.position;
            if (rock)
            {
                // Each meteor starts in its own random attitude.
                rock.rotation = Random.rotation;
                // The clamp at 0.1 keeps the division in LateUpdate away from zero and from huge
                // spin rates.
                radius = Mathf.Max(0.1f, rock.lossyScale.x);
            }
        }

        private void LateUpdate()
        {
            if (!rock)
            {
                return;
            }

            Vector3 now = transform.position;
            Vector3 move = now - last;
            last = now;
            // Only horizontal motion counts, so falling or bouncing adds no roll.
            move.y = 0f;

            float travelled = move.magnitude;
            // No roll when standing still or after a jump no step could make.
            if (travelled < 0.00001f || travelled > 10f)
            {
                return;
            }

            // Crossing up with the travel direction gives the horizontal axis at right angles to
            // the motion. For example, moving along +z gives the +x axis, which rolls the rock
            // forward. The angle is arc length over radius: 0.5 m travelled with radius 1 is 0.5
            // rad, about 28.6°.
            Vector3 axis = Vector3.Cross(Vector3.up, move / travelled);
            rock.Rotate(axis, travelled / radius * Mathf.Rad2Deg, Space.World);
        }
    }

    /// <summary>
    /// Shows the mark's aura at the feet of a body while it carries the Mark buff, hidden while cloaked.
    /// </summary>
    public class MarkAuraDisplay : MonoBehaviour
    {
        /// <summary>
        /// The body this component sits on, fetched once in Awake. The aura's lifetime follows this
        /// component.
        /// </summary>
        private CharacterBody body;
        private GameObject instance;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            if (WeaveVfx.MarkAura && body)
            {
                // The aura is parented to the body and starts at its feet. GroundHug is added to
                // it, and nothing is spawned when the bundle lacks the prefab.
                instance = Instantiate(WeaveVfx.MarkAura, body.footPosition, Quaternion.identity, body.transform);
                instance.AddComponent<GroundHug>();
            }
        }

        private void LateUpdate()
        {
            // The component removes itself when the body is gone, the Mark buff is not defined, or
            // the body no longer has the buff. OnDestroy then removes the aura.
            if (!body || !WeaveBuffs.Mark || !body.HasBuff(WeaveBuffs.Mark))
            {
                Destroy(this);
                return;
            }

            if (instance)
            {
                instance.transform.position = body.footPosition;
                // Placed at the feet every frame and hidden while the body has a cloak buff,
                // without being destroyed.
                instance.SetActive(!body.hasCloakBuff);
            }
        }

        private void OnDestroy()
        {
            // Destroys the aura together with the component, so no copy stays on the body after
            // the buff ends.
            if (instance)
            {
                Destroy(instance);
            }
        }
    }
}
