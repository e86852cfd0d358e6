/*
 * Registers the mod's display text with R2API's LanguageAPI, once for the default language and
 * once under "RU". Init runs English and then Russian, and both use the same set of keys. Each
 * description is built by joining fixed wording with values read from WeaveConfig at the moment
 * Init runs. Small helpers format those numbers and wrap text in the game's style tags and color
 * tags. Spell adds the cooldown line and picks the language from a flag, while Legend, Recipe and
 * Color build the colored list of spell recipes.
 */
using System.Globalization;
using R2API;

namespace ElementalWeave.Content
{
    /// <summary>
    /// Skill and spell texts in English and Russian. Values come from WeaveConfig, so what a player reads
    /// always matches the configured numbers.
    /// </summary>
    internal static class WeaveTokens
    {
        /// <summary>
        /// Every description reads WeaveConfig entries through .Value, so the config must already
        /// be bound before this runs. The text keeps the values read here and is not rebuilt unless
        /// Init runs again.
        /// </summary>
        internal static void Init()
        {
            English();
            Russian();
        }

        /// <summary>
        /// Rich-text color openers for the three elements, used by Legend and Color. The orb and
        /// bolt descriptions write the same hex values inline instead of using these constants.
        /// </summary>
        private const string Ice = "<color=#8CD9FF>";
        private const string Lightning = "<color=#A08CFF>";
        private const string Fire = "<color=#FF8533>";
        /// <summary>
        /// Closes any of the three color openers above.
        /// </summary>
        private const string End = "</color>";

