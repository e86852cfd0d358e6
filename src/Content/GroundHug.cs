using System.Collections.Generic;
using UnityEngine;

namespace ElementalWeave.Content
{
    // Emits ring-shaped ground particles by hand. Each particle is dropped onto the
    // world surface below its spawn point instead of the flat emitter plane.
    public class GroundHug : MonoBehaviour
    {
        /// <summary>
        /// Local height of the ground under this object; each emitter's lift is measured from it.
        /// </summary>
        public float floor;

        /// <summary>
        /// Each probe ray starts CastUp above the ring point and reaches CastDown below it, 16
        /// units in all, so slopes and steps within that span still catch the surface.
        /// </summary>
        const float CastUp = 4f;
        const float CastDown = 12f;
        float armPhase;

        // Circle emitters named "Ground*". Their own emission is switched off and
        // driven from Update at the rate each one was authored with.
        readonly List<Emitter> emitters = new List<Emitter>();

        void Awake()
        {
            // A random phase turns the arms of arc-spread emitters.
            armPhase = Random.value;
            // Includes inactive children, so emitters under disabled objects are also taken over.
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                var shape = ps.shape;
                // Only circle-shaped emitters named "Ground*" are driven here; every other system
                // keeps its own emission.
                if (!ps.name.StartsWith("Ground") || !shape.enabled || shape.shapeType != ParticleSystemShapeType.Circle) continue;
                var emission = ps.emission;
                // An arc spread of 0.25 gives 4 arms and 0.1 gives 10. Any spread at or above 1
                // still gives one arm.
                bool swarm = shape.arcMode == ParticleSystemShapeMultiModeValue.Random && shape.arcSpread > 0f;
                emitters.Add(new Emitter
                {
                    ps = ps,
                    rate = emission.rateOverTime.constant,
                    radius = shape.radius,
                    band = shape.radiusThickness,
                    arms = swarm ? Mathf.Max(1, Mathf.RoundToInt(1f / shape.arcSpread)) : 0,
                    lift = transform.InverseTransformPoint(ps.transform.position).y - floor,
                    world = ps.main.simulationSpace == ParticleSystemSimulationSpace.World
                });
                // The rate is read before emission is turned off. From here on Update is the only
                // source of particles.
                emission.enabled = false;
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (Emitter e in emitters)
            {
                // Skips systems that have been destroyed since Awake.
                if (!e.ps) continue;
                // Fractions carry over between frames. At rate 25 and dt 0.016, pending grows by
                // 0.4 a frame, so one particle comes about every 2.5 frames.
                e.pending += e.rate * dt;
                // At most 40 a frame after a long hitch. The surplus is dropped, because only the
                // fraction is kept.
                int count = Mathf.Min((int)e.pending, 40);
                e.pending -= (int)e.pending;
                for (int i = 0; i < count; i++) Emit(e);
            }
        }

        void Emit(Emitter e)
        {
            // On arc-spread emitters the particles gather on evenly spaced arms.
            float angle = e.arms > 0
                ? ((float)Random.Range(0, e.arms) / e.arms + armPhase + Random.Range(-0.006f, 0.006f)) * Mathf.PI * 2f
                : Random.value * Mathf.PI * 2f;
            // The band runs from radius*(1-thickness) out to the radius and is
            // sampled uniformly by area.
            float inner = 1f - e.band;
            // Taking the square root of a lerp between squared radii samples uniformly by area.
            // With band 0.25, inner is 0.75 and the ring spans 0.75R to R.
            float ring = e.radius * radiusScale * Mathf.Sqrt(Mathf.Lerp(inner * inner, 1f, Random.value));

            Transform t = e.ps.transform;
            Vector3 probe = t.TransformPoint(new Vector3(Mathf.Cos(angle) * ring, 0f, Mathf.Sin(angle) * ring));
            Vector3 top = probe + Vector3.up * CastUp;
            Vector3 place;
            // Terrain and static map geometry only.
            if (Physics.Raycast(top, Vector3.down, out RaycastHit hit, CastUp + CastDown, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                place = hit.point + Vector3.up * e.lift;
            else
                place = probe;

            var p = new ParticleSystem.EmitParams
            {
                position = e.world ? place : t.InverseTransformPoint(place),
                applyShapeToPosition = false
            };
            e.ps.Emit(p, 1);
        }

        // Set by the owning effect to scale the emitted ring.
        public float radiusScale = 1f;

        sealed class Emitter
        {
            public ParticleSystem ps;
            public float rate, radius, band, lift, pending;
            public int arms;
            public bool world;
        }
    }
}
