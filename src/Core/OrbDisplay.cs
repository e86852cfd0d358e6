/*
 * Shows the owner's orbs as objects circling its body. Each frame it swaps out only the slots
 * whose element changed, then places them on a ring that turns at the configured speed. While the
 * body is missing, dead or cloaked, every slot counts as empty.
 */
using RoR2;
using UnityEngine;

namespace ElementalWeave.Core
{
    internal sealed class OrbDisplay
    {
        private readonly WeaveController owner;
        private readonly GameObject[] instances = new GameObject[WeaveController.MaxOrbs];
        /// <summary>
        /// The element each slot currently displays, compared with the owner's orbs so an instance
        /// is rebuilt only on a change.
        /// </summary>
        private readonly Element[] shown = new Element[WeaveController.MaxOrbs];
        private float angle;

        internal OrbDisplay(WeaveController owner)
        {
            this.owner = owner;
        }

        internal void Update(float deltaTime)
        {
            CharacterBody body = owner.body;
            bool visible = body && body.healthComponent && body.healthComponent.alive && !body.hasCloakBuff;

            for (int i = 0; i < WeaveController.MaxOrbs; i++)
            {
                // While hidden, every slot reads as None, so existing instances are torn down
                // through the same change path.
                Element element = visible ? owner.GetOrb(i) : Element.None;
                if (element == shown[i]) continue;
                if (instances[i]) Object.Destroy(instances[i]);
                instances[i] = null;
                shown[i] = element;
                GameObject prefab = Content.WeaveAssets.OrbDisplayPrefab(element);
                if (prefab)
                    instances[i] = Object.Instantiate(prefab);
            }
            // Returning here keeps the placement below from reading a missing body.
            if (!visible) return;

            float speed = WeaveConfig.General.OrbSpinSpeed.Value;
            // Repeat keeps the angle within 0 to 360 even when the speed is negative.
            angle = Mathf.Repeat(angle + speed * deltaTime, 360f);
            float radius = WeaveConfig.General.OrbRadius.Value + body.radius * 0.5f;
            Vector3 center = body.corePosition + Vector3.up * 0.6f;
            for (int i = 0; i < WeaveController.MaxOrbs; i++)
            {
                if (!instances[i]) continue;
                // Slots sit 120 degrees apart, so at angle 30, slot 2 sits at 270.
                float a = angle + i * 120f;
                Quaternion rotation = Quaternion.Euler(0f, a, 0f);
                Vector3 offset = rotation * Vector3.forward * radius;
                float bob = Mathf.Sin(Time.time * 2.5f + i * 2.1f) * 0.12f;
                Transform t = instances[i].transform;
                t.position = center + offset + Vector3.up * bob;
                // Each orb faces along its direction of travel, and this flips when the spin runs
                // backwards.
                Vector3 tangent = rotation * (speed >= 0f ? Vector3.right : Vector3.left);
                t.rotation = Util.QuaternionSafeLookRotation(tangent);
            }
        }

        internal void Destroy()
        {
            for (int i = 0; i < instances.Length; i++)
            {
                if (instances[i]) Object.Destroy(instances[i]);
                instances[i] = null;
            }
        }
    }
}