        /// <summary>
        /// Turns a damage or stat coefficient into a percent with at most one decimal. For example,
        /// 2.5 becomes "250%", 0.125 becomes "12.5%", and 0.1234 becomes "12.3%". The invariant
        /// culture keeps a dot as the decimal mark even on a machine whose culture uses a comma.
        /// </summary>
        private static string P(float coefficient)
        {
            return (coefficient * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Formats a plain number such as seconds, meters or a delay with up to two decimals and no
        /// trailing zeros. For example, 10 becomes "10", 1.5 stays "1.5", and 0.333 becomes "0.33".
        /// It uses the invariant culture for the same reason as P.
        /// </summary>
        private static string N(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps text in the game's cIsDamage style tag. The closing tag is always appended, so
        /// nesting with Util stays balanced.
        /// </summary>
        private static string Dmg(string t)
        {
            return "<style=cIsDamage>" + t + "</style>";
        }

        /// <summary>
        /// Wraps text in the game's cIsUtility style tag.
        /// </summary>
        private static string Util(string t)
        {
            return "<style=cIsUtility>" + t + "</style>";
        }

        /// <summary>
        /// Adds the token without a language argument, so it goes to LanguageAPI's default
        /// language.
        /// </summary>
        private static void En(string key, string value)
        {
            LanguageAPI.Add(key, value);
        }

        /// <summary>
        /// Adds the token under the "RU" language code, which is separate from the default entries
        /// added by En.
        /// </summary>
        private static void Ru(string key, string value)
        {
            LanguageAPI.Add(key, value, "RU");
        }

        /// <summary>
        /// Registers every English token. Each key here also appears in Russian, so both languages
        /// cover the same set.
        /// </summary>
        private static void English()
        {
            En("ELEMENTALWEAVE_PRIMARY_NAME", "Elemental Bolt");
            // The bolt's percent comes from WeaveConfig.Bolt.Damage, so a coefficient of 1.2 shows
            // as "120% damage".
            En("ELEMENTALWEAVE_PRIMARY_DESCRIPTION",
                "Fire a bolt from your hands for " + Dmg(P(WeaveConfig.Bolt.Damage.Value) + " damage") + ", cycling "
                + "<color=#FF8533>fire</color> (" + Dmg("ignite") + "), <color=#A08CFF>lightning</color> ("
                + Dmg("explodes") + ") and <color=#8CD9FF>ice</color> (" + Util("slows") + "). With " + Util("3 orbs")
                + " gathered, becomes " + Util("Cast") + ": one click spends the orbs on their spell.");

            En("ELEMENTALWEAVE_ORB_ICE_NAME", "Ice Orb");
            En("ELEMENTALWEAVE_ORB_ICE_DESCRIPTION", Util("Agile") + ". Summon an <color=#8CD9FF>ice</color> orb. Deals no damage: orbs weave into spells.");
            En("ELEMENTALWEAVE_ORB_LIGHTNING_NAME", "Lightning Orb");
            En("ELEMENTALWEAVE_ORB_LIGHTNING_DESCRIPTION", Util("Agile") + ". Summon a <color=#A08CFF>lightning</color> orb. Deals no damage: orbs weave into spells.");
            En("ELEMENTALWEAVE_ORB_FIRE_NAME", "Fire Orb");
            En("ELEMENTALWEAVE_ORB_FIRE_DESCRIPTION", Util("Agile") + ". Summon a <color=#FF8533>fire</color> orb. Deals no damage: orbs weave into spells.");

            // The shared cast delay goes through N, so a value of 0.5 reads as "0.5s delay".
            En("ELEMENTALWEAVE_KEYWORD_WEAVE",
                "<style=cKeywordName>Weave</style><style=cSub>Up to 3 orbs circle you; a 4th pushes out the oldest. "
                + "Three orbs form a spell: only the mix matters, not the order. Casting spends all three, "
                + "starts that spell's cooldown and a " + N(WeaveConfig.Cast.GlobalDelay.Value)
                + "s delay before any other cast. Cast with LMB (Elemental Bolt) or, with a vanilla "
                + "primary, automatically on the third orb. Orbs can get their own keys (config or Mod Options) "
                + "without changing the game's controls. Spell cooldowns are reduced by items that reduce "
                + "all skill cooldowns.</style>");

            // Legend is followed by "\n", and each Recipe also starts with "\n", so an empty line
            // separates the legend from the ten recipe lines.
            En("ELEMENTALWEAVE_KEYWORD_SPELLS",
                "<style=cKeywordName>Spells</style><style=cSub>" + Legend("I", "L", "F", "ice", "lightning", "fire") + "\n"
                + Recipe("I", "I", "I", "Icicle") + Recipe("I", "I", "L", "Vanish") + Recipe("I", "I", "F", "Ice Wall")
                + Recipe("L", "L", "L", "Vortex") + Recipe("L", "L", "I", "Tornado") + Recipe("L", "L", "F", "Mark")
                + Recipe("F", "F", "I", "Fire Imps") + Recipe("F", "F", "L", "Meteor") + Recipe("F", "F", "F", "Sun Beam")
                + Recipe("I", "L", "F", "Wave") + "</style>");

            En("ELEMENTALWEAVE_HUD_HINT", "Gather 3 orbs");

            En("ELEMENTALWEAVE_LOADOUT_PASSIVE", "Passive");

            En("ELEMENTALWEAVE_KEY_TITLE", "Orb key");
            En("ELEMENTALWEAVE_KEY_HELP",
                "Click, then press the key for this orb. The game's controls do not change: the key works only "
                + "for the orb. Backspace: back to the slot's game key. Esc: cancel.");
            En("ELEMENTALWEAVE_KEY_CAPTION", "KEY");
            En("ELEMENTALWEAVE_KEY_WAIT", "PRESS");
            En("ELEMENTALWEAVE_KEY_GAME", "slot key");

            En("ELEMENTALWEAVE_PASSIVE_TELEPORT_NAME", "Teleport");
            En("ELEMENTALWEAVE_PASSIVE_TELEPORT_DESCRIPTION",
                "Replaces the hover. Press " + Util("Jump in the air") + " to " + Util("teleport") + " up to "
                + N(WeaveConfig.Teleport.Distance.Value)
                + "m to where you are looking: your jetpack pushes off in a burst of starlight. "
                + "<style=cStack>Cooldown " + N(WeaveConfig.Teleport.Cooldown.Value) + "s.</style>");
            En("ELEMENTALWEAVE_KEYWORD_TELEPORT",
                "<style=cKeywordName>Teleport</style><style=cSub>For the instant of the warp you are invisible and "
                + "cannot be hit, and your fall is cancelled. Walls stop the warp. Extra jumps (Hopoo Feather) are used "
                + "while it recharges. Items that reduce all skill cooldowns also reduce it.</style>");

            En("ELEMENTALWEAVE_HUD_MANA", "Mana");
            En("ELEMENTALWEAVE_HUD_NOMANA", "not enough mana");

            // This suffix is appended only to the spells that move enemies: Ice Wall, Vortex,
            // Tornado and Wave.
            string hold = " Bosses and mini-bosses are not moved.";

            // The final true makes Spell register under the default language and append the
            // English cooldown wording.
            Spell("ICICLE", "Icicle",
                Dmg("Stunning") + ". Launch a " + Dmg("piercing") + " icicle for " + Dmg(P(WeaveConfig.Icicle.Damage.Value) + " damage")
                + " to every enemy in its path. Bosses and mini-bosses are not stunned.", WeaveConfig.Icicle.Cooldown.Value, true);
            Spell("VANISH", "Vanish",
                "Turn " + Util("invisible") + " for " + Util(N(WeaveConfig.Vanish.Duration.Value) + "s") + ". While invisible, "
                + "enemies within " + N(WeaveConfig.Vanish.Radius.Value) + "m " + Dmg("burn") + " for "
                + Dmg(P(WeaveConfig.Vanish.TickDamage.Value) + " damage") + " every "
                + N(WeaveConfig.Vanish.TickInterval.Value) + "s.", WeaveConfig.Vanish.Cooldown.Value, true);
            // The aiming sentence is included only while AimPlacement is enabled. SpikeCount is
            // joined as is rather than through N.
            Spell("ICEWALL", "Ice Wall",
                (WeaveConfig.IceWall.AimPlacement.Value ? "Hold to aim, release to place. " : "")
                + "Raise a row of " + WeaveConfig.IceWall.SpikeCount.Value + " ice spikes for "
                + N(WeaveConfig.IceWall.Duration.Value) + "s. They deal " + Dmg(P(WeaveConfig.IceWall.SpawnDamage.Value) + " damage")
                + " and " + Util("slow") + " on rising, " + Util("push enemies out") + " and " + Util("erase enemy projectiles") + "."
                + hold, WeaveConfig.IceWall.Cooldown.Value, true);
            Spell("VORTEX", "Vortex",
                "Open a vortex at the crosshair that " + Util("pulls enemies in") + " for "
                + N(WeaveConfig.Vortex.PullDuration.Value) + "s, then explodes for " + Dmg(P(WeaveConfig.Vortex.Damage.Value) + " damage") + "."
                + hold, WeaveConfig.Vortex.Cooldown.Value, true);
            Spell("TORNADO", "Tornado",
                "Send a tornado forward that " + Util("drags enemies along") + " and hits for "
                + Dmg(P(WeaveConfig.Tornado.TickDamage.Value) + " damage") + " every " + N(WeaveConfig.Tornado.TickInterval.Value)
                + "s for " + N(WeaveConfig.Tornado.Duration.Value) + "s." + hold, WeaveConfig.Tornado.Cooldown.Value, true);
            Spell("MARK", "Mark",
                "Mark the ally under your crosshair, or yourself: " + Util("+" + P(WeaveConfig.Mark.AttackSpeed.Value) + " attack speed")
                + " and " + Util("+" + P(WeaveConfig.Mark.MoveSpeed.Value) + " movement speed") + " for "
                + N(WeaveConfig.Mark.Duration.Value) + "s.", WeaveConfig.Mark.Cooldown.Value, true);
            // Imps.Count is joined without N, while duration and health fraction are formatted as
            // a number and a percent.
            Spell("IMPS", "Fire Imps",
                "Summon " + WeaveConfig.Imps.Count.Value + " allied fire spirits for " + N(WeaveConfig.Imps.Duration.Value) + "s with "
                + Util(P(WeaveConfig.Imps.HealthFraction.Value) + " of your health") + " that hurl fire. A new cast dismisses the old ones.",
                WeaveConfig.Imps.Cooldown.Value, true);
            // LandDamage and TickDamage appear as bare percents without the word "damage"; only
            // the final explosion carries it.
            Spell("METEOR", "Meteor",
                Dmg("Ignite") + ". A meteor falls from behind you for " + Dmg(P(WeaveConfig.Meteor.LandDamage.Value))
                + ", bounces and rolls forward " + Dmg("burning") + " enemies for "
                + Dmg(P(WeaveConfig.Meteor.TickDamage.Value)) + " every " + N(WeaveConfig.Meteor.TickInterval.Value)
                + "s, then explodes for " + Dmg(P(WeaveConfig.Meteor.Damage.Value) + " damage") + ".", WeaveConfig.Meteor.Cooldown.Value, true);
            Spell("SUNBEAM", "Sun Beam",
                Dmg("Ignite") + ". After " + N(WeaveConfig.SunBeam.Delay.Value) + "s a beam gathers at the crosshair and explodes for "
                + Dmg(P(WeaveConfig.SunBeam.Damage.Value) + " damage") + ".", WeaveConfig.SunBeam.Cooldown.Value, true);
            Spell("WAVE", "Wave",
                "Send a wave rolling " + Util("along the ground") + " towards the crosshair that deals "
                + Dmg(P(WeaveConfig.Wave.Damage.Value) + " damage") + " and " + Util("knocks back") + " everything it passes." + hold,
                WeaveConfig.Wave.Cooldown.Value, true);
        }

        /// <summary>
        /// Mirrors English with the same keys but Russian wording. Every Spell call here passes
        /// false.
        /// </summary>
        private static void Russian()
        {
            Ru("ELEMENTALWEAVE_PRIMARY_NAME", "Стихийный заряд");
            Ru("ELEMENTALWEAVE_PRIMARY_DESCRIPTION",
                "Выпускает заряд с рук: " + Dmg(P(WeaveConfig.Bolt.Damage.Value) + " урона") + ", по очереди "
                + "<color=#FF8533>огонь</color> (" + Dmg("поджог") + "), <color=#A08CFF>молния</color> (" + Dmg("взрыв")
                + ") и <color=#8CD9FF>лёд</color> (" + Util("замедление") + "). Когда собраны " + Util("3 сферы")
                + ", становится " + Util("Кастом") + ": один клик тратит сферы на их заклинание.");

            Ru("ELEMENTALWEAVE_ORB_ICE_NAME", "Сфера льда");
            Ru("ELEMENTALWEAVE_ORB_ICE_DESCRIPTION", Util("Подвижность") + ". Призывает сферу <color=#8CD9FF>льда</color>. Урона не наносит: сферы сплетаются в заклинания.");
            Ru("ELEMENTALWEAVE_ORB_LIGHTNING_NAME", "Сфера молнии");
            Ru("ELEMENTALWEAVE_ORB_LIGHTNING_DESCRIPTION", Util("Подвижность") + ". Призывает сферу <color=#A08CFF>молнии</color>. Урона не наносит: сферы сплетаются в заклинания.");
            Ru("ELEMENTALWEAVE_ORB_FIRE_NAME", "Сфера огня");
            Ru("ELEMENTALWEAVE_ORB_FIRE_DESCRIPTION", Util("Подвижность") + ". Призывает сферу <color=#FF8533>огня</color>. Урона не наносит: сферы сплетаются в заклинания.");

            // Same structure as the English Weave keyword, with the shared delay formatted by N
            // followed by " с".
            Ru("ELEMENTALWEAVE_KEYWORD_WEAVE",
                "<style=cKeywordName>Плетение</style><style=cSub>Вокруг кружат до 3 сфер; четвёртая выталкивает самую старую. "
                + "Три сферы складываются в заклинание: важен только состав, не порядок. Каст тратит все три сферы, "
                + "запускает откат заклинания и общую задержку " + N(WeaveConfig.Cast.GlobalDelay.Value)
                + " с. Каст — ЛКМ («Стихийный заряд»), а со штатной атакой Artificer — автоматически на третьей сфере. "
                + "Сферам можно задать свои клавиши (конфиг или Mod Options), не меняя управление игры. "
                + "Откаты заклинаний сокращают предметы, ускоряющие все навыки.</style>");

            // The Cyrillic letters Л and М are distinct characters from the Latin L and I. Color
            // maps Л to ice and М to lightning, and О falls through to fire.
            Ru("ELEMENTALWEAVE_KEYWORD_SPELLS",
                "<style=cKeywordName>Заклинания</style><style=cSub>" + Legend("Л", "М", "О", "лёд", "молния", "огонь") + "\n"
                + Recipe("Л", "Л", "Л", "Сосулька") + Recipe("Л", "Л", "М", "Невидимость") + Recipe("Л", "Л", "О", "Ледяная стена")
                + Recipe("М", "М", "М", "Вихрь") + Recipe("М", "М", "Л", "Торнадо") + Recipe("М", "М", "О", "Метка")
                + Recipe("О", "О", "Л", "Огненные бесы") + Recipe("О", "О", "М", "Метеорит") + Recipe("О", "О", "О", "Солнечный луч")
                + Recipe("Л", "М", "О", "Волна") + "</style>");

            Ru("ELEMENTALWEAVE_HUD_HINT", "Соберите 3 сферы");

            Ru("ELEMENTALWEAVE_LOADOUT_PASSIVE", "Пассивный");

            Ru("ELEMENTALWEAVE_KEY_TITLE", "Клавиша сферы");
            Ru("ELEMENTALWEAVE_KEY_HELP",
                "Нажмите кнопку, затем клавишу для этой сферы. Управление игры не меняется: клавиша работает только "
                + "для сферы. Backspace — вернуть кнопку слота, Esc — отмена.");
            Ru("ELEMENTALWEAVE_KEY_CAPTION", "КЛАВИША");
            Ru("ELEMENTALWEAVE_KEY_WAIT", "НАЖМИТЕ");
            Ru("ELEMENTALWEAVE_KEY_GAME", "как у слота");

            Ru("ELEMENTALWEAVE_PASSIVE_TELEPORT_NAME", "Телепорт");
            Ru("ELEMENTALWEAVE_PASSIVE_TELEPORT_DESCRIPTION",
                "Заменяет парение. " + Util("Прыжок в воздухе") + " " + Util("телепортирует") + " до "
                + N(WeaveConfig.Teleport.Distance.Value)
                + " м туда, куда вы смотрите: джетпак отталкивается вспышкой звёздного света. "
                + "<style=cStack>Откат " + N(WeaveConfig.Teleport.Cooldown.Value) + " с.</style>");
            Ru("ELEMENTALWEAVE_KEYWORD_TELEPORT",
                "<style=cKeywordName>Телепорт</style><style=cSub>На миг переноса вы невидимы и неуязвимы, падение гасится. "
                + "Стены останавливают перенос. Пока телепорт на откате, работают дополнительные прыжки (Hopoo Feather). "
                + "Откат сокращают предметы, ускоряющие все навыки.</style>");

            Ru("ELEMENTALWEAVE_HUD_MANA", "Мана");
            Ru("ELEMENTALWEAVE_HUD_NOMANA", "мало маны");

            // The Russian form of the suffix for spells that move enemies, appended to the same
            // four spells as in English.
            string hold = " Боссов и мини-боссов не сдвигает.";

            // The trailing false selects Ru registration and the Russian cooldown tail "Откат …
            // с.".
            Spell("ICICLE", "Сосулька",
                Dmg("Оглушение") + ". Выпускает " + Dmg("пронзающую") + " сосульку: " + Dmg(P(WeaveConfig.Icicle.Damage.Value) + " урона")
                + " каждому врагу на пути. Боссов и мини-боссов не оглушает.", WeaveConfig.Icicle.Cooldown.Value, false);
            Spell("VANISH", "Невидимость",
                Util("Невидимость") + " на " + Util(N(WeaveConfig.Vanish.Duration.Value) + " с") + ". Пока она держится, враги в радиусе "
                + N(WeaveConfig.Vanish.Radius.Value) + " м " + Dmg("горят") + ": " + Dmg(P(WeaveConfig.Vanish.TickDamage.Value) + " урона")
                + " каждые " + N(WeaveConfig.Vanish.TickInterval.Value) + " с.", WeaveConfig.Vanish.Cooldown.Value, false);
            Spell("ICEWALL", "Ледяная стена",
                (WeaveConfig.IceWall.AimPlacement.Value ? "Удерживайте, чтобы выбрать место, отпустите — стена встанет там. " : "")
                + "Ряд из " + WeaveConfig.IceWall.SpikeCount.Value + " ледяных шпилей на " + N(WeaveConfig.IceWall.Duration.Value)
                + " с. При появлении " + Dmg(P(WeaveConfig.IceWall.SpawnDamage.Value) + " урона") + " и " + Util("замедление")
                + ", шпили " + Util("выталкивают врагов") + " и " + Util("гасят вражеские снаряды") + "." + hold, WeaveConfig.IceWall.Cooldown.Value, false);
            Spell("VORTEX", "Вихрь",
                "Вихрь в точке прицела " + N(WeaveConfig.Vortex.PullDuration.Value) + " с " + Util("стягивает врагов") + " к центру, затем взрывается: "
                + Dmg(P(WeaveConfig.Vortex.Damage.Value) + " урона") + "." + hold, WeaveConfig.Vortex.Cooldown.Value, false);
            Spell("TORNADO", "Торнадо",
                "Торнадо летит вперёд, " + Util("тащит врагов за собой") + " и бьёт на " + Dmg(P(WeaveConfig.Tornado.TickDamage.Value) + " урона")
                + " каждые " + N(WeaveConfig.Tornado.TickInterval.Value) + " с в течение " + N(WeaveConfig.Tornado.Duration.Value) + " с." + hold, WeaveConfig.Tornado.Cooldown.Value, false);
            Spell("MARK", "Метка",
                "Метка на союзника под прицелом или на себя: " + Util("+" + P(WeaveConfig.Mark.AttackSpeed.Value) + " к скорости атаки")
                + " и " + Util("+" + P(WeaveConfig.Mark.MoveSpeed.Value) + " к скорости передвижения") + " на " + N(WeaveConfig.Mark.Duration.Value) + " с.", WeaveConfig.Mark.Cooldown.Value, false);
            Spell("IMPS", "Огненные бесы",
                "Призывает " + WeaveConfig.Imps.Count.Value + " союзных огненных духа на " + N(WeaveConfig.Imps.Duration.Value) + " с. "
                + Util("Здоровье — " + P(WeaveConfig.Imps.HealthFraction.Value) + " от вашего") + ", они мечут огонь. Новый каст развеивает прежних.", WeaveConfig.Imps.Cooldown.Value, false);
            Spell("METEOR", "Метеорит",
                Dmg("Поджог") + ". Метеорит падает из-за спины (" + Dmg(P(WeaveConfig.Meteor.LandDamage.Value)) + "), отскакивает и катится вперёд, "
                + Dmg("обжигая") + " врагов (" + Dmg(P(WeaveConfig.Meteor.TickDamage.Value)) + " каждые "
                + N(WeaveConfig.Meteor.TickInterval.Value) + " с), затем взрывается: " + Dmg(P(WeaveConfig.Meteor.Damage.Value) + " урона") + ".", WeaveConfig.Meteor.Cooldown.Value, false);
            Spell("SUNBEAM", "Солнечный луч",
                Dmg("Поджог") + ". Через " + N(WeaveConfig.SunBeam.Delay.Value) + " с луч концентрируется в точке прицела и взрывается: "
                + Dmg(P(WeaveConfig.SunBeam.Damage.Value) + " урона") + ".", WeaveConfig.SunBeam.Cooldown.Value, false);
            Spell("WAVE", "Волна",
                "Волна катится " + Util("по земле") + " к прицелу: " + Dmg(P(WeaveConfig.Wave.Damage.Value) + " урона")
                + " и " + Util("отбрасывание") + " всех задетых." + hold, WeaveConfig.Wave.Cooldown.Value, false);
        }

        /// <summary>
        /// Builds the key "ELEMENTALWEAVE_SPELL_" + id and registers a _NAME and a _DESCRIPTION
        /// token. The description gets a cooldown sentence in cStack style. For example, id
        /// "VORTEX" with cooldown 8 and en true gives ELEMENTALWEAVE_SPELL_VORTEX_DESCRIPTION
        /// ending in " Cooldown 8s.".
        /// </summary>
        private static void Spell(string id, string name, string description, float cooldown, bool en)
        {
            string key = "ELEMENTALWEAVE_SPELL_" + id;
            // The tail is chosen by the same flag as the registration, so the cooldown language
            // always matches the token's language.
            string tail = en
                ? " <style=cStack>Cooldown " + N(cooldown) + "s.</style>"
                : " <style=cStack>Откат " + N(cooldown) + " с.</style>";
            if (en)
            {
                En(key + "_NAME", name);
                En(key + "_DESCRIPTION", description + tail);
            }
            else
            {
                Ru(key + "_NAME", name);
                Ru(key + "_DESCRIPTION", description + tail);
            }
        }

        private static string Legend(string i, string l, string f, string iceWord, string lightningWord, string fireWord)
        {
            return Ice + i + End + " " + iceWord + ", " + Lightning + l + End + " " + lightningWord
                + ", " + Fire + f + End + " " + fireWord;
        }

        /// <summary>
        /// Each recipe starts a new line with its three tinted letters, an em dash and the spell
        /// name. For example, Recipe("F","F","L","Meteor") gives "\nFFL — Meteor", with F in fire
        /// color and L in lightning color.
        /// </summary>
        private static string Recipe(string a, string b, string c, string name)
        {
            return "\n" + Color(a) + Color(b) + Color(c) + " — " + name;
        }

        /// <summary>
        /// Chooses the tint by exact string match. "I" or "Л" gives ice, and "L" or "М" gives
        /// lightning. Every other letter, including "F", "О" or an unexpected one, gets fire.
        /// </summary>
        private static string Color(string letter)
        {
            if (letter == "I" || letter == "Л")
            {
                return Ice + letter + End;
            }
            if (letter == "L" || letter == "М")
            {
                return Lightning + letter + End;
            }
            return Fire + letter + End;
        }
    }
}
