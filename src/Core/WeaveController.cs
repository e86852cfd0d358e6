using RoR2;
using UnityEngine;

namespace ElementalWeave.Core
{
    internal static class Elements
    {
        internal static readonly Color IceColor = new Color(0.55f, 0.85f, 1f);
        internal static readonly Color LightningColor = new Color(0.62f, 0.55f, 1f);
        internal static readonly Color FireColor = new Color(1f, 0.52f, 0.2f);

        internal static Color ColorOf(Element element)
        {
            switch (element)
            {
                case Element.Ice: return IceColor;
                case Element.Lightning: return LightningColor;
                case Element.Fire: return FireColor;
                default: return Color.gray;
            }
        }

        internal static SpellId Compose(Element a, Element b, Element c)
        {
            int ice = 0, lightning = 0, fire = 0;
            Count(a, ref ice, ref lightning, ref fire);
            Count(b, ref ice, ref lightning, ref fire);
            Count(c, ref ice, ref lightning, ref fire);
            // Any None element makes the total fall below 3, so incomplete sets make no spell.
            if (ice + lightning + fire != 3) return SpellId.None;

            if (ice == 3) return SpellId.Icicle;
            if (lightning == 3) return SpellId.Vortex;
            if (fire == 3) return SpellId.SunBeam;
            if (ice == 1 && lightning == 1 && fire == 1) return SpellId.Wave;
            if (ice == 2) return lightning == 1 ? SpellId.Vanish : SpellId.IceWall;
            if (lightning == 2) return ice == 1 ? SpellId.Tornado : SpellId.Mark;
            // All other mixes are two fire plus one ice or one lightning: FireImps with ice,
            // Meteor with lightning.
            return ice == 1 ? SpellId.FireImps : SpellId.Meteor;
        }

        private static void Count(Element e, ref int ice, ref int lightning, ref int fire)
        {
            switch (e)
            {
                case Element.Ice: ice++; break;
                case Element.Lightning: lightning++; break;
                case Element.Fire: fire++; break;
            }
        }

        // Two bits of count plus two bits per orb.
        internal static byte Pack(Element[] orbs, int count)
        {
            // Count and orb values are each kept to 2 bits, so packing only works with count at
            // most 3 and element values from 0 to 3. Example: count 2, orbs 1 and 3 give 2 | 1<<2
            // | 3<<4 = 54.
            int packed = count & 3;
            for (int i = 0; i < WeaveController.MaxOrbs; i++)
                packed |= ((int)orbs[i] & 3) << (2 + i * 2);
            return (byte)packed;
        }

        internal static int Unpack(byte packed, Element[] orbs)
        {
            int count = packed & 3;
            for (int i = 0; i < WeaveController.MaxOrbs; i++)
                orbs[i] = i < count ? (Element)((packed >> (2 + i * 2)) & 3) : Element.None;
            return count;
        }
    }

    internal sealed class OrbDisplay
    {
        private readonly WeaveController owner;
        private readonly GameObject[] instances = new GameObject[WeaveController.MaxOrbs];
        private readonly Element[] shown = new Element[WeaveController.MaxOrbs];
        private float angle;

        internal OrbDisplay(WeaveController owner)
        {
            this.owner = owner;
        }

        internal void Update(float deltaTime)
        {
            CharacterBody body = owner.body;
            // Orbs are hidden while cloaked or dead, by treating every slot as None, which
            // destroys their instances.
            bool visible = body && body.healthComponent && body.healthComponent.alive && !body.hasCloakBuff;

            for (int i = 0; i < WeaveController.MaxOrbs; i++)
            {
                Element element = visible ? owner.GetOrb(i) : Element.None;
                // An instance is only rebuilt when a slot's element changes, not every frame.
                if (element == shown[i]) continue;
                if (instances[i]) Object.Destroy(instances[i]);
                instances[i] = null;
                shown[i] = element;
                GameObject prefab = Content.WeaveAssets.OrbDisplayPrefab(element);
                if (prefab)
                    instances[i] = Object.Instantiate(prefab);
            }
            if (!visible) return;

            float speed = WeaveConfig.General.OrbSpinSpeed.Value;
            angle = Mathf.Repeat(angle + speed * deltaTime, 360f);
            float radius = WeaveConfig.General.OrbRadius.Value + body.radius * 0.5f;
            Vector3 center = body.corePosition + Vector3.up * 0.6f;
            for (int i = 0; i < WeaveController.MaxOrbs; i++)
            {
                if (!instances[i]) continue;
                // The three orbs are spaced 120 degrees apart around the body.
                float a = angle + i * 120f;
                Quaternion rotation = Quaternion.Euler(0f, a, 0f);
                Vector3 offset = rotation * Vector3.forward * radius;
                // Offsetting the phase per index keeps the orbs from bobbing together.
                float bob = Mathf.Sin(Time.time * 2.5f + i * 2.1f) * 0.12f;
                Transform t = instances[i].transform;
                t.position = center + offset + Vector3.up * bob;
                // Orbs face along their direction of travel, which flips when the spin speed is
                // negative.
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
