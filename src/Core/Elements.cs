/*
 * Gives each element a display colour and turns three orbs into a spell by counting elements, so
 * their order never matters. It also packs a count and the orb slots into one byte for sending,
 * which Unpack reverses.
 */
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
            // None orbs are not counted, so any empty slot gives SpellId.None.
            if (ice + lightning + fire != 3) return SpellId.None;

            if (ice == 3) return SpellId.Icicle;
            if (lightning == 3) return SpellId.Vortex;
            if (fire == 3) return SpellId.SunBeam;
            if (ice == 1 && lightning == 1 && fire == 1) return SpellId.Wave;
            // After the triple and all-different cases, exactly one element appears twice. For
            // example, Ice, Lightning, Ice counts ice 2 and lightning 1 and gives Vanish.
            if (ice == 2) return lightning == 1 ? SpellId.Vanish : SpellId.IceWall;
            if (lightning == 2) return ice == 1 ? SpellId.Tornado : SpellId.Mark;
            // Only a fire pair is left here, with ice giving FireImps and lightning giving Meteor.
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
            // The count takes bits 0-1 and slot i takes bits 2+2i. For example, count 2 with Fire
            // then Ice packs 2 | 3<<2 | 1<<4 = 30.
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
}
