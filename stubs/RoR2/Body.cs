// Stand-in for the game's characters: bodies with stats recalculated from level, items and buffs, health and
// death, teams, masters and inventories, motors that move under gravity against the world, models and
// hurtboxes, stuns and summons.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public enum HullClassification { Human, Golem, BeetleQueen }
    public enum BodyIndex { None = -1 }
    public enum DamageColorIndex { Default }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
    }

    public struct TeamMask
    {
        private int bits;
        public static TeamMask none => new TeamMask();
        public void AddTeam(TeamIndex team) { if (team >= 0) bits |= 1 << (int)team; }
        public bool HasTeam(TeamIndex team) => team >= 0 && (bits & (1 << (int)team)) != 0;
    }

    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance { get; private set; }
        private readonly Dictionary<TeamIndex, float> levels = new Dictionary<TeamIndex, float>();
        private void Awake() { instance = this; }
        public void SetTeamLevel(TeamIndex team, float level) { levels[team] = level; }
        public float GetTeamLevel(TeamIndex team) => levels.TryGetValue(team, out float l) ? l : 1f;
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public Sprite iconSprite;
    }

    public class ItemDef : ScriptableObject { }

    public class EquipmentDef : ScriptableObject
    {
        public Sprite pickupIconSprite;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Cloak = Make("bdCloak");
            public static readonly BuffDef CloakSpeed = Make("bdCloakSpeed");
            private static BuffDef Make(string name) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = name; return b; }
        }

        public static class Items
        {
            public static readonly ItemDef BoostHp = Make("BoostHp");
            public static readonly ItemDef BoostDamage = Make("BoostDamage");
            private static ItemDef Make(string name) { var i = ScriptableObject.CreateInstance<ItemDef>(); i.name = name; return i; }
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> counts = new Dictionary<ItemDef, int>();
        public event Action onInventoryChanged;

        public void GiveItemPermanent(ItemDef item, int count)
        {
            if (!item || count <= 0) return;
            counts[item] = GetItemCount(item) + count;
            onInventoryChanged?.Invoke();
        }

        public int GetItemCount(ItemDef item) => item && counts.TryGetValue(item, out int n) ? n : 0;
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseMoveSpeed = 7f;
        public float baseAcceleration = 80f;
        public float baseCrit = 1f;
        public float baseJumpPower = 15f;
        public int baseJumpCount = 1;
        public bool isChampion;
        public bool isBoss;
        public HullClassification hullClassification;
        public BodyIndex bodyIndex = BodyIndex.None;
        /// <summary>Stand-in: set when another machine owns this body.</summary>
        public bool ownedByOtherMachine;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float crit { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public bool isSprinting;

        public CharacterMaster master;
        public HurtBox mainHurtBox;
        public HealthComponent healthComponent { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public ModelLocator modelLocator { get; private set; }

        private readonly List<(BuffDef buff, float until)> timedBuffs = new List<(BuffDef, float)>();

        public static event Action<CharacterBody> onBodyAwakeGlobal;
        public event Action<CharacterBody> onRecalculateStats;

        public bool hasEffectiveAuthority => !ownedByOtherMachine;
        public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);

        private CapsuleCollider Capsule => GetComponent<CapsuleCollider>();
        public float radius => Capsule ? Capsule.radius : 0.5f;
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position + Vector3.down * (Capsule ? Capsule.height * 0.5f : 1f);

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            skillLocator = GetComponent<SkillLocator>();
            inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            teamComponent = GetComponent<TeamComponent>();
            modelLocator = GetComponent<ModelLocator>();
            onBodyAwakeGlobal?.Invoke(this);
        }

        private void Start()
        {
            if (master && master.inventory) master.inventory.onInventoryChanged += RecalculateStats;
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }

        private void OnDestroy()
        {
            if (master && master.inventory) master.inventory.onInventoryChanged -= RecalculateStats;
        }

        private int Items(ItemDef item) => master && master.inventory ? master.inventory.GetItemCount(item) : 0;

        /// <summary>Stats from base, level (the team's), items and buffs; then the stat hooks run.</summary>
        public void RecalculateStats()
        {
            level = TeamManager.instance && teamComponent ? TeamManager.instance.GetTeamLevel(teamComponent.teamIndex) : 1f;
            float levels = level - 1f;
            float oldMax = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * levels) * (1f + 0.1f * Items(RoR2Content.Items.BoostHp));
            damage = (baseDamage + levelDamage * levels) * (1f + 0.1f * Items(RoR2Content.Items.BoostDamage));
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            // Sprinting never changes move speed in this stub, unlike RoR2, where a sprinting
            // body's speed is multiplied by its sprint speed multiplier.
            moveSpeed = baseMoveSpeed * (HasBuff(RoR2Content.Buffs.CloakSpeed) ? 1.4f : 1f);
            acceleration = baseAcceleration;
            crit = baseCrit;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            if (healthComponent && oldMax > 0f && healthComponent.alive) healthComponent.health *= maxHealth / oldMax;
            onRecalculateStats?.Invoke(this);
        }

        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            float until = Time.fixedTime + duration;
            int i = timedBuffs.FindIndex(b => b.buff == buff);
            if (i >= 0 && !buff.canStack)
            {
                timedBuffs[i] = (buff, Mathf.Max(timedBuffs[i].until, until));
                return;
            }
            timedBuffs.Add((buff, until));
            World.Log("[Buff+] " + name + " " + buff.name + " " + duration.ToString("0.##") + "s");
            RecalculateStats();
        }

        public bool HasBuff(BuffDef buff) => buff && timedBuffs.Any(b => b.buff == buff);
        public IEnumerable<BuffDef> Buffs => timedBuffs.Select(b => b.buff);

        private void FixedUpdate()
        {
            var expired = timedBuffs.Where(b => b.until <= Time.fixedTime + 1e-4f).ToList();
            if (expired.Count == 0) return;
            timedBuffs.RemoveAll(b => b.until <= Time.fixedTime + 1e-4f);
            foreach (var b in expired) World.Log("[Buff-] " + name + " " + b.buff.name);
            RecalculateStats();
        }

        public bool RollCrit() => Util.CheckRoll(crit);
        /// <summary>
        /// An empty body in this stub; RoR2 sets the body's aim timer here.
        /// </summary>
        public void SetAimTimer(float duration) { }
        public void OnSkillActivated(GenericSkill skill) { isSprinting = false; }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public CharacterBody body { get; private set; }
        public bool alive => health > 0f;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        /// <summary>Lowers health by the damage (doubled on a crit); at zero the body dies.</summary>
        public void TakeDamage(DamageInfo info)
        {
            if (!alive || info == null) return;
            // Armor, shield and barrier play no part here, unlike RoR2, whose HealthComponent
            // lowers damage by the victim's armor and takes it from barrier and shield before
            // health.
            float amount = info.damage * (info.crit ? 2f : 1f);
            health = Mathf.Max(0f, health - amount);
            World.Log("[Damage] " + name + " " + amount.ToString("0.##") + " " + info.damageType + (info.crit ? " crit" : "")
                      + " (" + health.ToString("0.#") + " left)");
            if (!alive) Die();
        }

        private void Die()
        {
            World.Log("[Death] " + name);
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine) machine.SetState(new GenericDeath());
            Destroy(gameObject, 2f);
        }
    }

    public class GenericDeath : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        private int invisibility;
        internal readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();

        /// <summary>While above zero the model's renderers are hidden.</summary>
        public int invisibilityCount
        {
            get => invisibility;
            set
            {
                invisibility = value;
                foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = invisibility <= 0;
            }
        }

        public IEnumerable<TemporaryOverlayInstance> activeOverlays => overlays;

        private void Update()
        {
            foreach (var o in overlays.ToArray())
            {
                o.stopwatch += Time.deltaTime;
                if (o.stopwatch >= o.duration) overlays.Remove(o);
            }
        }
    }

    public class TemporaryOverlayInstance
    {
        public float duration = 1f;
        public bool animateShaderAlpha;
        public AnimationCurve alphaCurve;
        public bool destroyComponentOnEnd;
        public Material originalMaterial;
        internal float stopwatch;
        public void AddToCharacterModel(CharacterModel model) { if (model) model.overlays.Add(this); }
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject target) => new TemporaryOverlayInstance();
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        private int deactivators;

        /// <summary>While above zero every hurtbox is switched off.</summary>
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivators;
            set
            {
                deactivators = value;
                foreach (var h in hurtBoxes) if (h) h.gameObject.SetActive(deactivators <= 0);
            }
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.GetComponent<TeamComponent>() ? healthComponent.GetComponent<TeamComponent>().teamIndex : TeamIndex.None;
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 aimOrigin;
        public Vector3 aimDirection = Vector3.forward;

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public interface IPhysMotor
    {
        void ApplyForceImpulse(ref PhysForceInfo forceInfo);
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool massIsOne;
        public bool resetVelocity;
        public bool ignoreGroundStick;
        public bool disableAirControlUntilCollision;
        public static PhysForceInfo Create() => new PhysForceInfo();
    }

    /// <summary>Moves the body by its velocity and root motion under gravity; stops on the ground and at walls.</summary>
    public class CharacterMotor : MonoBehaviour, IPhysMotor
    {
        public const float Gravity = 30f;
        public float mass = 100f;
        public Vector3 velocity;
        public Vector3 rootMotion;
        public bool isGrounded { get; private set; }
        public int jumpCount;
        public bool disableAirControlUntilCollision;
        private CharacterBody body;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        public void ApplyForceImpulse(ref PhysForceInfo info)
        {
            Vector3 dv = info.massIsOne ? info.force : info.force / mass;
            velocity = info.resetVelocity ? dv : velocity + dv;
            if (info.disableAirControlUntilCollision) disableAirControlUntilCollision = true;
            if (dv.y > 0f) isGrounded = false;
        }

        public void Jump(float speed)
        {
            World.Log("[Jump] " + name + (isGrounded ? "" : " (air jump)"));
            jumpCount++;
            velocity = new Vector3(velocity.x, speed, velocity.z);
            isGrounded = false;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (!isGrounded) velocity += Vector3.down * Gravity * dt;
            else if (velocity.y < 0f) velocity = new Vector3(velocity.x, 0f, velocity.z);
            // Horizontal drift fades on the ground only.
            if (isGrounded && velocity.y <= 0f) velocity = new Vector3(velocity.x * 0.8f, velocity.y, velocity.z * 0.8f);
            Move(velocity * dt + rootMotion);
            rootMotion = Vector3.zero;
        }

        private void Move(Vector3 delta)
        {
            float radius = body ? body.radius : 0.5f;
            float half = body ? (body.corePosition - body.footPosition).magnitude : 1f;
            int world = LayerIndex.world.mask;
            Vector3 pos = transform.position;
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            if (flat.sqrMagnitude > 1e-8f)
            {
                float d = flat.magnitude;
                if (Physics.Raycast(pos, flat / d, out RaycastHit wall, d + radius, world, QueryTriggerInteraction.Ignore))
                {
                    flat = flat / d * Mathf.Max(0f, wall.distance - radius);
                    velocity = new Vector3(0f, velocity.y, 0f);
                    disableAirControlUntilCollision = false;
                }
                pos += flat;
            }
            float dy = delta.y;
            bool grounded = false;
            if (Physics.Raycast(pos + Vector3.up * 0.1f, Vector3.down, out RaycastHit ground, half + 0.1f + Mathf.Max(0f, -dy) + 0.05f, world, QueryTriggerInteraction.Ignore)
                && dy <= 0f)
            {
                pos.y = ground.point.y + half;
                grounded = true;
                disableAirControlUntilCollision = false;
            }
            else pos.y += dy;
            if (grounded && !isGrounded) jumpCount = 0;
            isGrounded = grounded;
            transform.position = pos;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward = Vector3.forward;
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;

        public void SetStun(float duration)
        {
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!machine) return;
            World.Log("[Stun] " + name + " " + duration.ToString("0.##") + "s");
            machine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        }
    }

    public class StunState : BaseState
    {
        public float stunDuration;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody body { get; private set; }
        public GameObject summonerBodyObject;

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            go.name = bodyPrefab.name;
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            body.RecalculateStats();
            World.Log("[Spawn] " + go.name + " for " + name + " on " + teamIndex);
            return body;
        }

        /// <summary>Kills the body at once and removes master and body.</summary>
        public void TrueKill()
        {
            World.Log("[Death] " + name + (body ? " (" + body.name + ")" : ""));
            if (body)
            {
                body.healthComponent.health = 0f;
                Destroy(body.gameObject);
            }
            Destroy(gameObject);
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<CharacterMaster> preSpawnSetupCallback;

        /// <summary>
        /// ignoreTeamMemberLimit is never read in this stub, so no summon is refused for team size,
        /// unlike RoR2, which refuses one when the team is at its member limit unless that flag is
        /// set.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return null;
            var go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            master.summonerBodyObject = summonerBodyObject;
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }
}
