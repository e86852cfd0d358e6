using RoR2;
using UnityEngine;

namespace ElementalWeave.Content
{
    // Flashes at the point a blink leaves from and the point it lands at, falling
    // back to a shared teleport effect when the custom prefabs are missing.
    internal static class TeleportFx
    {
        internal static void Depart(Vector3 jet, Vector3 direction)
        {
            // The shared effect stands in when the custom prefab is not loaded.
            Spawn(WeaveVfx.BlinkDepart ? WeaveVfx.BlinkDepart : WeaveAssets.TeleportFallbackEffect, jet, direction);
        }

        internal static void Arrive(Vector3 core, Vector3 direction)
        {
            Spawn(WeaveVfx.BlinkArrive ? WeaveVfx.BlinkArrive : WeaveAssets.TeleportFallbackEffect, core, direction);
        }

        // Networked effect, turned to face the travel direction.
        static void Spawn(GameObject prefab, Vector3 position, Vector3 direction)
        {
            if (!prefab) return;
            // The last argument sends the effect to all clients.
            EffectManager.SpawnEffect(prefab, new EffectData
            {
                origin = position,
                rotation = Util.QuaternionSafeLookRotation(direction),
                scale = 1f
            }, true);
        }
    }

    // A trail that follows the body through a blink. Once released it stops
    // emitting after a short delay and its particles fade out in place.
    public class BlinkStreak : MonoBehaviour
    {
        const float Linger = 0.2f;
        const float FadeTime = 2.5f;

        CharacterBody body;
        ParticleSystem[] systems;
        float releaseAt = -1f;
        bool stopped;

        internal static BlinkStreak Attach(CharacterBody body, float duration)
        {
            if (!WeaveVfx.BlinkStreak || !body) return null;
            GameObject obj = Object.Instantiate(WeaveVfx.BlinkStreak, body.corePosition, Quaternion.identity);
            var streak = obj.AddComponent<BlinkStreak>();
            streak.body = body;
            streak.systems = obj.GetComponentsInChildren<ParticleSystem>();
            // A hard limit, so the object is removed even if Release is never called.
            Object.Destroy(obj, duration + Linger + FadeTime + 1f);
            return streak;
        }

        internal void Release()
        {
            // Following continues for Linger after Release before emission stops.
            releaseAt = Time.time + Linger;
        }

        void LateUpdate()
        {
            if (stopped) return;

            // Follow the body until released or the body is gone.
            if (body && (releaseAt < 0f || Time.time < releaseAt))
            {
                transform.position = body.corePosition;
                return;
            }

            stopped = true;
            // Destroyed child systems are skipped.
            foreach (ParticleSystem ps in systems)
            {
                if (!ps) continue;
                var emission = ps.emission;
                emission.enabled = false;
            }
            // Particles already emitted get FadeTime to fade before the object is removed.
            Object.Destroy(gameObject, FadeTime);
        }
    }
}
