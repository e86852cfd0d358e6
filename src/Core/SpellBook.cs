/*
 * Holds one SpellDef per spell in an array indexed by the spell id's byte value. Init must run
 * before Get, and after the WeaveAssets icons and WeaveConfig entries it reads exist. Cooldown and
 * mana cost keep the config entries themselves. The range and placement lambdas read their config
 * value each time they are called. Get returns null for id 0, for ids past the array and for ids
 * never added.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ElementalWeave.Core
{
    /// <summary>Everything about a spell that the effects and the combo machine both look up. Recipe, icon and tuning live here so adding a spell is one entry.</summary>
    internal sealed class SpellDef
    {
        internal SpellId id;
        internal string token;
        internal Element[] recipe;
        internal Sprite icon;
        internal ConfigEntry<float> cooldown;
        internal ConfigEntry<float> manaCost;
        /// <summary>
        /// Defaults to 0. Vortex, SunBeam and Wave replace it with a lambda reading their config
        /// range.
        /// </summary>
        internal Func<float> targetRange = () => 0f;
        internal bool targetsAlly;
        /// <summary>
        /// Only IceWall replaces this, reading its AimPlacement setting on each call.
        /// </summary>
        internal Func<bool> aimsPlacement = () => false;

        /// <summary>
        /// Example: the Icicle token gives "ELEMENTALWEAVE_SPELL_ICICLE_NAME".
        /// </summary>
        internal string NameToken { get { return token + "_NAME"; } }
        internal string DescriptionToken { get { return token + "_DESCRIPTION"; } }
    }

    internal static class SpellBook
    {
        /// <summary>
        /// Eleven slots hold the ten spells Init adds. Get never returns slot 0.
        /// </summary>
        private static readonly SpellDef[] defs = new SpellDef[11];

        /// <summary>
        /// Each recipe lists its three elements in the order given. Chained assignments set the
        /// extra fields on the def that Add returns.
        /// </summary>
        internal static void Init()
        {
            Add(SpellId.Icicle, "ICICLE", Content.WeaveAssets.IconIcicle, WeaveConfig.Icicle.Cooldown, WeaveConfig.Icicle.ManaCost,
                Element.Ice, Element.Ice, Element.Ice);

            Add(SpellId.Vanish, "VANISH", Content.WeaveAssets.IconVanish, WeaveConfig.Vanish.Cooldown, WeaveConfig.Vanish.ManaCost,
                Element.Ice, Element.Ice, Element.Lightning);

            Add(SpellId.IceWall, "ICEWALL", Content.WeaveAssets.IconIceWall, WeaveConfig.IceWall.Cooldown, WeaveConfig.IceWall.ManaCost,
                Element.Ice, Element.Ice, Element.Fire).aimsPlacement = () => WeaveConfig.IceWall.AimPlacement.Value;

            Add(SpellId.Vortex, "VORTEX", Content.WeaveAssets.IconVortex, WeaveConfig.Vortex.Cooldown, WeaveConfig.Vortex.ManaCost,
                Element.Lightning, Element.Lightning, Element.Lightning).targetRange = () => WeaveConfig.Vortex.Range.Value;

            Add(SpellId.Tornado, "TORNADO", Content.WeaveAssets.IconTornado, WeaveConfig.Tornado.Cooldown, WeaveConfig.Tornado.ManaCost,
                Element.Lightning, Element.Lightning, Element.Ice);

            Add(SpellId.Mark, "MARK", Content.WeaveAssets.IconMark, WeaveConfig.Mark.Cooldown, WeaveConfig.Mark.ManaCost,
                Element.Lightning, Element.Lightning, Element.Fire).targetsAlly = true;

            Add(SpellId.FireImps, "IMPS", Content.WeaveAssets.IconImps, WeaveConfig.Imps.Cooldown, WeaveConfig.Imps.ManaCost,
                Element.Fire, Element.Fire, Element.Ice);

            Add(SpellId.Meteor, "METEOR", Content.WeaveAssets.IconMeteor, WeaveConfig.Meteor.Cooldown, WeaveConfig.Meteor.ManaCost,
                Element.Fire, Element.Fire, Element.Lightning);

            Add(SpellId.SunBeam, "SUNBEAM", Content.WeaveAssets.IconSunBeam, WeaveConfig.SunBeam.Cooldown, WeaveConfig.SunBeam.ManaCost,
                Element.Fire, Element.Fire, Element.Fire).targetRange = () => WeaveConfig.SunBeam.Range.Value;

            Add(SpellId.Wave, "WAVE", Content.WeaveAssets.IconWave, WeaveConfig.Wave.Cooldown, WeaveConfig.Wave.ManaCost,
                Element.Ice, Element.Lightning, Element.Fire).targetRange = () => WeaveConfig.Wave.MaxRange.Value;
        }

        /// <summary>
        /// The name becomes the token suffix. A repeated id overwrites the earlier def, and an id
        /// whose byte value is 11 or more throws.
        /// </summary>
        private static SpellDef Add(SpellId id, string name, Sprite icon, ConfigEntry<float> cooldown, ConfigEntry<float> manaCost, params Element[] recipe)
        {
            var def = new SpellDef { id = id, token = "ELEMENTALWEAVE_SPELL_" + name, recipe = recipe, icon = icon, cooldown = cooldown, manaCost = manaCost };
            defs[(byte)id] = def;
            return def;
        }

        internal static SpellDef Get(SpellId id)
        {
            var index = (byte)id;
            // Index 0 is treated as no spell.
            return index > 0 && index < defs.Length ? defs[index] : null;
        }
    }
}
