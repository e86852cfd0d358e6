// Stand-in for the game's combat and effect services: damage info and types, blast attacks over hurtboxes,
// hit events, friendly-fire rules, target search, layers, sounds and effects (logged by name), and the
// serialized entity state configurations the mod reads.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's combat pieces with simple in-process logic. BlastAttack and
    /// BullseyeSearch walk every HurtBox the World tracks rather than querying physics for
    /// overlaps. Blast hits go through HealthComponent.TakeDamage and then the global event
    /// manager. Sounds, effects and procs are written to the World log instead of being played, and
    /// nothing is networked.
    /// </summary>
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        SlowOnHit = 1 << 3,
        IgniteOnHit = 1 << 7,
        Freeze2s = 1 << 8,
        Shock5s = 1 << 24,
    }

    public enum DamageTypeExtended : ulong { Generic = 0 }
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageTypeCombo type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type.damageType;
            damageTypeExtended = extended;
            damageSource = source;
        }

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
        public override string ToString() => damageType + "/" + damageSource;
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public Vector3 position;
        public Vector3 force;
        public HurtBox inflictedHurtbox;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager current;

        public static GlobalEventManager instance
        {
            get
            {
                if (!current) current = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
                return current;
            }
        }

        /// <summary>
        /// Only logs hits that carry a proc coefficient; the game's handler also rolls on-hit item
        /// effects, which never happen in this stub.
        /// </summary>
        public void OnHitEnemy(DamageInfo info, GameObject victim)
        {
            if (info.procCoefficient > 0f) World.Log("[OnHitEnemy] " + (victim ? victim.name : "?") + " proc " + info.procCoefficient.ToString("0.##"));
        }

        /// <summary>
        /// Empty in this stub, whereas the game's version runs the effects that apply to every hit.
        /// </summary>
        public void OnHitAll(DamageInfo info, GameObject hitObject) { }
    }

    public static class FriendlyFireManager
    {
        /// <summary>No friendly fire: a splash hit proceeds only against another team.</summary>
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeam)
        {
            // Ignores the game's friendly-fire mode, so a splash hit on the attacker's own team
            // never proceeds here, and an attacker on TeamIndex.None hits everyone.
            var team = victim ? victim.GetComponent<TeamComponent>() : null;
            return attackerTeam == TeamIndex.None || !team || team.teamIndex != attackerTeam;
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public struct Result { }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public bool crit;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseForce;
        public AttackerFiltering attackerFiltering;
        public DamageColorIndex damageColorIndex;

        /// <summary>Hits every live health component with a hurtbox within the radius, once each.</summary>
        public Result Fire()
        {
            // Scans the tracked hurtboxes instead of doing a physics overlap as the game does.
            // Each health component keeps only its nearest box, so a target with several boxes is
            // hit once.
            var hit = new Dictionary<HealthComponent, float>();
            foreach (var box in World.All<HurtBox>())
            {
                var col = box.collider;
                var hc = box.healthComponent;
                if (!col || !col.enabled || !box.gameObject.activeInHierarchy || !hc || !hc.alive) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && hc.gameObject == attacker) continue;
                if (!FriendlyFireManager.ShouldSplashHitProceed(hc, teamIndex)) continue;
                float d = (col.Closest(position) - position).magnitude;
                if (d > radius) continue;
                if (!hit.TryGetValue(hc, out float best) || d < best) hit[hc] = d;
            }
            foreach (var pair in hit)
            {
                float falloff = falloffModel == FalloffModel.None ? 1f
                    : falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(pair.Value / radius) * 0.75f
                    : (pair.Value / radius < 0.25f ? 1f : 0.5f);
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit,
                    procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex,
                    position = position, force = (pair.Key.transform.position - position).normalized * baseForce,
                };
                pair.Key.TakeDamage(info);
                if (attacker) GlobalEventManager.instance.OnHitEnemy(info, pair.Key.gameObject);
                GlobalEventManager.instance.OnHitAll(info, pair.Key.gameObject);
            }
            // Always returns an empty result, while the game's result reports the hits it made.
            return new Result();
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public TeamMask teamMaskFilter;
        private List<(HurtBox box, float distance, float angle)> candidates = new List<(HurtBox, float, float)>();

        /// <summary>Hurtboxes of the wanted teams within distance and angle, in sight of the origin.</summary>
        public void RefreshCandidates()
        {
            candidates = new List<(HurtBox, float, float)>();
            foreach (var box in World.All<HurtBox>())
            {
                if (!box.gameObject.activeInHierarchy || !box.healthComponent) continue;
                if (!teamMaskFilter.HasTeam(box.teamIndex)) continue;
                Vector3 to = box.transform.position - searchOrigin;
                float distance = to.magnitude;
                float angle = Vector3.Angle(searchDirection, to);
                if (distance > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && distance > 0.01f
                    && Physics.Raycast(searchOrigin, to, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add((box, distance, angle));
            }
            if (sortMode == SortMode.Angle) candidates = candidates.OrderBy(c => c.angle).ToList();
            else if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(c => c.distance).ToList();
            else if (sortMode == SortMode.DistanceAndAngle) candidates = candidates.OrderBy(c => c.angle * c.distance).ToList();
            if (filterByDistinctEntity)
                candidates = candidates.GroupBy(c => c.box.healthComponent).Select(g => g.First()).ToList();
        }

        public void FilterOutGameObject(GameObject go)
            => candidates.RemoveAll(c => c.box.healthComponent && c.box.healthComponent.gameObject == go);

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.box);
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
    }

    public static class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            // Logs the event name and returns 1 instead of posting the sound to Wwise; an empty
            // name returns 0 and logs nothing.
            if (string.IsNullOrEmpty(soundString)) return 0;
            World.Log("[Sound] " + soundString + (gameObject ? " @" + gameObject.name : ""));
            return 1;
        }

        public static uint PlaySound(string soundString, GameObject gameObject, float pitch)
            => PlaySound(soundString + (pitch != 1f ? " pitch " + pitch.ToString("0.##") : ""), gameObject);

        public static bool CheckRoll(float percentChance) => percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
    }

    public static class InstanceTracker
    {
        private static readonly Dictionary<Type, object> lists = new Dictionary<Type, object>();

        public static List<T> GetInstancesList<T>()
        {
            if (!lists.TryGetValue(typeof(T), out var list)) lists[typeof(T)] = list = new List<T>();
            return (List<T>)list;
        }

        public static void Add<T>(T instance) => GetInstancesList<T>().Add(instance);
        public static void Remove<T>(T instance) => GetInstancesList<T>().Remove(instance);
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public float genericFloat;
        private uint referenceId;

        public void SetNetworkedObjectReference(GameObject go) { referenceId = NetworkServer.IdOf(go); }
        public GameObject ResolveNetworkedObjectReference() => NetworkServer.FindLocalObject(referenceId);
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
        public string soundName = "";
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;

        private void Start()
        {
            if (effectData == null) return;
            var reference = effectData.ResolveNetworkedObjectReference();
            if (reference && (positionAtReferencedTransform || parentToReferencedTransform)) transform.position = reference.transform.position;
            if (reference && parentToReferencedTransform) transform.SetParent(reference.transform, true);
            if (applyScale) transform.localScale = new Vector3(effectData.scale, effectData.scale, effectData.scale);
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }
    }

    public static class EffectManager
    {
        /// <summary>Instantiates the effect at the data's origin and hands it the data.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // The transmit flag is ignored, so the effect is only spawned locally, whereas the
            // game also sends it to clients when asked to transmit.
            if (!effectPrefab || effectData == null) return;
            World.Log("[Effect] " + effectPrefab.name + " at " + effectData.origin + " scale " + effectData.scale.ToString("0.##"));
            var go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = go.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!effectPrefab || !obj) return;
            var body = obj.GetComponent<CharacterBody>();
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            var locator = model ? model.GetComponent<ChildLocator>() : null;
            var muzzle = locator ? locator.FindChild(muzzleName) : null;
            SpawnEffect(effectPrefab, new EffectData { origin = muzzle ? muzzle.position : obj.transform.position }, transmit);
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    /// <summary>When its object is destroyed, the particle system is moved out and stops emitting.</summary>
    public class DetachParticleOnDestroyAndEndEmission : MonoBehaviour
    {
        public ParticleSystem particleSystem;

        private void OnDisable()
        {
            if (!particleSystem) return;
            particleSystem.transform.SetParent(null, true);
            var emission = particleSystem.emission;
            emission.enabled = false;
            Destroy(particleSystem.gameObject, particleSystem.main.startLifetime.constantMax);
        }
    }

    public class EntityStateConfiguration : ScriptableObject
    {
        public HG.GeneralSerializer.SerializedFieldCollection serializedFieldsCollection = new HG.GeneralSerializer.SerializedFieldCollection();
    }

    public static class CrosshairUtils
    {
        public enum OverridePriority { Sprint, Skill }

        public sealed class OverrideRequest : IDisposable
        {
            internal readonly CharacterBody body;
            internal readonly GameObject prefab;
            internal OverrideRequest(CharacterBody body, GameObject prefab) { this.body = body; this.prefab = prefab; }
            public void Dispose() { Active.Remove(this); }
        }

        /// <summary>Stand-in: the requests in force, newest last.</summary>
        public static readonly List<OverrideRequest> Active = new List<OverrideRequest>();

        public static OverrideRequest RequestOverrideForBody(CharacterBody body, GameObject prefab, OverridePriority priority)
        {
            // The priority argument is ignored; requests are kept in Active in the order they were
            // made, and disposing one removes it.
            var request = new OverrideRequest(body, prefab);
            Active.Add(request);
            return request;
        }
    }
}

namespace HG
{
    public static class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, ref T value)
        {
            Array.Resize(ref array, (array?.Length ?? 0) + 1);
            array[array.Length - 1] = value;
        }
    }
}

namespace HG.GeneralSerializer
{
    [Serializable]
    public struct SerializedValue
    {
        public string stringValue;
        public UnityEngine.Object objectValue;
    }

    [Serializable]
    public struct SerializedField
    {
        public string fieldName;
        public SerializedValue fieldValue;
    }

    [Serializable]
    public class SerializedFieldCollection
    {
        public SerializedField[] serializedFields = new SerializedField[0];
    }
}
