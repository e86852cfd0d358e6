using System.Collections.Generic;
using UnityEngine;

namespace ElementalWeave.Content
{
    // The Vanish aura effect: the edge ring grows out to the aura radius, a wave
    // pulses outward once per tick interval, and the whole effect fades after its
    // duration or when the caster dies. One aura per caster: a newer one ends the older.
    public class VanishAuraFx : MonoBehaviour
    {
        float duration = 3f;               // the effect's genericFloat
        float radius = 10f;                // the effect's scale
        float interval = 0.5f;             // configured tick interval
        const float DesignRadius = 10f;    // the radius the ground pattern is tuned for
        const float GrowTime = 0.25f;
        const float FadeTime = 0.4f;
        const float LingerTime = 1.2f;

        /// <summary>
        /// One entry per caster. A destroyed aura removes its entry only while it is still the
        /// registered one.
        /// </summary>
        static readonly Dictionary<Transform, VanishAuraFx> byCaster = new Dictionary<Transform, VanishAuraFx>();
        static readonly int FadeId = Shader.PropertyToID("_Fade");
        static readonly int BoostId = Shader.PropertyToID("_Boost");

        Transform edge, wave;
        Renderer edgeRenderer, waveRenderer;
        MaterialPropertyBlock block;
        GroundHug hug;
        RoR2.HealthComponent health;
        Transform caster;
        float age;
        float endedAt = -1f;
        bool started;

        void Awake()
        {
            edge = transform.Find("Edge");
            wave = transform.Find("Wave");
            edgeRenderer = edge ? edge.GetComponent<Renderer>() : null;
            waveRenderer = wave ? wave.GetComponent<Renderer>() : null;
            hug = GetComponent<GroundHug>();
            block = new MaterialPropertyBlock();
            // At age 0 grow is 0, so the ring starts at its 0.01 minimum scale instead of its
            // authored size.
            Apply();
        }

        void Begin()
        {
            started = true;
            // Duration and radius are read on the first Update, not in Awake.
            var eff = GetComponent<RoR2.EffectComponent>();
            if (eff && eff.effectData != null)
            {
                duration = Mathf.Max(0.1f, eff.effectData.genericFloat);
                radius = Mathf.Max(0.5f, eff.effectData.scale);
            }
            interval = Mathf.Max(0.05f, WeaveConfig.Vanish.TickInterval.Value);
            // Scales the ground ring to the aura. A radius of 20 gives a scale of 2.
            if (hug) hug.radiusScale = radius / DesignRadius;

            // The ring's shader needs a depth texture on the scene cameras.
            var cams = RoR2.CameraRigController.readOnlyInstancesList;
            for (int i = 0; i < cams.Count; i++)
            {
                var rig = cams[i];
                if (!rig || !rig.sceneCam) continue;
                rig.sceneCam.depthTextureMode |= DepthTextureMode.Depth;
            }

            caster = transform.parent;
            if (caster)
            {
                health = caster.GetComponent<RoR2.HealthComponent>();
                VanishAuraFx prior;
                // A destroyed prior fails the Unity null check and is only overwritten.
                if (byCaster.TryGetValue(caster, out prior) && prior && prior != this)
                    prior.End();
                byCaster[caster] = this;
            }
        }

        void Update()
        {
            if (!started) Begin();
            age += Time.deltaTime;

            if (endedAt < 0f)
            {
                // A dead caster takes its aura with it.
                if (age >= duration || (health && !health.alive))
                    End();
            }
            // The rings fade in FadeTime (0.4s), and the object is removed once LingerTime (1.2s)
            // has passed since the end.
            if (endedAt >= 0f && age - endedAt > LingerTime)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        // Stops the ground emitter and all particle emission; the rings fade out in Apply.
        void End()
        {
            // Repeat calls are ignored, so the fade start is fixed at the first end.
            if (endedAt >= 0f) return;
            endedAt = age;
            if (hug) hug.enabled = false;
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }

        void Apply()
        {
            float alpha = endedAt < 0f ? 1f : 1f - Mathf.Clamp01((age - endedAt) / FadeTime);
            // Cubic ease-out over GrowTime. At age 0.125 it gives 1 - 0.5^3 = 0.875 of the radius.
            float grow = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / GrowTime), 3f);
            // Time since the latest tick. It resets every interval.
            float since = age % interval;

            if (edge) edge.localScale = Vector3.one * Mathf.Max(0.01f, radius * grow);
            if (edgeRenderer)
            {
                edgeRenderer.GetPropertyBlock(block);
                block.SetFloat(FadeId, alpha);
                // A bright flash at the start of each tick.
                block.SetFloat(BoostId, 1f + 1.2f * Mathf.Exp(-since * 8f));
                edgeRenderer.SetPropertyBlock(block);
            }

            // The wave reaches full radius in min(0.45, 0.9*interval). With interval 0.5 that
            // takes 0.45s, and it then holds at full size with fade 0 until the next tick.
            float w = Mathf.Clamp01(since / Mathf.Min(0.45f, interval * 0.9f));
            if (wave) wave.localScale = Vector3.one * Mathf.Max(0.01f, radius * w);
            if (waveRenderer)
            {
                waveRenderer.GetPropertyBlock(block);
                // After the end the wave is hidden at once, while the edge fades.
                block.SetFloat(FadeId, endedAt < 0f ? (1f - w) * (1f - w) : 0f);
                block.SetFloat(BoostId, 1f);
                waveRenderer.SetPropertyBlock(block);
            }
        }

        void OnDestroy()
        {
            VanishAuraFx current;
            // Removes the entry only if a newer aura has not replaced it.
            if (caster != null && byCaster.TryGetValue(caster, out current) && current == this)
                byCaster.Remove(caster);
        }
    }
}
