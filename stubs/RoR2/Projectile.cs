// Stand-in for RoR2.Projectile: projectiles that are fired, fly, meet hurtboxes and the world, explode and
// carry ghosts that follow them.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public class LoopSoundDef : ScriptableObject
    {
        public string startSoundName;
        public string stopSoundName;
    }
}

namespace RoR2.Projectile
{
    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress = new AssetReferenceT<GameObject>("");
        public float procCoefficient = 1f;
        public bool allowPrediction = true;
        public bool canImpactOnTrigger;
        public bool cannotBeDeleted;
        public string startSound = "";
        [SerializeField] private LoopSoundDef flightSoundLoop;
        public GameObject owner { get; private set; }
        public GameObject Networkowner { get => owner; set => owner = value; }
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        public ProjectileGhostController ghost { get; private set; }
        public event Action<ProjectileController> onInitialized;
        private bool impacted;

        private void OnEnable() { InstanceTracker.Add(this); }
        private void OnDisable() { InstanceTracker.Remove(this); }

        private void Start()
        {
            World.Log("[Projectile+] " + name + (owner ? " from " + owner.name : ""));
            Util.PlaySound(startSound, gameObject);
            if (flightSoundLoop) Util.PlaySound(flightSoundLoop.startSoundName, gameObject);
            GameObject ghostAsset = ghostPrefab ? ghostPrefab
                : ghostPrefabAddress != null && ghostPrefabAddress.RuntimeKeyIsValid()
                    ? Addressables.LoadAssetAsync<GameObject>(ghostPrefabAddress.RuntimeKey).WaitForCompletion() : null;
            if (!ghostAsset) return;
            var go = Instantiate(ghostAsset, transform.position, transform.rotation);
            ghost = go.GetComponent<ProjectileGhostController>() ?? go.AddComponent<ProjectileGhostController>();
            ghost.authorityTransform = transform;
        }

        private void OnDestroy()
        {
            World.Log("[Projectile-] " + name);
            if (flightSoundLoop) Util.PlaySound(flightSoundLoop.stopSoundName, gameObject);
        }

        public void DispatchOnInitialized() => onInitialized?.Invoke(this);

        /// <summary>Hands an impact to the projectile's impact behaviours, once.</summary>
        internal void Impact(RaycastHit hit)
        {
            if (impacted) return;
            impacted = true;
            var info = new ProjectileImpactInfo { collider = hit.collider, estimatedPointOfImpact = hit.point, estimatedImpactNormal = hit.normal };
            foreach (var behaviour in GetComponents<IProjectileImpactBehavior>()) behaviour.OnProjectileImpact(info);
        }

        /// <summary>Whether this projectile would meet the collider: not its owner, not its own team, triggers only if allowed.</summary>
        internal bool CanHit(Collider c)
        {
            var box = c.GetComponent<HurtBox>();
            var hc = box ? box.healthComponent : null;
            if (hc && owner && hc.gameObject == owner) return false;
            if (hc && teamFilter && box.teamIndex == teamFilter.teamIndex) return false;
            return !c.isTrigger || box;
        }
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 40f;
        public float lifetime = 5f;
        private float age;

        /// <summary>Flies forward at the desired speed; stops at what it meets, ends after its lifetime.</summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            age += dt;
            if (age >= lifetime) { Destroy(gameObject); return; }
            var controller = GetComponent<ProjectileController>();
            // The game's ProjectileSimple drives the projectile's Rigidbody velocity, and impacts
            // reach ProjectileController through physics collision callbacks. This stub instead
            // moves the transform by hand and raycasts each step ahead.
            Vector3 step = transform.forward * desiredForwardSpeed * dt;
            var own = GetComponent<Collider>();
            bool impacts = controller && (!own || !own.isTrigger || controller.canImpactOnTrigger);
            if (impacts)
            {
                var hits = Physics.RaycastAll(new Ray(transform.position, step), step.magnitude,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                foreach (var hit in hits.OrderBy(h => h.distance))
                {
                    if (!controller.CanHit(hit.collider)) continue;
                    transform.position = hit.point;
                    controller.Impact(hit);
                    return;
                }
            }
            transform.position += step;
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        public float lifetime;
        public float blastRadius = 1f;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        private float age;
        private bool detonated;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (lifetime > 0f && age >= lifetime) Detonate();
        }

        /// <summary>
        /// Every impact detonates at once here. The game's impact explosion also weighs settings
        /// such as destroyOnEnemy, destroyOnWorld and lifetimeAfterImpact, which this stub lacks.
        /// </summary>
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            transform.position = impactInfo.estimatedPointOfImpact;
            Detonate();
        }

        /// <summary>A blast of blastRadius for blastDamageCoefficient times the projectile's damage, its effect, and the end.</summary>
        private void Detonate()
        {
            if (detonated || !NetworkServer.active) return;
            detonated = true;
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            var team = GetComponent<TeamFilter>();
            new BlastAttack
            {
                attacker = controller ? controller.owner : null,
                inflictor = gameObject,
                teamIndex = team ? team.teamIndex : TeamIndex.None,
                position = transform.position,
                radius = blastRadius,
                baseDamage = (damage ? damage.damage : 0f) * blastDamageCoefficient,
                crit = damage && damage.crit,
                procCoefficient = blastProcCoefficient * (controller ? controller.procCoefficient : 1f),
                damageType = damage ? damage.damageType : default(DamageTypeCombo),
                falloffModel = falloffModel,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            Destroy(gameObject);
        }
    }

    public class ProjectileNetworkTransform : MonoBehaviour
    {
        public Vector3 serverPosition;
        public Quaternion serverRotation;
        public void SetValuesFromTransform()
        {
            serverPosition = transform.position;
            serverRotation = transform.rotation;
        }
    }

    /// <summary>The visual that follows a projectile; when the projectile is gone it raises its event and goes too.</summary>
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        public UnityEvent ParentProjectileDestroyedEvent;
        private bool following;

        private void LateUpdate()
        {
            if (authorityTransform)
            {
                following = true;
                transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
                return;
            }
            if (!following) return;
            following = false;
            ParentProjectileDestroyedEvent?.Invoke();
            Destroy(gameObject);
        }
    }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
        public bool crit;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager current;

        public static ProjectileManager instance
        {
            get
            {
                if (!current) current = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                return current;
            }
        }

        /// <summary>Spawns the projectile with its owner, team, damage and damage type.</summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            // The game's ProjectileManager sends a request to the server when it is called on a
            // client. This stub always instantiates and spawns directly, whether or not a server
            // is active.
            if (!info.projectilePrefab) return;
            var go = Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller) controller.Networkowner = info.owner;
            var team = go.GetComponent<TeamFilter>();
            var ownerTeam = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
            if (team && ownerTeam) team.teamIndex = ownerTeam.teamIndex;
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.crit = info.crit;
                damage.force = info.force;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            if (controller) controller.DispatchOnInitialized();
            NetworkServer.Spawn(go);
        }
    }
}
