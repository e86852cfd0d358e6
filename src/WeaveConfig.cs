/*
 * Binds every tuning value of the mod to a BepInEx ConfigFile and publishes each entry as a static
 * field, grouped in nested static classes by config section. Bind must run once before any field
 * is read, because every field stays null until its B call assigns it. B passes each key, default
 * and description to the file, which yields the stored value when the key is present and the
 * default otherwise. Once everything is bound, Bind hands off to Migrate, which compares the
 * stored ConfigVersion with CurrentVersion. It replaces listed values still equal to an older
 * default and then writes the current version back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ElementalWeave
{
    // All tuning lives here: the general sections first, then one section per spell.
    internal static class WeaveConfig
    {
        /// <summary>
        /// Set by Bind and read by B for every entry, so the assignment at the top of Bind has to
        /// stay ahead of the first B call, or B would dereference null.
        /// </summary>
        static ConfigFile file;

        // Version of this file's defaults scheme. When it grows, later defaults get moved and
        // ConfigVersion is bumped (Migrate): a value still equal to the OLD default is replaced by the
        // new default; a value the player changed by hand is left alone. Every bump therefore needs an
        // entry in Migrate().
        const int CurrentVersion = 2;

        /// <summary>
        /// Works in three stages: store the file, bind every entry into its group's static field,
        /// then call Migrate last. The section string passed with each key decides where the entry
        /// lives, and nothing checks that it matches the nested class owning the field. Keep each
        /// field bound under its own group's Section constant.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            file = config;

            // Local aliases like this only shorten the calls below. The actual section text comes
            // from the nested class constant, so both the lookup and the written header follow
            // that constant.
            const string gen = General.Section;
            // B infers T from the default literal, here bool, which is what lets the result assign
            // to ConfigEntry<bool>. A default of the wrong type for the field does not compile.
            General.AutoCastWithoutWeavePrimary = B(gen, "AutoCastWithoutWeavePrimary", true,
                "Если на ЛКМ стоит обычная атака Artificer (не «Стихийный заряд»), заклинание кастуется само, как только собрана третья сфера. Так сферы можно брать и со штатными атаками.");
            General.RequireFreshClick = B(gen, "RequireFreshClick", true,
                "Каст с ЛКМ только по новому нажатию: удержание ЛКМ продолжает стрелять и не тратит сферы случайно.");
            // The f suffix matters for the same reason: 0.35 without it would make T double, and
            // the result would not assign to ConfigEntry<float>.
            General.CastDuration = B(gen, "CastDuration", 0.35f, "Длительность анимации каста, с (делится на скорость атаки).");
            General.MiniBossesByHull = B(gen, "MiniBossesByHull", true,
                "Считать мини-боссами всех крупных врагов (hull Golem и больше: големы, старшие лемурианы, бронзонги и т.д.). Их, как и боссов, не тянет, не толкает и не оглушает.");
            General.OrbScale = B(gen, "OrbScale", 0.5f, "Размер кружащих сфер (множитель к призраку плазменного заряда Artificer).");
            General.OrbRadius = B(gen, "OrbRadius", 0.9f, "Радиус орбиты сфер вокруг персонажа, м.");
            General.OrbSpinSpeed = B(gen, "OrbSpinSpeed", 140f, "Скорость вращения сфер, градусов в секунду.");
            General.ShowHud = B(gen, "ShowHud", true, "Показывать панель сфер, собранного заклинания и откатов над панелью навыков.");
            // The default of 0 is what sends a brand-new file, or one saved before this key
            // existed, through Migrate once. For a new file every entry already holds its new
            // default, none of which equals the listed old values, so nothing moves and only the
            // version is written.
            General.ConfigVersion = B(gen, "ConfigVersion", 0,
                "Служебное: версия этого файла настроек. Не меняйте — по ней мод переносит старые значения по умолчанию на новые.");

            const string keys = Keys.Section;
            // KeyboardShortcut.Empty makes T KeyboardShortcut, so the entry stores a shortcut, not
            // a string. An unset key therefore reads back as the empty shortcut.
            Keys.IceOrb = B(keys, "IceOrbKey", KeyboardShortcut.Empty,
                "Своя клавиша сферы льда. Пусто — сфера на клавише своего слота (ПКМ). Игровые настройки управления не меняются: клавиша работает только для сферы, у других выживших слот остаётся на прежней кнопке. Если клавиша задана, игровая кнопка слота сферу больше не вызывает. Примеры: Q, E, Alpha1, Mouse3 (боковая кнопка мыши), LeftAlt.");
            Keys.LightningOrb = B(keys, "LightningOrbKey", KeyboardShortcut.Empty, "Своя клавиша сферы молнии. Пусто — клавиша слота (Shift).");
            Keys.FireOrb = B(keys, "FireOrbKey", KeyboardShortcut.Empty, "Своя клавиша сферы огня. Пусто — клавиша слота (R).");
            Keys.GamepadUsesSlotButtons = B(keys, "GamepadUsesSlotButtons", true,
                "На геймпаде сферы остаются на кнопках слотов, даже если для клавиатуры заданы свои клавиши.");

            // Sections are bound in the order General, Keys, Teleport, Cast, Mana and so on, not
            // in the order of their numeric prefixes. The prefix strings, not the call order,
            // carry the numbering.
            const string teleport = Teleport.Section;
            Teleport.Cooldown = B(teleport, "Cooldown", 10f,
                "Откат телепорта, с. Сокращается предметами, ускоряющими все навыки (Alien Head, Purity, Brainstalks...).");
            Teleport.Distance = B(teleport, "Distance", 22f,
                "Максимальная дальность телепорта, м (до точки под прицелом или на эту дальность в сторону прицела).");
            Teleport.TravelTime = B(teleport, "TravelTime", 0.12f,
                "Сколько длится сам перенос, с (персонаж невидим и неуязвим).");
            Teleport.ExitSpeed = B(teleport, "ExitSpeed", 6f,
                "Скорость после телепорта в сторону переноса, м/с. Падение при этом гасится.");
            Teleport.KeepHover = B(teleport, "KeepHover", false,
                "Оставить штатное парение ENV Suit вместе с телепортом (по умолчанию телепорт заменяет парение).");
            Teleport.ExtraJumpsFirst = B(teleport, "ExtraJumpsFirst", false,
                "Сначала тратить дополнительные прыжки (Hopoo Feather и т.п.), и только потом телепортироваться. По умолчанию прыжок в воздухе сразу телепортирует, а прыжки тратятся, пока телепорт на откате.");
            Teleport.ShowHudIcon = B(teleport, "ShowHudIcon", true, "Показывать иконку телепорта с откатом рядом с панелью навыков.");

            const string cast = Cast.Section;
            // Only one entry lives in this section. It is bound with the same float default
            // pattern as the rest.
            Cast.GlobalDelay = B(cast, "GlobalDelay", 0.5f,
                "Общая задержка между любыми двумя кастами заклинаний, с.");

            const string mana = Mana.Section;
            Mana.Enabled = B(mana, "Enabled", false,
                "Включить ресурс «мана» с полоской в HUD. Выключено по умолчанию: в RoR2 заклинания и так ограничены откатами, а мана с фиксированной регенерацией не масштабируется предметами (см. README).");
            Mana.Max = B(mana, "Max", 100f, "Максимум маны.");
            Mana.Regen = B(mana, "Regen", 5f, "Восстановление маны в секунду.");

            const string bolt = Bolt.Section;
            Bolt.Damage = B(bolt, "Damage", 1.6f, "Урон заряда с рук (1.6 = 160%).");
            Bolt.Proc = B(bolt, "ProcCoefficient", 1f, "Proc coefficient заряда (и его взрыва).");
            Bolt.Duration = B(bolt, "BaseDuration", 0.55f, "Время одного выстрела, с (делится на скорость атаки). 0.55 = ~1.8 выстрела в секунду.");
            // The default is an enum member, so T becomes BoltElementMode and the entry holds that
            // enum type, not an int or a string.
            Bolt.ElementMode = B(bolt, "ElementMode", BoltElementMode.Cycle,
                "Стихия заряда. Cycle: огонь → молния → лёд по кругу (в RoR2 нет стихийных статов урона). DominantOrb: стихия, сфер которой сейчас больше всего (при равенстве — по кругу).");

            const string ice = IceOrb.Section;
            // The orb sections bind here; the values are stored in IceOrb, LightningOrb and FireOrb.
            IceOrb.Cooldown = B(ice, "Cooldown", 0.25f,
                "Откат вызова сферы льда, с. Сфера урона не наносит, только копится (максимум 3, новая вытесняет самую старую).");
            const string lightning = LightningOrb.Section;
            LightningOrb.Cooldown = B(lightning, "Cooldown", 0.25f, "Откат вызова сферы молнии, с.");
            const string fire = FireOrb.Section;
            FireOrb.Cooldown = B(fire, "Cooldown", 0.25f, "Откат вызова сферы огня, с.");

            // The ten spell sections follow one pattern: Cooldown and ManaCost first, then
            // spell-specific values. Migrate reaches the Cooldown entry of every one of these ten
            // groups, so a new spell group needs no Migrate entry unless a default moves later.
            const string s1 = Icicle.Section;
            Icicle.Cooldown = B(s1, "Cooldown", 5f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            Icicle.ManaCost = B(s1, "ManaCost", 18f, "Стоимость в мане (если мана включена).");
            Icicle.Damage = B(s1, "Damage", 5f, "Урон каждому врагу на пути (5 = 500%).");
            Icicle.Proc = B(s1, "ProcCoefficient", 1f, "Proc coefficient попадания.");
            Icicle.Speed = B(s1, "Speed", 90f, "Скорость сосульки, м/с.");
            Icicle.Range = B(s1, "Range", 90f, "Дальность полёта, м.");
            Icicle.Radius = B(s1, "Radius", 1.2f, "Толщина сосульки для попаданий, м.");
            Icicle.StunDuration = B(s1, "StunDuration", 1.5f, "Оглушение обычных врагов, с (штатное оглушение; боссов и мини-боссов не оглушает).");

            const string s2 = Vanish.Section;
            Vanish.Cooldown = B(s2, "Cooldown", 18f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            Vanish.ManaCost = B(s2, "ManaCost", 32f, "Стоимость в мане.");
            Vanish.Duration = B(s2, "Duration", 3f, "Длительность невидимости (штатная маскировка Cloak), с.");
            Vanish.Radius = B(s2, "Radius", 10f, "Радиус горения вокруг игрока, м.");
            Vanish.TickInterval = B(s2, "TickInterval", 0.5f, "Период тиков горения, с.");
            Vanish.TickDamage = B(s2, "TickDamage", 0.6f, "Урон за тик (0.6 = 60%). Каждый тик ещё и поджигает (штатный Burn, +50% урона со временем).");
            Vanish.TickProc = B(s2, "TickProcCoefficient", 0.3f, "Proc coefficient периодического тика.");
            Vanish.CloakSpeed = B(s2, "CloakSpeed", false, "Дополнительно давать штатный бафф скорости невидимости (CloakSpeed, как у Old War Stealthkit).");

            const string s3 = IceWall.Section;
            IceWall.Cooldown = B(s3, "Cooldown", 15f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            IceWall.ManaCost = B(s3, "ManaCost", 28f, "Стоимость в мане.");
            IceWall.Duration = B(s3, "Duration", 5f, "Время жизни стены, с.");
            // An int default makes this ConfigEntry<int>. Its entry in Migrate therefore has to
            // give the old default as the int 7, not 7f.
            IceWall.SpikeCount = B(s3, "SpikeCount", 11, "Число ледяных шпилей в ряду (кристаллы разной формы, стоят вплотную).");
            IceWall.Distance = B(s3, "Distance", 7f, "Расстояние от игрока до стены, м.");
            IceWall.Spacing = B(s3, "Spacing", 1.45f, "Расстояние между шпилями, м.");
            IceWall.SpikeRadius = B(s3, "SpikeRadius", 2.6f, "Радиус действия шпиля (толчок и гашение снарядов), м.");
            IceWall.SpawnDamage = B(s3, "SpawnDamage", 3f, "Урон при появлении стены, один раз каждому врагу (3 = 300%).");
            IceWall.Proc = B(s3, "ProcCoefficient", 0.8f, "Proc coefficient урона при появлении (урон по площади).");
            IceWall.PushSpeed = B(s3, "PushSpeed", 14f, "Скорость, с которой шпили выталкивают врагов, м/с.");
            IceWall.EraseProjectiles = B(s3, "EraseEnemyProjectiles", true, "Гасить вражеские снаряды, влетающие в шпили.");
            IceWall.AimPlacement = B(s3, "AimPlacement", true,
                "Выбирать место стены, как у Snapfreeze: удерживайте кнопку каста — на земле видна разметка стены, отпустите — стена встаёт там. Если место не годится (небо, крутой склон, слишком далеко), каст отменяется, сферы остаются. Выключено — стена сразу встаёт перед игроком на Distance м.");
            // A float default of 0f, not 0, is needed here, since the literal 0 would infer int
            // and not assign to the float field.
            IceWall.MaxDistance = B(s3, "MaxDistance", 0f,
                "Максимальная дальность выбора места, м. 0 — как у Snapfreeze.");
            IceWall.AimDuration = B(s3, "AimDuration", 0.3f,
                "Минимальное время прицеливания, с (делится на скорость атаки). Короткое нажатие ставит стену после него.");
            IceWall.BreakSpread = B(s3, "BreakSpread", 1.2f,
                "Шпили ломаются не разом: разброс момента разрушения, с (случайный порядок в этом окне после Duration).");

            const string s4 = Vortex.Section;
            Vortex.Cooldown = B(s4, "Cooldown", 15f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            Vortex.ManaCost = B(s4, "ManaCost", 22f, "Стоимость в мане.");
            Vortex.Range = B(s4, "Range", 70f, "Максимальная дальность точки прицела, м.");
            Vortex.PullDuration = B(s4, "PullDuration", 1f, "Сколько секунд вихрь стягивает врагов до взрыва.");
            Vortex.PullRadius = B(s4, "PullRadius", 13f, "Радиус стягивания, м.");
            Vortex.PullSpeed = B(s4, "PullSpeed", 16f, "Скорость стягивания к центру, м/с.");
            Vortex.Damage = B(s4, "Damage", 7.5f, "Урон взрыва (7.5 = 750%).");
            Vortex.Radius = B(s4, "Radius", 10f, "Радиус взрыва, м.");
            Vortex.Proc = B(s4, "ProcCoefficient", 1f, "Proc coefficient взрыва.");

            const string s5 = Tornado.Section;
            Tornado.Cooldown = B(s5, "Cooldown", 11f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            Tornado.ManaCost = B(s5, "ManaCost", 25f, "Стоимость в мане.");
            Tornado.Speed = B(s5, "Speed", 14f, "Скорость торнадо, м/с.");
            Tornado.Duration = B(s5, "Duration", 4f, "Время жизни, с.");
            Tornado.Radius = B(s5, "Radius", 5f, "Радиус захвата, м.");
            Tornado.TickInterval = B(s5, "TickInterval", 0.5f, "Период ударов, с.");
            Tornado.TickDamage = B(s5, "TickDamage", 0.6f, "Урон за удар (0.6 = 60%; 8 ударов = 480%).");
            Tornado.TickProc = B(s5, "TickProcCoefficient", 0.3f, "Proc coefficient периодического удара.");
            Tornado.DragStrength = B(s5, "DragStrength", 6f, "Сила подтягивания пойманных врагов к центру, м/с (сверх скорости самого торнадо).");

            const string s6 = Mark.Section;
            Mark.Cooldown = B(s6, "Cooldown", 18f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            Mark.ManaCost = B(s6, "ManaCost", 18f, "Стоимость в мане.");
            Mark.Duration = B(s6, "Duration", 8f, "Длительность метки, с.");
            Mark.AttackSpeed = B(s6, "AttackSpeed", 0.5f, "Бонус к скорости атаки (0.5 = +50%, складывается с предметами как штатные бонусы).");
            Mark.MoveSpeed = B(s6, "MoveSpeed", 0.1f, "Бонус к скорости передвижения (0.1 = +10%).");
            Mark.AllyRange = B(s6, "AllyRange", 60f, "Дальность выбора союзника под прицелом, м. Нет союзника под прицелом — метка на себя.");
            Mark.AllyAimAngle = B(s6, "AllyAimAngle", 12f, "Угол от прицела, в котором ищется союзник, градусы.");

            const string s7 = Imps.Section;
            Imps.Cooldown = B(s7, "Cooldown", 24f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            Imps.ManaCost = B(s7, "ManaCost", 15f, "Стоимость в мане.");
            // Count is an int entry like SpikeCount, so it is bound with an integer literal.
            Imps.Count = B(s7, "Count", 2, "Число призываемых существ.");
            Imps.Duration = B(s7, "Duration", 30f, "Время жизни, с. Новый каст убивает прежних.");
            Imps.HealthFraction = B(s7, "HealthFraction", 0.333f,
                "Здоровье существа как доля максимального здоровья игрока (добирается штатным предметом BoostHp).");
            Imps.DamageFraction = B(s7, "DamageFraction", 0.5f,
                "Базовый урон существа как доля урона игрока (добирается штатным BoostDamage). Proc coefficient их атак — штатный у выбранного монстра.");
            // A string default makes this a ConfigEntry<string>. The value is the text the player
            // leaves in the file, stored as written.
            Imps.MasterPrefab = B(s7, "MasterPrefab", "RoR2/Base/Wisp/WispMaster.prefab",
                "Addressables-ключ мастера призыва. По умолчанию малый сгусток (летает и стреляет огнём). Можно, например, RoR2/Base/Imp/ImpMaster.prefab (но бес дерётся в ближнем бою).");

            const string s8 = Meteor.Section;
            Meteor.Cooldown = B(s8, "Cooldown", 14f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            Meteor.ManaCost = B(s8, "ManaCost", 32f, "Стоимость в мане.");
            Meteor.FallTime = B(s8, "FallTime", 0.55f, "Время падения из-за спины до земли, с.");
            Meteor.LandDistance = B(s8, "LandDistance", 7f, "Точка падения перед игроком, м.");
            Meteor.LandDamage = B(s8, "LandDamage", 2f, "Урон удара о землю (2 = 200%).");
            Meteor.LandRadius = B(s8, "LandRadius", 6f, "Радиус удара о землю, м.");
            Meteor.RollSpeed = B(s8, "RollSpeed", 12f, "Скорость качения, м/с.");
            Meteor.RollDuration = B(s8, "RollDuration", 2.5f, "Время качения до взрыва, с.");
            Meteor.BurnRadius = B(s8, "BurnRadius", 5f, "Радиус ожогов вокруг катящегося метеорита, м.");
            Meteor.TickInterval = B(s8, "TickInterval", 0.25f, "Период ожогов при качении, с.");
            Meteor.TickDamage = B(s8, "TickDamage", 0.4f, "Урон ожога за тик (0.4 = 40%), с поджогом.");
            Meteor.TickProc = B(s8, "TickProcCoefficient", 0.3f, "Proc coefficient ожогов при качении.");
            Meteor.Damage = B(s8, "Damage", 6f, "Урон финального взрыва (6 = 600%; вместе с ударом о землю 800%).");
            Meteor.Radius = B(s8, "Radius", 10f, "Радиус финального взрыва, м.");
            Meteor.Proc = B(s8, "ProcCoefficient", 1f, "Proc coefficient удара о землю и финального взрыва.");

            const string s9 = SunBeam.Section;
            SunBeam.Cooldown = B(s9, "Cooldown", 20f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            SunBeam.ManaCost = B(s9, "ManaCost", 28f, "Стоимость в мане.");
            SunBeam.Range = B(s9, "Range", 200f, "Максимальная дальность точки прицела, м.");
            SunBeam.Delay = B(s9, "Delay", 2f, "Подготовка луча до взрыва, с (штатный визуал орбитального зонда рассчитан на 2 с).");
            SunBeam.Damage = B(s9, "Damage", 12f, "Урон взрыва (12 = 1200%).");
            SunBeam.Radius = B(s9, "Radius", 8f, "Радиус взрыва, м.");
            SunBeam.Proc = B(s9, "ProcCoefficient", 1f, "Proc coefficient взрыва.");

            const string s10 = Wave.Section;
            Wave.Cooldown = B(s10, "Cooldown", 15f, "Откат, с. Сокращается предметами, ускоряющими все навыки.");
            Wave.ManaCost = B(s10, "ManaCost", 45f, "Стоимость в мане.");
            Wave.Speed = B(s10, "Speed", 30f, "Скорость фронта волны, м/с.");
            Wave.MinRange = B(s10, "MinRange", 15f, "Минимальная дальность волны, м (если прицел ближе).");
            Wave.MaxRange = B(s10, "MaxRange", 45f, "Максимальная дальность волны, м.");
            Wave.Radius = B(s10, "Radius", 4.5f, "Полуширина фронта, м.");
            Wave.Damage = B(s10, "Damage", 4.5f, "Урон каждому задетому (4.5 = 450%).");
            Wave.Proc = B(s10, "ProcCoefficient", 0.8f, "Proc coefficient (урон по площади).");
            Wave.PushSpeed = B(s10, "PushSpeed", 22f, "Скорость отбрасывания задетых врагов, м/с (боссов и мини-боссов не двигает). Обезоруживание не реализовано.");

            // Must come after every B call above, because its list reads Icicle.Cooldown,
            // IceWall.SpikeCount and the others. Called earlier, those fields would still be null
            // and reading BoxedValue would throw.
            Migrate();
        }

        // Defaults of version 2. A value still exactly equal to its 1.0 default is assumed untouched
        // and is moved to the new default; player hand edits are preserved. Each entry: [entry, old default].
        static void Migrate()
        {
            // The stored version is 0 for new files and for files written before ConfigVersion was
            // added. Otherwise it is whatever Migrate last wrote.
            int was = General.ConfigVersion.Value;
            // Once version 2 is stored, later launches return here. A player who afterwards sets
            // Icicle.Cooldown back to 3 keeps 3, since the comparison below never runs again.
            if (was >= CurrentVersion)
            {
                return;
            }

            // The step is gated on the version that introduced these defaults, so any older file,
            // whether version 0 or 1, passes through it.
            if (was < 2)
            {
                // Entries of different value types share one list because the key is
                // ConfigEntryBase. Each old default must be boxed as the entry's own type: float
                // literals for float entries, int for SpikeCount. Same falls back to object.Equals
                // for non-floats, and a boxed int never equals a boxed float.
                var moves = new List<KeyValuePair<ConfigEntryBase, object>>
                {
                    Old(Icicle.Cooldown, 3f),
                    Old(Vanish.Cooldown, 12f),
                    Old(IceWall.Cooldown, 10f),
                    Old(Vortex.Cooldown, 10f),
                    Old(Tornado.Cooldown, 7f),
                    Old(Mark.Cooldown, 12f),
                    Old(Imps.Cooldown, 15f),
                    Old(Meteor.Cooldown, 9f),
                    Old(SunBeam.Cooldown, 14f),
                    Old(Wave.Cooldown, 10f),
                    Old(IceWall.SpikeCount, 7),
                    Old(IceWall.Spacing, 2.4f),
                    Old(Meteor.LandRadius, 5f),
                    Old(Meteor.BurnRadius, 4f),
                    Old(Meteor.Radius, 9f)
                };
                // The counter serves only the log line below and has no effect on the migration
                // itself.
                int moved = 0;
                foreach (var move in moves)
                {
                    // For example, a stored Icicle.Cooldown of 3 matches the old default 3f and is
                    // replaced, while a stored 4 fails the check and is kept.
                    if (Same(move.Key.BoxedValue, move.Value))
                    {
                        // DefaultValue is the default given to B in Bind, so the new value comes
                        // from the binding call and is not repeated in this list. Example:
                        // Icicle.Cooldown goes from 3 to 5.
                        move.Key.BoxedValue = move.Key.DefaultValue;
                        moved++;
                    }
                }
                // Files that needed no moves, including every brand-new file, produce no log line.
                if (moved > 0)
                {
                    WeavePlugin.Log.LogInfo("Config: " + moved + " values moved from the 1.0 defaults to the new ones.");
                }
            }

            // Written after the step whether or not anything moved, which makes the migration run
            // at most once per file.
            General.ConfigVersion.Value = CurrentVersion;
        }

        /// <summary>
        /// Pairs an entry with the default it had before the version bump. Taking ConfigEntryBase
        /// lets float and int entries sit in the same list.
        /// </summary>
        static KeyValuePair<ConfigEntryBase, object> Old(ConfigEntryBase entry, object oldDefault)
        {
            return new KeyValuePair<ConfigEntryBase, object>(entry, oldDefault);
        }

        /// <summary>
        /// Floats are compared with a tolerance of 0.0001, not exact equality, so a value read back
        /// from text with slightly different low bits still counts as the old default. For example,
        /// 2.4f against 2.4000001f matches, but 2.41f does not. Both sides must be boxed float for
        /// this branch; any other pair, such as float against double, goes to object.Equals and
        /// does not match.
        /// </summary>
        static bool Same(object a, object b)
        {
            if (a is float && b is float)
            {
                return Mathf.Abs((float)a - (float)b) < 0.0001f;
            }
            return object.Equals(a, b);
        }

        /// <summary>
        /// A thin wrapper whose only job is type inference: T comes from the default value, so the
        /// default's type fixes the entry type. The key and section together identify the entry in
        /// the file.
        /// </summary>
        static ConfigEntry<T> B<T>(string section, string key, T value, string description)
        {
            return file.Bind(section, key, value, description);
        }

        internal static class General
        {
            /// <summary>
            /// Renaming a Section string or a key makes BepInEx look up a different entry. Players'
            /// stored values under the old name are then no longer read, and the new name starts
            /// from its default.
            /// </summary>
            internal const string Section = "00 General";
            internal static ConfigEntry<bool> AutoCastWithoutWeavePrimary;
            internal static ConfigEntry<bool> RequireFreshClick;
            internal static ConfigEntry<float> CastDuration;
            internal static ConfigEntry<bool> MiniBossesByHull;
            internal static ConfigEntry<float> OrbScale;
            internal static ConfigEntry<float> OrbRadius;
            internal static ConfigEntry<float> OrbSpinSpeed;
            internal static ConfigEntry<bool> ShowHud;
            /// <summary>
            /// Internal bookkeeping, not a tuning value. Bind binds it, and Migrate reads it first
            /// and writes CurrentVersion into it last.
            /// </summary>
            internal static ConfigEntry<int> ConfigVersion;
        }

        internal static class Keys
        {
            /// <summary>
            /// Each shortcut entry here is bound with KeyboardShortcut.Empty as its default.
            /// </summary>
            internal const string Section = "07 Orb Keys";
            internal static ConfigEntry<KeyboardShortcut> IceOrb;
            internal static ConfigEntry<KeyboardShortcut> LightningOrb;
            internal static ConfigEntry<KeyboardShortcut> FireOrb;
            internal static ConfigEntry<bool> GamepadUsesSlotButtons;
        }

        internal static class Teleport
        {
            /// <summary>
            /// Teleport values are plain floats and bools with no entry in Migrate, so changing one
            /// of these defaults later affects only files that lack the key.
            /// </summary>
            internal const string Section = "08 Passive - Teleport";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> Distance;
            internal static ConfigEntry<float> TravelTime;
            internal static ConfigEntry<float> ExitSpeed;
            internal static ConfigEntry<bool> KeepHover;
            internal static ConfigEntry<bool> ExtraJumpsFirst;
            internal static ConfigEntry<bool> ShowHudIcon;
        }

        internal static class Cast
        {
            internal const string Section = "01 Cast";
            internal static ConfigEntry<float> GlobalDelay;
        }

        internal static class Mana
        {
            /// <summary>
            /// Max and Regen are bound whatever Enabled holds, so they always exist in the file
            /// even while mana is switched off.
            /// </summary>
            internal const string Section = "02 Mana";
            internal static ConfigEntry<bool> Enabled;
            internal static ConfigEntry<float> Max;
            internal static ConfigEntry<float> Regen;
        }

        internal static class Bolt
        {
            internal const string Section = "03 Primary - Elemental Bolt";
            internal static ConfigEntry<float> Damage;
            internal static ConfigEntry<float> Proc;
            internal static ConfigEntry<float> Duration;
            /// <summary>
            /// Bound with an enum default, which makes this the only enum-typed entry in the class.
            /// </summary>
            internal static ConfigEntry<BoltElementMode> ElementMode;
        }

        /// <summary>
        /// Each orb group holds nothing but its own cooldown entry, and each is bound in a separate
        /// section.
        /// </summary>
        internal static class IceOrb
        {
            internal const string Section = "04 Secondary - Ice Orb";
            internal static ConfigEntry<float> Cooldown;
        }

        internal static class LightningOrb
        {
            internal const string Section = "05 Utility - Lightning Orb";
            internal static ConfigEntry<float> Cooldown;
        }

        internal static class FireOrb
        {
            internal const string Section = "06 Special - Fire Orb";
            internal static ConfigEntry<float> Cooldown;
        }

        internal static class Icicle
        {
            /// <summary>
            /// The spell sections start with "Spell", not a digit. Their names differ from the
            /// numbered general sections at the first character, where each general section name
            /// begins with a digit.
            /// </summary>
            internal const string Section = "Spell 01 - Icicle (Ice+Ice+Ice)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Damage;
            internal static ConfigEntry<float> Proc;
            internal static ConfigEntry<float> Speed;
            internal static ConfigEntry<float> Range;
            internal static ConfigEntry<float> Radius;
            internal static ConfigEntry<float> StunDuration;
        }

        internal static class Vanish
        {
            internal const string Section = "Spell 02 - Vanish (Ice+Ice+Lightning)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Duration;
            internal static ConfigEntry<float> Radius;
            internal static ConfigEntry<float> TickInterval;
            internal static ConfigEntry<float> TickDamage;
            internal static ConfigEntry<float> TickProc;
            internal static ConfigEntry<bool> CloakSpeed;
        }

        internal static class IceWall
        {
            internal const string Section = "Spell 03 - Ice Wall (Ice+Ice+Fire)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Duration;
            /// <summary>
            /// Int-typed, matching the integer default in Bind and the int old default 7 given in
            /// Migrate.
            /// </summary>
            internal static ConfigEntry<int> SpikeCount;
            internal static ConfigEntry<float> Distance;
            /// <summary>
            /// Listed in Migrate with its old default 2.4. Float noise from reading the file back
            /// is absorbed by the tolerance in Same.
            /// </summary>
            internal static ConfigEntry<float> Spacing;
            internal static ConfigEntry<float> SpikeRadius;
            internal static ConfigEntry<float> SpawnDamage;
            internal static ConfigEntry<float> Proc;
            internal static ConfigEntry<float> PushSpeed;
            internal static ConfigEntry<bool> EraseProjectiles;
            internal static ConfigEntry<bool> AimPlacement;
            internal static ConfigEntry<float> MaxDistance;
            internal static ConfigEntry<float> AimDuration;
            internal static ConfigEntry<float> BreakSpread;
        }

        internal static class Vortex
        {
            internal const string Section = "Spell 04 - Vortex (Lightning x3)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Range;
            internal static ConfigEntry<float> PullDuration;
            internal static ConfigEntry<float> PullRadius;
            internal static ConfigEntry<float> PullSpeed;
            internal static ConfigEntry<float> Damage;
            internal static ConfigEntry<float> Radius;
            internal static ConfigEntry<float> Proc;
        }

        internal static class Tornado
        {
            internal const string Section = "Spell 05 - Tornado (Lightning+Lightning+Ice)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Speed;
            internal static ConfigEntry<float> Duration;
            internal static ConfigEntry<float> Radius;
            internal static ConfigEntry<float> TickInterval;
            internal static ConfigEntry<float> TickDamage;
            internal static ConfigEntry<float> TickProc;
            internal static ConfigEntry<float> DragStrength;
        }

        internal static class Mark
        {
            internal const string Section = "Spell 06 - Mark (Lightning+Lightning+Fire)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Duration;
            internal static ConfigEntry<float> AttackSpeed;
            internal static ConfigEntry<float> MoveSpeed;
            internal static ConfigEntry<float> AllyRange;
            internal static ConfigEntry<float> AllyAimAngle;
        }

        internal static class Imps
        {
            /// <summary>
            /// Declaration order here differs from the binding order in Bind, which is harmless
            /// because each field is assigned by name.
            /// </summary>
            internal const string Section = "Spell 07 - Fire Imps (Fire+Fire+Ice)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Duration;
            internal static ConfigEntry<float> HealthFraction;
            internal static ConfigEntry<float> DamageFraction;
            internal static ConfigEntry<int> Count;
            internal static ConfigEntry<string> MasterPrefab;
        }

        internal static class Meteor
        {
            internal const string Section = "Spell 08 - Meteor (Fire+Fire+Lightning)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> FallTime;
            internal static ConfigEntry<float> LandDistance;
            internal static ConfigEntry<float> LandDamage;
            /// <summary>
            /// LandRadius, BurnRadius and Radius are the three Meteor entries besides Cooldown that
            /// Migrate moves from their old defaults.
            /// </summary>
            internal static ConfigEntry<float> LandRadius;
            internal static ConfigEntry<float> RollSpeed;
            internal static ConfigEntry<float> RollDuration;
            internal static ConfigEntry<float> BurnRadius;
            internal static ConfigEntry<float> TickInterval;
            internal static ConfigEntry<float> TickDamage;
            internal static ConfigEntry<float> TickProc;
            internal static ConfigEntry<float> Damage;
            internal static ConfigEntry<float> Radius;
            internal static ConfigEntry<float> Proc;
        }

        internal static class SunBeam
        {
            /// <summary>
            /// Bound with the same seven-value pattern as Vortex, which also has Range, Damage,
            /// Radius and Proc.
            /// </summary>
            internal const string Section = "Spell 09 - Sun Beam (Fire x3)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Range;
            internal static ConfigEntry<float> Delay;
            internal static ConfigEntry<float> Damage;
            internal static ConfigEntry<float> Radius;
            internal static ConfigEntry<float> Proc;
        }

        internal static class Wave
        {
            /// <summary>
            /// Wave's Cooldown is the last spell cooldown listed in Migrate. Its other defaults,
            /// such as MinRange and MaxRange, have no migration entry.
            /// </summary>
            internal const string Section = "Spell 10 - Wave (Ice+Lightning+Fire)";
            internal static ConfigEntry<float> Cooldown;
            internal static ConfigEntry<float> ManaCost;
            internal static ConfigEntry<float> Speed;
            internal static ConfigEntry<float> MinRange;
            internal static ConfigEntry<float> MaxRange;
            internal static ConfigEntry<float> Radius;
            internal static ConfigEntry<float> Damage;
            internal static ConfigEntry<float> Proc;
            internal static ConfigEntry<float> PushSpeed;
        }
    }
}
