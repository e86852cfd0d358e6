// Stand-in for the game's addressable content: the Mage body and its skill families, the bolt state
// configurations, the projectile templates, the Wisp master and the stage's bodies are built with the
// components the mod's jobs touch; every other address the mod loads is a blank placeholder of its type.
using System;
using System.Collections.Generic;
using EntityStates;
using EntityStates.Mage;
using EntityStates.Mage.Weapon;
using HG.GeneralSerializer;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    /// <summary>
    /// Registers a builder under each Addressables key, so an asset is created only when it is
    /// first loaded and then handed out again. Characters are built as prefabs with a trigger
    /// capsule, base stats, a "Body" and a "Weapon" state machine, a model child and one hurtbox
    /// the same size as the capsule. The Mage adds four skill slots, filled from the families, and
    /// each family loads its default skill through this same catalog, so Fill must run before any
    /// of these keys is loaded. Unlike the game's content, which comes from asset bundles,
    /// everything here is built in code with no meshes, animation or real visuals.
    /// </summary>
    public static class Catalog
    {
        public const int BodyLayer = 8;
        private static bool filled;

        /// <summary>Fills the Addressables catalog; assets are built on first load.</summary>
        public static void Fill()
        {
            if (filled) return;
            filled = true;
            var c = Addressables.Catalog;
            const string mage = "RoR2/Base/Mage/";
            c[mage + "MageBody.prefab"] = () => MageBody();
            foreach (var slot in new[] { "Primary", "Secondary", "Utility", "Special" })
            {
                string s = slot;
                c[mage + "MageBody" + s + "Family.asset"] = () => Family(s);
            }
            c[mage + "EntityStates.Mage.Weapon.FireFireBolt.asset"] = () => BoltConfig("Fire", "Play_mage_m1_shoot", "1.3");
            c[mage + "EntityStates.Mage.Weapon.FireLightningBolt.asset"] = () => BoltConfig("Lightning", "Play_mage_m1_cast_lightning", "1");
            c[mage + "MageFireboltBasic.prefab"] = () => Bolt("Fire");
            c[mage + "MageLightningboltBasic.prefab"] = () => Bolt("Lightning");
            c[mage + "MageIceBombProjectile.prefab"] = () => Projectile("MageIceBombProjectile", 60f, null);
            c[mage + "MageIcewallPillarProjectile.prefab"] = () => Projectile("MageIcewallPillarProjectile", 0f, null);
            c[mage + "MageLightningBombProjectile.prefab"] = () => Projectile("MageLightningBombProjectile", 40f, Blank(mage + "MageLightningBombExplosion.prefab"));
            c["RoR2/Base/ElementalRings/FireTornado.prefab"] = () => Projectile("FireTornado", 0f, null, "RoR2/Base/ElementalRings/FireTornadoGhost.prefab", "Play_item_proc_fireRingTornado_start");
            c["RoR2/Base/ElementalRings/FireTornadoGhost.prefab"] = () => Ghost("FireTornadoGhost");
            c["RoR2/Base/LemurianBruiser/LemurianBigFireball.prefab"] = () => Projectile("LemurianBigFireball", 50f, null, null, "Play_lemurianBruiser_m1_fly_loop");
            c["RoR2/Base/Brother/BrotherSunderWave.prefab"] = () => Projectile("BrotherSunderWave", 40f, null);
            c["RoR2/Base/Captain/CaptainAirstrikeProjectile1.prefab"] = () => Airstrike();
            c["RoR2/Base/Wisp/WispMaster.prefab"] = () => Master("WispMaster", Character("WispBody", 35f, 3.5f, HullClassification.Human, false, false));
            c["RoR2/Base/Lemurian/LemurianBody.prefab"] = () => Character("LemurianBody", 80f, 11f, HullClassification.Human, true, false);
            c["RoR2/Base/Golem/GolemBody.prefab"] = () => Character("GolemBody", 480f, 20f, HullClassification.Golem, true, false);
            c["RoR2/Base/Titan/TitanBody.prefab"] = () => Character("TitanBody", 2100f, 40f, HullClassification.BeetleQueen, true, true);
            c["RoR2/Base/Commando/CommandoBody.prefab"] = () => Character("CommandoBody", 110f, 12f, HullClassification.Human, true, false);

            foreach (var key in new[] { "MageBodyIceBomb", "MageBodyWall", "MageBodyNovaBomb", "MageBodyFlyUp" })
                c[mage + key + ".asset"] = () => Skill(key, typeof(Idle), "Weapon");
            foreach (var key in new[] { "RoR2/Base/Bandit2/ThrowSmokebomb.asset", "RoR2/Base/Merc/MercBodyWhirlwind.asset", "RoR2/Base/Engi/EngiBodyPlaceTurret.asset",
                                        "RoR2/Base/Captain/PrepAirstrike.asset", "RoR2/Base/Treebot/TreebotBodySonicBoom.asset", "RoR2/Base/Huntress/HuntressBodyBlink.asset" })
                c[key] = () => Skill(Name(key), typeof(Idle), "Weapon");
            c["RoR2/Base/Meteor/Meteor.asset"] = () => Named(ScriptableObject.CreateInstance<EquipmentDef>(), "Meteor", e => e.pickupIconSprite = Icon("texMeteorIcon"));
            c["RoR2/Base/EnergizedOnEquipmentUse/bdEnergized.asset"] = () => Named(ScriptableObject.CreateInstance<BuffDef>(), "bdEnergized", b => b.iconSprite = Icon("texBuffEnergized"));
            c["RoR2/Base/Huntress/EntityStates.Huntress.BlinkState.asset"] = () => Config(("beginSoundString", "Play_huntress_shift_start", null), ("endSoundString", "Play_huntress_shift_end", null));
            c["RoR2/Base/Huntress/matHuntressFlashBright.mat"] = () => FlashMaterial();
            foreach (var ramp in new[] { "texRampGalaxy", "texRampIce", "texRampLightning2", "texRampMageFire" })
            {
                string r = ramp;
                c["RoR2/Base/Common/ColorRamps/" + r + ".png"] = () => new Texture2D(256, 8) { name = r };
            }
            foreach (var fx in new[] { "RoR2/Base/Common/VFX/OmniImpactVFXFrozen.prefab", "RoR2/Base/Common/VFX/OmniImpactVFXLightning.prefab",
                                       "RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab", "RoR2/Base/Mage/MageIceExplosion.prefab",
                                       "RoR2/Base/Mage/OmniImpactVFXLightningMage.prefab", "RoR2/Base/Meteor/MeteorStrikeImpact.prefab",
                                       "RoR2/Base/WarCryOnMultiKill/WarCryEffect.prefab", "RoR2/Base/Huntress/HuntressBlinkEffect.prefab",
                                       "RoR2/Base/Mage/MuzzleflashMageIceLarge.prefab", "RoR2/Junk/Mage/MageIceBoltGhost.prefab" })
                c[fx] = () => Blank(fx);

            PrepWall.areaIndicatorPrefab = Blank("PrepWallAreaIndicator");
            PrepWall.goodCrosshairPrefab = Blank("PrepWallGoodCrosshair");
            PrepWall.badCrosshairPrefab = Blank("PrepWallBadCrosshair");
            EntityStates.Bandit2.StealthMode.smokeBombEffectPrefab = Blank("Bandit2SmokeBomb");

            var en = Language.Table("en");
            en["MAGE_PASSIVE_NAME"] = "Environment Suit";
            en["MAGE_PASSIVE_DESCRIPTION"] = "Holding the Jump key causes the Artificer to hover in the air.";
            en["KEYWORD_IGNITE"] = "Ignite: deal damage over time.";
            en["KEYWORD_AGILE"] = "Agile: the skill can be used while sprinting.";
            en["LOGBOOK_HOVER_DESCRIPTION_FORMAT"] = "<color=#{2}>{0}</color>\n{1}";
            foreach (var slot in new[] { "PRIMARY", "SECONDARY", "UTILITY", "SPECIAL", "MISC" })
                en["LOADOUT_SKILL_" + slot] = slot[0] + slot.Substring(1).ToLowerInvariant();
        }

        private static string Name(string key) => key.Substring(key.LastIndexOf('/') + 1).Split('.')[0];

        private static T Named<T>(T asset, string name, Action<T> setup) where T : UnityEngine.Object
        {
            asset.name = name;
            setup(asset);
            return asset;
        }

        private static Sprite Icon(string name)
            => Named(Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f), name, s => { });

        /// <summary>A blank placeholder prefab with no content.</summary>
        public static GameObject Blank(string key)
        {
            using (World.PrefabScope()) return new GameObject(Name(key));
        }

        private static GameObject Ghost(string name)
        {
            using (World.PrefabScope())
            {
                var go = new GameObject(name);
                go.AddComponent<ProjectileGhostController>();
                go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) };
                return go;
            }
        }

        private static Material FlashMaterial()
        {
            var m = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matHuntressFlashBright" };
            m.Declare("_TintColor", new Color(0.6f, 0.9f, 1f, 0.8f));
            m.Declare("_RemapTex", null);
            return m;
        }

        private static SkillDef Skill(string name, Type state, string machine, SkillDef def = null)
        {
            def = def ?? ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = name;
            def.skillNameToken = name.ToUpperInvariant() + "_NAME";
            def.skillDescriptionToken = name.ToUpperInvariant() + "_DESCRIPTION";
            def.icon = Icon("tex" + name + "Icon");
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            // Every skill built here gets the same five-second cooldown, whatever that skill's
            // cooldown is in the game; only the primary below overrides it.
            def.baseRechargeInterval = 5f;
            return def;
        }

        private static readonly Dictionary<string, SkillFamily> families = new Dictionary<string, SkillFamily>();

        /// <summary>The Mage's skill family of a slot, with its one vanilla variant.</summary>
        private static SkillFamily Family(string slot)
        {
            // Each family here holds one variant, while in the game the Mage's primary family also
            // offers the lightning bolt.
            if (families.TryGetValue(slot, out var family)) return family;
            SkillDef vanilla;
            if (slot == "Primary")
            {
                vanilla = Skill("MageBodyFireFirebolt", typeof(FireFireBolt), "Weapon", ScriptableObject.CreateInstance<SteppedSkillDef>());
                vanilla.baseRechargeInterval = 1.3f;
                vanilla.baseMaxStock = 4;
                vanilla.interruptPriority = InterruptPriority.Any;
            }
            else vanilla = (SkillDef)Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/Mage/" + (slot == "Secondary" ? "MageBodyNovaBomb" : slot == "Utility" ? "MageBodyWall" : "MageBodyFlyUp") + ".asset").WaitForCompletion();
            family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "MageBody" + slot + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = vanilla, viewableNode = new ViewablesCatalog.Node(vanilla.skillNameToken, false, null) } };
            return families[slot] = family;
        }

        private static EntityStateConfiguration Config(params (string field, string text, UnityEngine.Object obj)[] fields)
        {
            var esc = ScriptableObject.CreateInstance<EntityStateConfiguration>();
            esc.serializedFieldsCollection.serializedFields = Array.ConvertAll(fields, f => new SerializedField
            {
                fieldName = f.field,
                fieldValue = new SerializedValue { stringValue = f.text, objectValue = f.obj },
            });
            return esc;
        }

        private static EntityStateConfiguration BoltConfig(string element, string sound, string pitch)
            => Config(("projectilePrefab", null, Load<GameObject>("RoR2/Base/Mage/Mage" + element + "boltBasic.prefab")),
                      ("muzzleflashEffectPrefab", null, Blank("MuzzleflashMage" + element)),
                      ("attackSoundString", sound, null),
                      ("attackSoundPitch", pitch, null));

        private static T Load<T>(string key) where T : UnityEngine.Object => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        /// <summary>A projectile template: controller with its ghost, damage, team, mover, rigidbody and collider.</summary>
        private static GameObject Projectile(string name, float speed, GameObject impactEffect, string ghostAddress = null, string loopSound = null)
        {
            using (World.PrefabScope())
            {
                var go = new GameObject(name) { layer = LayerIndex.projectile.intVal };
                var controller = go.AddComponent<ProjectileController>();
                if (ghostAddress != null) controller.ghostPrefabAddress = new AssetReferenceT<GameObject>(ghostAddress);
                else controller.ghostPrefab = Ghost(name + "Ghost");
                controller.startSound = "Play_" + name + "_start";
                if (loopSound != null)
                {
                    var loop = ScriptableObject.CreateInstance<LoopSoundDef>();
                    loop.startSoundName = loopSound;
                    loop.stopSoundName = loopSound.Replace("Play_", "Stop_");
                    typeof(ProjectileController).GetField("flightSoundLoop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .SetValue(controller, loop);
                }
                go.AddComponent<ProjectileDamage>();
                go.AddComponent<TeamFilter>();
                if (speed > 0f)
                {
                    var simple = go.AddComponent<ProjectileSimple>();
                    simple.desiredForwardSpeed = speed;
                    simple.lifetime = 4f;
                }
                go.AddComponent<Rigidbody>();
                go.AddComponent<SphereCollider>().radius = 0.3f;
                if (impactEffect)
                {
                    var impact = go.AddComponent<ProjectileImpactExplosion>();
                    impact.impactEffect = impactEffect;
                    impact.blastRadius = 2.5f;
                }
                return go;
            }
        }

        private static GameObject Bolt(string element)
            => Projectile("Mage" + element + "boltBasic", 80f, Blank("Mage" + element + "boltImpact"));

        private static GameObject Airstrike()
        {
            var go = Projectile("CaptainAirstrikeProjectile1", 0f, Blank("CaptainAirstrikeImpact"));
            var impact = go.GetComponent<ProjectileImpactExplosion>();
            impact.lifetime = 1f;
            impact.blastRadius = 8f;
            return go;
        }

        private static GameObject Master(string name, GameObject body)
        {
            using (World.PrefabScope())
            {
                var go = new GameObject(name);
                go.AddComponent<Inventory>();
                go.AddComponent<CharacterMaster>().bodyPrefab = body;
                return go;
            }
        }

        /// <summary>A character: body with stats, health, team, input, motor (when it walks), machines, model and hurtbox.</summary>
        public static GameObject Character(string name, float health, float damage, HullClassification hull, bool walks, bool boss)
        {
            using (World.PrefabScope())
            {
                var go = new GameObject(name) { layer = BodyLayer };
                var capsule = go.AddComponent<CapsuleCollider>();
                capsule.radius = hull == HullClassification.Human ? 0.5f : hull == HullClassification.Golem ? 1.2f : 3f;
                capsule.height = hull == HullClassification.Human ? 2f : hull == HullClassification.Golem ? 4f : 9f;
                capsule.isTrigger = true;
                var body = go.AddComponent<CharacterBody>();
                body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
                body.baseMaxHealth = health;
                body.levelMaxHealth = health * 0.3f;
                body.baseDamage = damage;
                body.levelDamage = damage * 0.2f;
                body.hullClassification = hull;
                body.isChampion = boss;
                body.isBoss = boss;
                var hc = go.AddComponent<HealthComponent>();
                go.AddComponent<TeamComponent>();
                go.AddComponent<InputBankTest>();
                if (walks) go.AddComponent<CharacterMotor>();
                go.AddComponent<CharacterDirection>();
                go.AddComponent<SkillLocator>();
                go.AddComponent<SetStateOnHurt>().canBeStunned = !boss;
                Machine(go, "Body", typeof(GenericCharacterMain));
                Machine(go, "Weapon", typeof(Idle));

                var model = new GameObject("mdl" + name.Replace("Body", ""));
                model.transform.SetParent(go.transform, false);
                go.AddComponent<ModelLocator>().modelTransform = model.transform;
                model.AddComponent<CharacterModel>().body = body;
                model.AddComponent<ChildLocator>();
                model.AddComponent<SkinnedMeshRenderer>();
                var group = model.AddComponent<HurtBoxGroup>();
                var boxObject = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
                boxObject.transform.SetParent(model.transform, false);
                var boxCollider = boxObject.AddComponent<CapsuleCollider>();
                boxCollider.radius = capsule.radius;
                boxCollider.height = capsule.height;
                var box = boxObject.AddComponent<HurtBox>();
                box.healthComponent = hc;
                group.hurtBoxes = new[] { box };
                group.mainHurtBox = box;
                body.mainHurtBox = box;
                return go;
            }
        }

        private static void Machine(GameObject go, string name, Type main)
        {
            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(main);
        }

        /// <summary>The Mage: four skill slots on the Mage families, the Environment Suit passive, hands and jet.</summary>
        private static GameObject MageBody()
        {
            var go = Character("MageBody", 110f, 12f, HullClassification.Human, true, false);
            using (World.PrefabScope())
            {
                var body = go.GetComponent<CharacterBody>();
                body.baseNameToken = "MAGE_BODY_NAME";
                EntityStateMachine.FindByCustomName(go, "Body").initialStateType = new SerializableEntityStateType(typeof(MageCharacterMain));
                EntityStateMachine.FindByCustomName(go, "Body").mainStateType = new SerializableEntityStateType(typeof(MageCharacterMain));
                var locator = go.GetComponent<SkillLocator>();
                var field = typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                GenericSkill Slot(string slot)
                {
                    var skill = go.AddComponent<GenericSkill>();
                    skill.skillName = slot;
                    field.SetValue(skill, Load<SkillFamily>("RoR2/Base/Mage/MageBody" + slot + "Family.asset"));
                    return skill;
                }
                locator.primary = Slot("Primary");
                locator.secondary = Slot("Secondary");
                locator.utility = Slot("Utility");
                locator.special = Slot("Special");
                locator.passiveSkill = new SkillLocator.PassiveSkill
                {
                    enabled = true,
                    skillNameToken = "MAGE_PASSIVE_NAME",
                    skillDescriptionToken = "MAGE_PASSIVE_DESCRIPTION",
                    icon = Icon("texMagePassiveIcon"),
                };
                var model = go.GetComponent<ModelLocator>().modelTransform;
                foreach (var child in new[] { "MuzzleLeft", "MuzzleRight", "JetOn" })
                {
                    var t = new GameObject(child).transform;
                    t.SetParent(model, false);
                    t.localPosition = child == "MuzzleLeft" ? new Vector3(-0.4f, 0.3f, 0.3f) : child == "MuzzleRight" ? new Vector3(0.4f, 0.3f, 0.3f) : new Vector3(0f, 0.3f, -0.35f);
                }
                BodyCatalog.Register(go);
            }
            return go;
        }
    }
}
