/*
 * Builds, once at startup, the sprites, projectile prefabs, effects, materials and sound names the
 * mod's spells use, by loading base-game addressable assets and cloning, stripping or recolouring
 * them, with embedded or generated icons as fallbacks. Init runs the build steps in a fixed order,
 * because later steps read fields that earlier ones filled. Every failed lookup along the way
 * appends to one shared list, and that list is logged as a single warning at the end. Projectile
 * clones are made with PrefabAPI, given a ghost, and registered through ContentAddition. The
 * results are exposed as static fields and through OrbDisplayPrefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ElementalWeave.Core;
using RoR2;
using RoR2.Projectile;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ElementalWeave.Content
{
    /// <summary>
    /// Icons and prefabs. Everything is built from vanilla assets; whatever fails to resolve is recorded
    /// and replaced by a fallback, and the list is logged once at the end of <see cref="Init"/>.
    /// </summary>
    internal static class WeaveAssets
    {
        /// <summary>
        /// Shared record of failed lookups, filled by Load, GhostOf, OrbDisplay, CloneGhost,
        /// BuildProjectile, BoltFromEsc and Renderable. It is never cleared, so a key that fails in
        /// several places appears once per attempt in the warning Init writes.
        /// </summary>
        private static readonly List<string> missing = new List<string>();

        /// <summary>
        /// Reflected handle to ProjectileController's non-public instance field flightSoundLoop,
        /// resolved once when the class initializes. GetField yields null if no such field exists,
        /// and SetFlightLoop then skips the copy through its null-conditional call.
        /// </summary>
        private static readonly FieldInfo FlightSoundLoopField =
            typeof(ProjectileController).GetField("flightSoundLoop", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Filled by LoadIcons. Skill and orb icons come from embedded art or base-game assets,
        /// with generated fallbacks. The Ui* sprites are always produced by IconFactory.
        /// BuffIconMark stays null when the Energized buff fails to load.
        /// </summary>
        internal static Sprite IconWeave, IconIceOrb, IconLightningOrb, IconFireOrb, IconIcicle, IconVanish,
            IconIceWall, IconVortex, IconTornado, IconMark, IconImps, IconMeteor, IconSunBeam, IconWave, BuffIconMark,
            IconTeleport, UiCircle, UiSquare, UiGlow, UiOrbBall, UiRing, UiSnowflake, UiFlame, UiKeycap;

        /// <summary>
        /// Set by BuildBolts. IceBolt is built last because it falls back to FireBolt's projectile
        /// and muzzle flash.
        /// </summary>
        internal static BoltProfile FireBolt, LightningBolt, IceBolt;
        // Recolored display prefabs, one per element.
        private static GameObject orbIce, orbLightning, orbFire;

        /// <summary>
        /// Spell projectiles come from BuildSpellProjectiles and BuildSunBeam, and stay null when
        /// their template fails to load. The effects come from LoadEffects, and ApplyCustomVfx may
        /// overwrite several of them. MeteorLandEffect is assigned only in ApplyCustomVfx, so it
        /// stays null unless the custom VFX loaded.
        /// </summary>
        internal static GameObject IcicleProjectile, IceSpikeProjectile, VortexProjectile, TornadoProjectile,
            MeteorProjectile, SunBeamProjectile, WaveProjectile,
            IceHitEffect, IceBurstEffect, LightningHitEffect, LightningBurstEffect, FireHitEffect,
            MeteorImpactEffect, MarkEffect, MeteorLandEffect, TeleportFallbackEffect;

        /// <summary>
        /// Null unless the Huntress flash material loads; otherwise it holds a renamed copy, so
        /// edits to it never reach the shared base-game material.
        /// </summary>
        internal static Material TeleportOverlay;
        /// <summary>
        /// Defaults used when the Blink state configuration lacks sound strings; LoadEffects
        /// replaces each one with any non-empty value it reads.
        /// </summary>
        internal static string TeleportDepartSound = "Play_huntress_shift_start";
        internal static string TeleportArriveSound = "Play_huntress_shift_end";

        /// <summary>Component types removed from spell projectile clones.</summary>
        private static readonly string[] StrippedTypes =
        {
            "ProjectileOverlapAttack", "ProjectileSingleTargetImpact", "ProjectileImpactExplosion",
            "ProjectileExplosion", "ProjectileProximityBeamController", "ProjectileCharacterController",
            "ProjectileSteerTowardTarget", "ProjectileDirectionalTargetFinder", "ProjectileSphereTargetFinder",
            "ProjectileTargetComponent", "ProjectileStickOnImpact", "ProjectileFuse", "AntiGravityForce",
            "AlignToNormal", "MineProximityDetonator", "HitBoxGroup", "HitBox",
        };

        /// <summary>
        /// Loads an addressable asset synchronously, recording the key when it is missing or the load fails.
        /// </summary>
        internal static T Load<T>(string key) where T : UnityEngine.Object
        {
            // WaitForCompletion blocks until the load ends, so the caller has the object on
            // return. Unity's overloaded bool test treats a null result as missing and records the
            // plain key. A thrown exception is recorded as the key followed by the exception's
            // type name in parentheses, and null is returned instead of propagating.
            try
            {
                T asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
                if (!asset) missing.Add(key);
                return asset;
            }
            catch (Exception ex)
            {
                missing.Add(key + " (" + ex.GetType().Name + ")");
                return null;
            }
        }

        /// <summary>
        /// The recolored display prefab for an element, or null for any other value.
        /// </summary>
        internal static GameObject OrbDisplayPrefab(Element element) => element switch
        {
            Element.Ice => orbIce,
            Element.Lightning => orbLightning,
            Element.Fire => orbFire,
            _ => null,
        };

        /// <summary>
        /// The order matters. LoadIcons sets the orb icons it later uses as fallbacks. LoadEffects
        /// must precede BuildBolts, which gives the ice bolt IceHitEffect. BuildOrbDisplays reads
        /// the bolt projectiles' ghosts. ApplyCustomVfx swaps ghosts on projectiles that
        /// BuildSpellProjectiles has already made. The warning comes only after every step, so it
        /// lists all failures together.
        /// </summary>
        internal static void Init()
        {
            LoadIcons();
            LoadEffects();
            BuildBolts();
            BuildOrbDisplays();
            BuildSpellProjectiles();
            ApplyCustomVfx();
            // Nothing is logged when every lookup succeeded.
            if (missing.Count > 0)
                WeavePlugin.Log.LogWarning("Missing vanilla assets (fallbacks used): " + string.Join(", ", missing));
        }

        private static void LoadIcons()
        {
            // Each orb icon prefers embedded art and otherwise is drawn from the element colour.
            // These three, plus IconWeave, must be set before the Icon calls below that fall back
            // to them.
            IconIceOrb = IconFactory.Embedded("ice_orb") ?? IconFactory.OrbIcon(Elements.IceColor);
            IconLightningOrb = IconFactory.Embedded("lightning_orb") ?? IconFactory.OrbIcon(Elements.LightningColor);
            IconFireOrb = IconFactory.Embedded("fire_orb") ?? IconFactory.OrbIcon(Elements.FireColor);
            IconWeave = IconFactory.Embedded("primary")
                ?? IconFactory.WeaveIcon(Elements.FireColor, Elements.IceColor, Elements.LightningColor);

            // Plain UI shapes generated by IconFactory, with no base-game lookup and so no entries
            // in the missing list.
            UiCircle = IconFactory.Circle(64);
            UiSquare = IconFactory.WhiteSquare();
            UiGlow = IconFactory.SoftGlow();
            UiOrbBall = IconFactory.OrbBall();
            UiRing = IconFactory.Ring();
            UiSnowflake = IconFactory.Snowflake();
            UiFlame = IconFactory.Flame();
            UiKeycap = IconFactory.Keycap();

            // Each Icon call tries embedded art, then the named base-game skill's icon, then the
            // given fallback. For example, if "icicle" has no embedded art and MageBodyIceBomb
            // loads with an icon, that icon is used; IconIceOrb appears only if both fail.
            IconIcicle = Icon("icicle", "RoR2/Base/Mage/MageBodyIceBomb.asset", IconIceOrb);
            IconVanish = Icon("vanish", "RoR2/Base/Bandit2/ThrowSmokebomb.asset", IconIceOrb);
            IconIceWall = Icon("icewall", "RoR2/Base/Mage/MageBodyWall.asset", IconIceOrb);
            IconVortex = Icon("vortex", "RoR2/Base/Mage/MageBodyNovaBomb.asset", IconLightningOrb);
            IconTornado = Icon("tornado", "RoR2/Base/Merc/MercBodyWhirlwind.asset", IconLightningOrb);
            IconMark = Icon("mark", "RoR2/Base/Mage/MageBodyFlyUp.asset", IconLightningOrb);
            IconImps = Icon("imps", "RoR2/Base/Engi/EngiBodyPlaceTurret.asset", IconFireOrb);
            // Meteor is an equipment rather than a skill, so it cannot go through Icon. Its chain
            // is embedded art, then the Meteor equipment's pickup sprite, then IconFireOrb.
            IconMeteor = IconFactory.Embedded("meteor");
            if (!IconMeteor)
            {
                EquipmentDef meteor = Load<EquipmentDef>("RoR2/Base/Meteor/Meteor.asset");
                IconMeteor = meteor && meteor.pickupIconSprite ? meteor.pickupIconSprite : IconFireOrb;
            }

            IconSunBeam = Icon("sunbeam", "RoR2/Base/Captain/PrepAirstrike.asset", IconFireOrb);
            // Wave falls back to the mixed IconWeave rather than to a single element orb.
            IconWave = Icon("wave", "RoR2/Base/Treebot/TreebotBodySonicBoom.asset", IconWeave);
            IconTeleport = Icon("teleport", "RoR2/Base/Huntress/HuntressBodyBlink.asset", IconLightningOrb);

            // The mark buff shows the vanilla Energized icon.
            BuffDef energized = Load<BuffDef>("RoR2/Base/EnergizedOnEquipmentUse/bdEnergized.asset");
            // Stays null when the buff asset fails to load; no generated fallback is made for it.
            BuffIconMark = energized ? energized.iconSprite : null;
        }

        /// <summary>
        /// A step is tried only when the previous one yields null. A failed skill load is still
        /// recorded in missing even when the fallback then covers it.
        /// </summary>
        private static Sprite Icon(string embedded, string vanillaSkillKey, Sprite fallback)
            => IconFactory.Embedded(embedded) ?? SkillIcon(vanillaSkillKey) ?? fallback;

        /// <summary>
        /// Returns null when either the SkillDef or its icon is absent, so the ?? chain in Icon
        /// moves on to the fallback.
        /// </summary>
        private static Sprite SkillIcon(string key)
        {
            RoR2.Skills.SkillDef skill = Load<RoR2.Skills.SkillDef>(key);
            return skill && skill.icon ? skill.icon : null;
        }

        /// <summary>
        /// LightningBurstEffect and FireHitEffect prefer the impact effect already set on the
        /// base-game projectile. They load a generic VFX only when that projectile or its effect is
        /// missing.
        /// </summary>
        private static void LoadEffects()
        {
            IceHitEffect = Load<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFXFrozen.prefab");
            IceBurstEffect = Load<GameObject>("RoR2/Base/Mage/MageIceExplosion.prefab");
            LightningHitEffect = Load<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFXLightning.prefab");
            MeteorImpactEffect = Load<GameObject>("RoR2/Base/Meteor/MeteorStrikeImpact.prefab");
            MarkEffect = Load<GameObject>("RoR2/Base/WarCryOnMultiKill/WarCryEffect.prefab");
            TeleportFallbackEffect = Load<GameObject>("RoR2/Base/Huntress/HuntressBlinkEffect.prefab");
            // Blink's own cast audio, so the dash here is the same dash the Huntress makes.
            EntityStateConfiguration blink = Load<EntityStateConfiguration>("RoR2/Base/Huntress/EntityStates.Huntress.BlinkState.asset");
            // EscString returns null when the configuration failed to load or lacks the field, so
            // the IsNullOrEmpty checks below keep the default names.
            string departSound = EscString(blink, "beginSoundString");
            string arriveSound = EscString(blink, "endSoundString");
            TeleportDepartSound = string.IsNullOrEmpty(departSound) ? TeleportDepartSound : departSound;
            TeleportArriveSound = string.IsNullOrEmpty(arriveSound) ? TeleportArriveSound : arriveSound;
            // A purple-tinted copy of the Huntress flash material.
            Material flash = Load<Material>("RoR2/Base/Huntress/matHuntressFlashBright.mat");
            if (flash)
            {
                // The Material constructor copies the loaded material, so the remap and tint below
                // apply only to the overlay.
                TeleportOverlay = new Material(flash) { name = "matElementalWeaveTeleportFlash" };
                Texture ramp = Load<Texture>("RoR2/Base/Common/ColorRamps/texRampGalaxy.png");
                // Each property is set only if the shader has it. The tint keeps the original
                // alpha, so a source alpha of 0.5 stays 0.5 while RGB becomes (0.72, 0.38, 1).
                if (ramp && TeleportOverlay.HasProperty("_RemapTex")) TeleportOverlay.SetTexture("_RemapTex", ramp);
                if (TeleportOverlay.HasProperty("_TintColor"))
                    TeleportOverlay.SetColor("_TintColor", new Color(0.72f, 0.38f, 1f, TeleportOverlay.GetColor("_TintColor").a));
            }
            GameObject lightningBomb = Load<GameObject>("RoR2/Base/Mage/MageLightningBombProjectile.prefab");
            ProjectileImpactExplosion bombImpact = lightningBomb ? lightningBomb.GetComponent<ProjectileImpactExplosion>() : null;
            // ApplyCustomVfx may later replace this with the custom vortex burst.
            LightningBurstEffect = bombImpact && bombImpact.impactEffect ? bombImpact.impactEffect
                : Load<GameObject>("RoR2/Base/Mage/OmniImpactVFXLightningMage.prefab");
            // The same firebolt prefab is loaded again in BuildBolts and BuildSpellProjectiles;
            // each call resolves it on its own and records its own failure.
            GameObject firebolt = Load<GameObject>("RoR2/Base/Mage/MageFireboltBasic.prefab");
            ProjectileImpactExplosion fireImpact = firebolt ? firebolt.GetComponent<ProjectileImpactExplosion>() : null;
            FireHitEffect = fireImpact && fireImpact.impactEffect ? fireImpact.impactEffect
                : Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
        }

        /// <summary>Fire and lightning bolts come from the Mage's states; the ice bolt is a firebolt clone
        /// with an ice ghost and the frozen hit effect.</summary>
        private static void BuildBolts()
        {
            // The sound name and pitch passed here are used only when the state configuration has
            // no attackSoundString or no parseable attackSoundPitch.
            FireBolt = BoltFromEsc("RoR2/Base/Mage/EntityStates.Mage.Weapon.FireFireBolt.asset",
                "ElementalWeaveFireBolt", "Play_mage_m1_shoot", 1.30f);
            LightningBolt = BoltFromEsc("RoR2/Base/Mage/EntityStates.Mage.Weapon.FireLightningBolt.asset",
                "ElementalWeaveLightningBolt", "Play_mage_m1_cast_lightning", 1.00f);

            GameObject firebolt = Load<GameObject>("RoR2/Base/Mage/MageFireboltBasic.prefab");
            // The old ice bolt ghost if it renders, otherwise a recolored firebolt ghost.
            GameObject ghost = Renderable(Load<GameObject>("RoR2/Junk/Mage/MageIceBoltGhost.prefab"));
            // Renderable returns null for a ghost with any broken material. The firebolt ghost is
            // then cloned, with network registration off, and given the ice ramp and colour.
            if (!ghost && firebolt)
            {
                ghost = PrefabAPI.InstantiateClone(GhostOf(firebolt), "ElementalWeaveIceBoltGhost", false);
                Recolor(ghost, Load<Texture>("RoR2/Base/Common/ColorRamps/texRampIce.png"), Elements.IceColor);
            }
            GameObject projectile = null;
            if (firebolt)
            {
                // The clone keeps the firebolt's movement and impact explosion; only the proc
                // coefficient, ghost and impact effect change. The impact effect is swapped only
                // if IceHitEffect loaded, which is why LoadEffects runs first.
                projectile = PrefabAPI.InstantiateClone(firebolt, "ElementalWeaveIceBolt");
                ProjectileController controller = projectile.GetComponent<ProjectileController>();
                controller.procCoefficient = WeaveConfig.Bolt.Proc.Value;
                if (ghost) SetGhostPrefab(controller, ghost);
                ProjectileImpactExplosion impact = projectile.GetComponent<ProjectileImpactExplosion>();
                if (impact && IceHitEffect) impact.impactEffect = IceHitEffect;
                ContentAddition.AddProjectile(projectile);
            }
            // If the firebolt was missing, projectile is null and the ice bolt shares FireBolt's
            // projectile; the muzzle flash likewise falls back to FireBolt's. The sound is fixed,
            // with pitch 1.8 setting it apart from the fire shot.
            IceBolt = new BoltProfile
            {
                projectile = projectile ?? FireBolt.projectile,
                muzzleflash = Load<GameObject>("RoR2/Base/Mage/MuzzleflashMageIceLarge.prefab") ?? FireBolt.muzzleflash,
                sound = "Play_mage_m1_shoot",
                pitch = 1.8f,
            };
        }

        /// <summary>A basic shot: clone the EntityStateConfiguration's projectile, keep its sounds, and keep
        /// its ghost on the clone.</summary>
        private static BoltProfile BoltFromEsc(string escKey, string cloneName, string fallbackSound, float fallbackPitch)
        {
            // Fallbacks are written first, and each value read from the configuration overwrites
            // one only when present. Pitch is parsed with the invariant culture, so a stored "1.5"
            // reads as 1.5 even on a system that uses a comma decimal. A null or malformed string
            // leaves the fallback in place.
            BoltProfile profile = new BoltProfile { sound = fallbackSound, pitch = fallbackPitch };
            EntityStateConfiguration esc = Load<EntityStateConfiguration>(escKey);
            GameObject prefab = EscObject(esc, "projectilePrefab") as GameObject;
            profile.muzzleflash = EscObject(esc, "muzzleflashEffectPrefab") as GameObject;
            string sound = EscString(esc, "attackSoundString");
            if (!string.IsNullOrEmpty(sound)) profile.sound = sound;
            if (float.TryParse(EscString(esc, "attackSoundPitch"), NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch))
                profile.pitch = pitch;

            // Without a projectile prefab, the profile has a null projectile and only sound, pitch
            // and any muzzle flash, and the key plus ":projectilePrefab" is recorded.
            if (prefab)
            {
                profile.projectile = PrefabAPI.InstantiateClone(prefab, cloneName);
                ProjectileController controller = profile.projectile.GetComponent<ProjectileController>();
                controller.procCoefficient = WeaveConfig.Bolt.Proc.Value;
                // The clone inherits the template's ghost reference, which may be only an address.
                // GhostOf resolves it, and SetGhostPrefab stores it as a direct reference on the
                // clone.
                GameObject ghost = GhostOf(prefab);
                if (ghost) SetGhostPrefab(controller, ghost);
                ContentAddition.AddProjectile(profile.projectile);
            }
            else missing.Add(escKey + ":projectilePrefab");
            return profile;
        }

        /// <summary>Reads a string field off an EntityStateConfiguration.</summary>
        private static string EscString(EntityStateConfiguration esc, string field)
            => TryEscField(esc, field, out HG.GeneralSerializer.SerializedValue value) ? value.stringValue : null;

        /// <summary>
        /// Same lookup as EscString, returning the object reference instead; null when the field is
        /// absent or the configuration failed to load.
        /// </summary>
        private static UnityEngine.Object EscObject(EntityStateConfiguration esc, string field)
            => TryEscField(esc, field, out HG.GeneralSerializer.SerializedValue value) ? value.objectValue : null;

        /// <summary>
        /// A linear scan by exact, case-sensitive field name over the serialized fields, returning
        /// the first match. A null or destroyed configuration (Unity's bool test) gives false, with
        /// value left at its default.
        /// </summary>
        private static bool TryEscField(EntityStateConfiguration esc, string field, out HG.GeneralSerializer.SerializedValue value)
        {
            value = default;
            HG.GeneralSerializer.SerializedField[] fields = esc ? esc.serializedFieldsCollection.serializedFields : null;
            if (fields == null) return false;
            foreach (HG.GeneralSerializer.SerializedField candidate in fields)
            {
                if (candidate.fieldName != field) continue;
                value = candidate.fieldValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// All three orbs clone one ghost: the lightning bolt's, or else the fire bolt's. That
        /// needs BuildBolts to have run. Lightning gets no ramp, so OrbDisplay skips Recolor for it
        /// and it keeps the ghost's own colours.
        /// </summary>
        private static void BuildOrbDisplays()
        {
            GameObject ghost = GhostOf(LightningBolt.projectile) ?? GhostOf(FireBolt.projectile);
            orbLightning = OrbDisplay("ElementalWeaveOrbLightning", ghost, null, Elements.LightningColor);
            orbFire = OrbDisplay("ElementalWeaveOrbFire", ghost,
                Load<Texture>("RoR2/Base/Common/ColorRamps/texRampMageFire.png"), Elements.FireColor);
            orbIce = OrbDisplay("ElementalWeaveOrbIce", ghost,
                Load<Texture>("RoR2/Base/Common/ColorRamps/texRampIce.png"), Elements.IceColor);
        }

        /// <summary>
        /// The clone loses its ghost-controller, effect and timer components, so nothing on it ties
        /// it to a projectile or destroys it on a timer. Scale is the ghost's scale times OrbScale:
        /// a ghost at (1,1,1) with OrbScale 0.5 gives (0.5,0.5,0.5). Recolor runs only when a ramp
        /// loaded.
        /// </summary>
        private static GameObject OrbDisplay(string name, GameObject ghost, Texture ramp, Color color)
        {
            if (!ghost) { missing.Add(name); return null; }
            GameObject display = PrefabAPI.InstantiateClone(ghost, name, false);
            DestroyAll<ProjectileGhostController>(display);
            DestroyAll<EffectComponent>(display);
            DestroyAll<DestroyOnTimer>(display);
            display.transform.localScale = ghost.transform.localScale * WeaveConfig.General.OrbScale.Value;
            if (ramp) Recolor(display, ramp, color);
            return display;
        }

        /// <summary>
        /// The cosmetic pass: when the custom VFX loaded, its ghosts and effects replace the vanilla ones.
        /// </summary>
        private static void ApplyCustomVfx()
        {
            // Runs last because it swaps ghosts on projectiles already built. When WeaveVfx
            // reports nothing loaded, the base-game ghosts and effects stay and MeteorLandEffect
            // stays null.
            WeaveVfx.Load();
            if (!WeaveVfx.Loaded) return;
            WeaveVfx.SetGhost(IcicleProjectile, WeaveVfx.IcicleGhost);
            WeaveVfx.SetGhost(IceSpikeProjectile, WeaveVfx.IceSpikeGhost);
            WeaveVfx.SetGhost(VortexProjectile, WeaveVfx.VortexGhost);
            WeaveVfx.SetGhost(TornadoProjectile, WeaveVfx.TornadoGhost);
            WeaveVfx.SetGhost(MeteorProjectile, WeaveVfx.MeteorGhost);
            WeaveVfx.SetGhost(SunBeamProjectile, WeaveVfx.SunBeamGhost);
            WeaveVfx.SetGhost(WaveProjectile, WeaveVfx.WaveGhost);
            // Each effect swap happens only when its custom asset exists, so every base-game
            // effect survives on its own. MeteorLand, by contrast, is copied as is, even when
            // null.
            ProjectileImpactExplosion sunImpact = SunBeamProjectile ? SunBeamProjectile.GetComponent<ProjectileImpactExplosion>() : null;
            if (sunImpact && WeaveVfx.SunBurst) sunImpact.impactEffect = WeaveVfx.SunBurst;
            if (WeaveVfx.VortexBurst) LightningBurstEffect = WeaveVfx.VortexBurst;
            if (WeaveVfx.MarkSigil) MarkEffect = WeaveVfx.MarkSigil;
            if (WeaveVfx.MeteorBlast) MeteorImpactEffect = WeaveVfx.MeteorBlast;
            MeteorLandEffect = WeaveVfx.MeteorLand;
        }

        // --- Spell projectiles ---

        private static void BuildSpellProjectiles()
        {
            // The firebolt is the chassis for the tornado, meteor and wave, whose look comes only
            // from the borrowed ghosts. If it fails to load, BuildProjectile records those three
            // and returns null for each.
            GameObject firebolt = Load<GameObject>("RoR2/Base/Mage/MageFireboltBasic.prefab");

            // The ice bomb with its own ghost; ApplyCustomVfx may replace it.
            GameObject icicleTemplate = Load<GameObject>("RoR2/Base/Mage/MageIceBombProjectile.prefab");
            // Icicle is the only spell built with customMover false. Its ProjectileSimple stays
            // and its rigidbody stays non-kinematic, with only gravity turned off.
            IcicleProjectile = BuildProjectile("ElementalWeaveIcicle", icicleTemplate, GhostOf(icicleTemplate),
                false, typeof(Spells.IcicleFlight));

            GameObject spikeTemplate = Load<GameObject>("RoR2/Base/Mage/MageIcewallPillarProjectile.prefab");
            IceSpikeProjectile = BuildProjectile("ElementalWeaveIceSpike", spikeTemplate, GhostOf(spikeTemplate),
                true, typeof(Spells.IceSpike));

            // The Mage's lightning bomb with its ghost scaled up.
            GameObject bombTemplate = Load<GameObject>("RoR2/Base/Mage/MageLightningBombProjectile.prefab");
            // CloneGhost multiplies the ghost's scale, so (1,1,1) becomes (3,3,3) here. If the
            // ghost is missing, its name is recorded and the projectile keeps the template's
            // inherited ghost reference.
            GameObject vortexGhost = CloneGhost(GhostOf(bombTemplate), "ElementalWeaveVortexGhost", 3f);
            VortexProjectile = BuildProjectile("ElementalWeaveVortex", bombTemplate, vortexGhost, true, typeof(Spells.VortexCore));

            // The fire tornado's ghost, recolored and looping, on a firebolt chassis with the tornado's flight loop.
            GameObject tornado = Load<GameObject>("RoR2/Base/ElementalRings/FireTornado.prefab");
            GameObject tornadoGhost = CloneGhost(GhostOf(tornado), "ElementalWeaveTornadoGhost", 1.15f);
            if (tornadoGhost)
            {
                Recolor(tornadoGhost, Load<Texture>("RoR2/Base/Common/ColorRamps/texRampLightning2.png"), new Color(0.7f, 0.8f, 1f));
                // Any particle system on or under an object named InitialBurst is left as it was.
                LoopParticles(tornadoGhost, "InitialBurst");   // the initial burst stays one-shot
            }
            TornadoProjectile = BuildProjectile("ElementalWeaveTornado", firebolt, tornadoGhost,
                true, typeof(Spells.TornadoDrift));
            // The flight loop is read from FireTornado's controller even though the chassis is the
            // firebolt. If FireTornado failed to load, the loop is cleared instead.
            SetFlightLoop(TornadoProjectile, tornado);

            // Meteor: the Elder Lemurian fireball's ghost, enlarged.
            GameObject meteorTemplate = Load<GameObject>("RoR2/Base/LemurianBruiser/LemurianBigFireball.prefab");
            GameObject meteorGhost = CloneGhost(GhostOf(meteorTemplate), "ElementalWeaveMeteorGhost", 2.2f);
            MeteorProjectile = BuildProjectile("ElementalWeaveMeteor", firebolt, meteorGhost,
                true, typeof(Spells.MeteorRoll));
            SetFlightLoop(MeteorProjectile, meteorTemplate);

            // The sunder wave's ghost, scaled down, with no flight loop.
            GameObject waveTemplate = Load<GameObject>("RoR2/Base/Brother/BrotherSunderWave.prefab");
            GameObject waveGhost = CloneGhost(GhostOf(waveTemplate), "ElementalWeaveWaveGhost", 0.8f);
            WaveProjectile = BuildProjectile("ElementalWeaveWave", firebolt, waveGhost, true, typeof(Spells.WaveFront));
            // Passing null clears the flight loop inherited from the firebolt along with its start
            // sound.
            SetFlightLoop(WaveProjectile, null);

            BuildSunBeam();
        }

        /// <summary>The Captain's orbital probe with its own ghost; delay, radius and proc come from config.</summary>
        private static void BuildSunBeam()
        {
            GameObject template = Load<GameObject>("RoR2/Base/Captain/CaptainAirstrikeProjectile1.prefab");
            // A missing template leaves SunBeamProjectile null with only the Load entry recorded;
            // ApplyCustomVfx checks for that before reading its impact component.
            if (!template) return;

            SunBeamProjectile = PrefabAPI.InstantiateClone(template, "ElementalWeaveSunBeam");
            ProjectileController controller = SunBeamProjectile.GetComponent<ProjectileController>();
            GameObject ghost = GhostOf(template);
            if (ghost) SetGhostPrefab(controller, ghost);
            controller.procCoefficient = 1f;
            // Client-side prediction is off, as for the other spell projectiles built in
            // BuildProjectile.
            controller.allowPrediction = false;

            ProjectileImpactExplosion impact = SunBeamProjectile.GetComponent<ProjectileImpactExplosion>();
            if (impact)
            {
                // The impact explosion's lifetime is how long it waits before detonating, so Delay
                // sets the time from placement to blast. With falloff None, every target inside
                // Radius takes the same damage regardless of distance.
                impact.lifetime = WeaveConfig.SunBeam.Delay.Value;
                impact.blastRadius = WeaveConfig.SunBeam.Radius.Value;
                impact.blastDamageCoefficient = 1f;
                impact.blastProcCoefficient = WeaveConfig.SunBeam.Proc.Value;
                impact.falloffModel = RoR2.BlastAttack.FalloffModel.None;
            }
            ContentAddition.AddProjectile(SunBeamProjectile);
        }

        // --- Spell projectile building ---

        /// <summary>
        /// A spell clone: the template's geometry and authored ghost, with its gameplay components
        /// stripped down to a flying, hitting, self-destructing chassis that the behaviour then runs.
        /// </summary>
        private static GameObject BuildProjectile(string name, GameObject template, GameObject ghost,
            bool customMover, Type behaviour)
        {
            // A missing template records the name plus " template" and returns null. The behaviour
            // component is added after stripping, so StrippedTypes can never remove it; the Type
            // passed must be a Component type for AddComponent to accept it.
            if (!template) { missing.Add(name + " template"); return null; }
            GameObject projectile = PrefabAPI.InstantiateClone(template, name);
            StripBehaviours(projectile, customMover);
            // Every collider becomes a trigger.
            foreach (Collider collider in projectile.GetComponentsInChildren<Collider>(true)) collider.isTrigger = true;
            // A kinematic body ignores physics and is moved by setting its position; a
            // non-kinematic one keeps physics motion such as the velocity ProjectileSimple gives
            // it.
            Rigidbody rigidbody = projectile.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.useGravity = false;
                rigidbody.isKinematic = customMover;   // custom movers own the position
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (ghost) SetGhostPrefab(controller, ghost);
            controller.allowPrediction = false;
            // With every collider now a trigger, this keeps the controller from raising impacts on
            // trigger contact.
            controller.canImpactOnTrigger = false;
            controller.procCoefficient = 1f;
            projectile.AddComponent(behaviour);
            ContentAddition.AddProjectile(projectile);
            return projectile;
        }

        /// <summary>
        /// Matches by short type name, so a component with that name from any namespace is removed,
        /// including inactive ones. Each name re-queries the hierarchy, so components destroyed in
        /// earlier passes are not revisited. DestroyImmediate removes them at once, before the
        /// clone is registered.
        /// </summary>
        private static void StripBehaviours(GameObject root, bool removeSimple)
        {
            foreach (string typeName in StrippedTypes)
            {
                foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour && behaviour.GetType().Name == typeName) UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
            if (removeSimple) DestroyAll<ProjectileSimple>(root);
            foreach (CharacterController character in root.GetComponentsInChildren<CharacterController>(true))
                UnityEngine.Object.DestroyImmediate(character);
            // Detonator and hitbox children go too.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                // Destroying a child also destroys its descendants, which Unity then reports as
                // null later in the same array; the bool test skips them. The root itself is never
                // removed.
                if (!child || child == root.transform) continue;
                if (child.name == "ProximityDetonator" || child.name == "HitBox" || child.name == "Hitbox")
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>The ghost prefab referenced by a template projectile's controller, directly or by address.</summary>
        internal static GameObject GhostOf(GameObject projectile)
        {
            // A direct ghostPrefab wins over the address. A failed address load records the
            // projectile name plus " ghost (" and the exception type. No controller, or no valid
            // address, returns null without recording anything.
            ProjectileController controller = projectile ? projectile.GetComponent<ProjectileController>() : null;
            if (!controller) return null;
            if (controller.ghostPrefab) return controller.ghostPrefab;
            if (controller.ghostPrefabAddress != null && controller.ghostPrefabAddress.RuntimeKeyIsValid())
            {
                try { return Addressables.LoadAssetAsync<GameObject>(controller.ghostPrefabAddress.RuntimeKey).WaitForCompletion(); }
                catch (Exception ex) { missing.Add(projectile.name + " ghost (" + ex.GetType().Name + ")"); }
            }
            return null;
        }

        internal static void SetGhostPrefab(ProjectileController controller, GameObject ghost)
        {
            // Because GhostOf checks ghostPrefab before the address, a projectile passed through
            // here reports this ghost from then on.
            controller.ghostPrefab = ghost;
            controller.ghostPrefabAddress = new AssetReferenceT<GameObject>(""); // clear the inherited vanilla reference
        }

        private static GameObject CloneGhost(GameObject ghost, string name, float scale)
        {
            // A missing ghost records the name and returns null. Scale multiplies per axis, so
            // (0.5,0.5,0.5) with 2.2 becomes (1.1,1.1,1.1). Children are removed by name alone,
            // whatever components they carry.
            if (!ghost) { missing.Add(name); return null; }
            GameObject clone = PrefabAPI.InstantiateClone(ghost, name, false);
            clone.transform.localScale = ghost.transform.localScale * scale;
            // A swollen ghost's Hitbox child is tuned for the original scale.
            foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "Hitbox" || child.name == "HitBox") UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            return clone;
        }

        private static void SetFlightLoop(GameObject projectile, GameObject source)
        {
            // Does nothing for a null projectile. A null source, or one without a controller, sets
            // the loop field to null and clears what the chassis carried.
            if (!projectile) return;
            ProjectileController ours = projectile.GetComponent<ProjectileController>();
            ProjectileController from = source ? source.GetComponent<ProjectileController>() : null;
            FlightSoundLoopField?.SetValue(ours, from ? FlightSoundLoopField.GetValue(from) : null);
            ours.startSound = "";   // no start sound on top of the loop
        }

        private static void DestroyAll<T>(GameObject root) where T : Component
        {
            // The true argument includes inactive children, and each match is destroyed
            // immediately rather than at frame end.
            foreach (T component in root.GetComponentsInChildren<T>(true)) UnityEngine.Object.DestroyImmediate(component);
        }

        /// <summary>The prefab if every material slot has a working shader, otherwise null.</summary>
        private static GameObject Renderable(GameObject prefab)
        {
            // The first broken slot rejects the whole prefab and records its name plus "
            // materials" once. An unsupported shader and Unity's internal error shader both count
            // as broken. An empty slot counts only on non-particle renderers.
            if (!prefab) return null;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    // Particle renderers may legitimately leave a slot empty.
                    if (renderer is ParticleSystemRenderer && !material) continue;
                    if (!material || !material.shader || !material.shader.isSupported
                        || material.shader.name == "Hidden/InternalErrorShader")
                    {
                        missing.Add(prefab.name + " materials");
                        return null;
                    }
                }
            }
            return prefab;
        }

        /// <summary>Tints copies of every material and every light, remapping to the ramp where the
        /// material supports it.</summary>
        private static void Recolor(GameObject root, Texture ramp, Color tint)
        {
            // sharedMaterials returns a new array, and each entry is replaced by a fresh Material
            // copy before the array is written back, so the source assets' materials stay
            // unchanged. _TintColor is preferred over _Color, and alpha is kept: old
            // (0.2,0.3,0.4,0.8) with tint (0.7,0.8,1) gives (0.7,0.8,1,0.8).
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i]) continue;
                    Material copy = new Material(materials[i]);
                    if (ramp && copy.HasProperty("_RemapTex")) copy.SetTexture("_RemapTex", ramp);
                    if (copy.HasProperty("_TintColor"))
                    {
                        Color old = copy.GetColor("_TintColor");
                        copy.SetColor("_TintColor", new Color(tint.r, tint.g, tint.b, old.a));
                    }
                    else if (copy.HasProperty("_Color"))
                    {
                        Color old = copy.GetColor("_Color");
                        copy.SetColor("_Color", new Color(tint.r, tint.g, tint.b, old.a));
                    }
                    // Colour times float scales all four channels, so a tint of (1,0.5,0,1) gives
                    // an emission of (0.6,0.3,0,0.6).
                    if (copy.HasProperty("_EmColor")) copy.SetColor("_EmColor", tint * 0.6f);
                    materials[i] = copy;
                }
                renderer.sharedMaterials = materials;
            }
            // Every light, inactive ones included, takes the full tint with no scaling.
            foreach (Light light in root.GetComponentsInChildren<Light>(true)) light.color = tint;
        }

        /// <summary>Makes every particle system loop, except those under <paramref name="skipBranch"/>.</summary>
        private static void LoopParticles(GameObject root, string skipBranch)
        {
            // The walk climbs from each system's own object up to, but not including, the root.
            // Root/InitialBurst/Sparks is skipped, while Root/Swirl is set to loop.
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                bool skipped = false;
                for (Transform node = particles.transform; node && node != root.transform; node = node.parent)
                {
                    if (node.name == skipBranch) { skipped = true; break; }
                }
                if (!skipped)
                {
                    // MainModule is a struct whose setters write through to the particle system,
                    // so setting loop on this local copy takes effect.
                    ParticleSystem.MainModule main = particles.main;
                    main.loop = true;
                }
            }
        }
    }
}
