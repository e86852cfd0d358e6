/*
 * Drives the shader inputs _Age and _Outro on every child mesh through one shared
 * MaterialPropertyBlock. While the projectile is alive it estimates the ghost's velocity from its
 * movement and can keep it level. When the ghost controller reports that its projectile is gone,
 * every child moves onto a new Remains object with its own GhostAnimator. That animator carries
 * the estimated velocity, ramps _Outro from 0 to 1 and fades long-lived particles. It is then
 * destroyed once its outro and its remaining particles have run out. The outro field tells the two
 * modes apart: -1 while live, 0 to 1 in the remains.
 */
using System.Collections.Generic;
using RoR2.Projectile;
using UnityEngine;

namespace ElementalWeave.Content
{
    /// <summary>Feeds _Age and _Outro to the ghost's meshes. carryDamping sets how fast the drift after the projectile's end slows down.</summary>
    public class GhostAnimator : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once, so Apply does no string lookup for each mesh on each
        /// frame.
        /// </summary>
        private static readonly int AgeId = Shader.PropertyToID("_Age");
        private static readonly int OutroId = Shader.PropertyToID("_Outro");

        /// <summary>
        /// Seconds for _Outro to go from 0 to 1. LateUpdate clamps it to at least 0.01, so a value
        /// of zero cannot divide by zero.
        /// </summary>
        public float outroDuration = 0.6f;
        public bool keepUpright;
        /// <summary>
        /// Exponential decay rate per second. At 3, one second of carry scales the velocity by
        /// e^-3, about 0.05.
        /// </summary>
        public float carryDamping = 3f;

        /// <summary>
        /// Non-outro particle systems whose longest start lifetime reaches this are faded out
        /// instead of counted toward the despawn delay.
        /// </summary>
        private const float PersistentLifetime = 5f;

        private MeshRenderer[] meshes;
        private MaterialPropertyBlock block;
        private float age;
        /// <summary>
        /// -1 while live. In remains it holds outro progress from 0 to 1.
        /// </summary>
        private float outro = -1f;
        /// <summary>
        /// World units per second. TrackVelocity sets it while live, and the remains inherit it for
        /// Carry.
        /// </summary>
        private Vector3 velocity;
        private Vector3 lastPosition;
        private float lastMoveTime;
        private readonly List<ParticleSystem> fading = new List<ParticleSystem>();
        /// <summary>
        /// Parallel to fading. Each entry is -1 until the first particle is read, then holds that
        /// system's starting alpha as a 0 to 255 byte value.
        /// </summary>
        private readonly List<float> fadingAlpha = new List<float>();
        /// <summary>
        /// Shared by all fading systems and only regrown when a larger maxParticles turns up.
        /// </summary>
        private ParticleSystem.Particle[] buffer;
        /// <summary>
        /// OnEnable can run more than once, so the listener is attached a single time.
        /// </summary>
        private bool hooked;

        private void Awake()
        {
            // Passing true includes inactive children, so meshes enabled later still get the
            // properties.
            meshes = GetComponentsInChildren<MeshRenderer>(true);
            block = new MaterialPropertyBlock();
        }

        private void OnEnable()
        {
            // An animator already in its outro keeps its state if re-enabled. AddComponent runs
            // OnEnable before OnProjectileDestroyed sets outro, so new remains pass through this
            // reset once and then get the copied fields.
            if (outro >= 0f)
            {
                return;
            }
            age = 0f;
            velocity = Vector3.zero;
            lastPosition = transform.position;
            lastMoveTime = Time.time;
            var projectile = GetComponent<ProjectileGhostController>();
            // Without a ghost controller nothing triggers the outro, and the ghost stays in live
            // mode.
            if (projectile && !hooked)
            {
                // The event is created when missing so the listener has something to attach to.
                if (projectile.ParentProjectileDestroyedEvent == null)
                {
                    projectile.ParentProjectileDestroyedEvent = new UnityEngine.Events.UnityEvent();
                }
                projectile.ParentProjectileDestroyedEvent.AddListener(OnProjectileDestroyed);
                hooked = true;
            }
            Apply();
        }

        private void LateUpdate()
        {
            var dt = Time.deltaTime;
            age += dt;
            if (outro < 0f)
            {
                TrackVelocity();
                if (keepUpright)
                {
                    // Forward is projected onto the horizontal plane. A nearly vertical forward
                    // leaves too small a vector for LookRotation, so the rotation is left alone.
                    var flat = transform.forward;
                    flat.y = 0f;
                    if (flat.sqrMagnitude > 0.0001f)
                    {
                        transform.rotation = Quaternion.LookRotation(flat);
                    }
                }
            }
            else
            {
                // Example: outroDuration 0.6 and dt 0.016 add about 0.027 per frame, reaching the
                // clamp of 1 after roughly 37 frames.
                outro = Mathf.Min(outro + dt / Mathf.Max(outroDuration, 0.01f), 1f);
                Carry(dt);
                FadePersistent();
            }
            Apply();
        }

        /// <summary>What the ghost had at launch, decaying. Stops at walls rather than running through them.</summary>
        private void Carry(float dt)
        {
            var step = velocity * dt;
            var distance = step.magnitude;
            // This skips negligible steps and guards the division on the next lines. After a wall
            // hit zeroes the velocity, every later frame returns here.
            if (distance < 0.00001f)
            {
                return;
            }
            var origin = transform.position;
            var direction = step / distance;
            // The probe reaches half a unit past the step, so drift stops short of the surface
            // instead of touching it.
            const float ProbeSlack = 0.5f;
            if (Physics.Raycast(origin, direction, distance + ProbeSlack, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                velocity = Vector3.zero;
                return;
            }
            transform.position += step;
            // Scaling by exp(-rate·dt) keeps the decay independent of frame rate. At rate 3 and dt
            // 0.016 the factor is about 0.953.
            velocity *= Mathf.Exp(-carryDamping * dt);
        }

        /// <summary>Mean of the last move rather than the last frame.</summary>
        private void TrackVelocity()
        {
            var position = transform.position;
            // Frames without movement are skipped, so the estimate spans the time since the last
            // real move instead of dropping to zero.
            if (position == lastPosition)
            {
                return;
            }
            var elapsed = Time.time - lastMoveTime;
            if (elapsed > 0.0001f)
            {
                // Blends half old and half new. Example: old speed 10 and a 1-unit move over 0.05
                // s (20 units/s) give 15.
                velocity = Vector3.Lerp(velocity, (position - lastPosition) / elapsed, 0.5f);
            }
            lastPosition = position;
            lastMoveTime = Time.time;
        }

        private void Apply()
        {
            foreach (var mesh in meshes)
            {
                if (!mesh)
                {
                    continue;
                }
                // The renderer's existing block is read first so other properties set on it are
                // kept.
                mesh.GetPropertyBlock(block);
                block.SetFloat(AgeId, age);
                // The live value -1 reaches the shader as 0.
                block.SetFloat(OutroId, Mathf.Max(outro, 0f));
                mesh.SetPropertyBlock(block);
            }
        }

        /// <summary>Moves the ghost's children onto their own object and lets that one carry the outro.</summary>
        private void OnProjectileDestroyed()
        {
            // Remains are not built twice, or while the scene is unloading.
            if (outro >= 0f || !gameObject.scene.isLoaded)
            {
                return;
            }
            var remains = new GameObject(name + "Remains");
            remains.transform.SetPositionAndRotation(transform.position, transform.rotation);
            // World position, rotation and lossyScale are copied, and SetParent keeps world
            // transforms, so the children look unchanged after the move.
            remains.transform.localScale = transform.lossyScale;
            // The loop walks backward because each reparent removes a child and shifts the indices
            // of those after it.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                transform.GetChild(i).SetParent(remains.transform, true);
            }
            // Added only after the children have moved, so its Awake finds their meshes.
            var animator = remains.AddComponent<GhostAnimator>();
            animator.outroDuration = outroDuration;
            animator.carryDamping = carryDamping;
            // Copying age keeps shader time continuous across the handover.
            animator.age = age;
            animator.outro = 0f;
            animator.velocity = velocity;

            // Longest lifetime among systems left to finish by themselves: Outro-named ones and
            // short-lived ones with emission turned off.
            var despawn = 0f;
            foreach (var system in remains.GetComponentsInChildren<ParticleSystem>(true))
            {
                var lifetime = system.main.startLifetime.constantMax;
                if (system.gameObject.name.StartsWith("Outro"))
                {
                    // Passing false plays only this system, not its children.
                    system.Play(false);
                }
                else
                {
                    var emission = system.emission;
                    emission.enabled = false;
                    if (lifetime >= PersistentLifetime)
                    {
                        // Long-lived systems are faded over the outro and do not lengthen the
                        // despawn delay.
                        animator.fading.Add(system);
                        animator.fadingAlpha.Add(-1f);
                        continue;
                    }
                }
                despawn = Mathf.Max(despawn, lifetime);
            }
            // Example: outroDuration 0.6 and a longest counted lifetime of 1.5 destroy the remains
            // after 1.7 s.
            Object.Destroy(remains, Mathf.Max(outroDuration, despawn) + 0.2f);
        }

        /// <summary>Fades the emitter's particles themselves.</summary>
        private void FadePersistent()
        {
            for (var s = 0; s < fading.Count; s++)
            {
                var system = fading[s];
                if (!system)
                {
                    continue;
                }
                var capacity = system.main.maxParticles;
                if (buffer == null || buffer.Length < capacity)
                {
                    buffer = new ParticleSystem.Particle[capacity];
                }
                var count = system.GetParticles(buffer);
                for (var i = 0; i < count; i++)
                {
                    var colour = buffer[i].startColor;
                    // The alpha is captured from the first particle read and then applied to all
                    // of that system's particles.
                    if (fadingAlpha[s] < 0f)
                    {
                        fadingAlpha[s] = colour.a;
                    }
                    // Computed from the stored alpha, not the current one, so the fade is linear
                    // in outro. Example: alpha 200 at outro 0.25 gives 150.
                    colour.a = (byte)Mathf.RoundToInt(fadingAlpha[s] * (1f - outro));
                    buffer[i].startColor = colour;
                }
                system.SetParticles(buffer, count);
            }
        }
    }
}
