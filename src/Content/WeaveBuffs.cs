using ElementalWeave.Core;
using R2API;
using RoR2;
using UnityEngine;

namespace ElementalWeave.Content
{
    /// <summary>
    /// The Mark: a non-stacking buff that raises attack and movement speed while held and shows
    /// the infusion aura around its bearer (see <see cref="WeaveVfx.MarkAura"/>).
    /// </summary>
    internal static class WeaveBuffs
    {
        /// <summary>
        /// Created once in Init; ApplyMark treats a null or destroyed Mark as "no buff" and
        /// returns.
        /// </summary>
        internal static RoR2.BuffDef Mark;

        /// <summary>
        /// Bound once at type load; a renamed property makes GetProperty return null and this type
        /// fails to initialize.
        /// </summary>
        private static readonly System.Action<CharacterBody, float> SetAttackSpeed = Setter("attackSpeed");
        private static readonly System.Action<CharacterBody, float> SetMoveSpeed = Setter("moveSpeed");
        private static readonly System.Action<CharacterBody, float> SetAcceleration = Setter("acceleration");

        internal static void Init()
        {
            Mark = ScriptableObject.CreateInstance<RoR2.BuffDef>();
            Mark.name = "bdElementalWeaveMark";
            Mark.buffColor = new UnityEngine.Color(0.55f, 0.75f, 1f);
            Mark.canStack = false;
            Mark.isDebuff = false;
            Mark.isCooldown = false;
            Mark.iconSprite = WeaveAssets.BuffIconMark ? WeaveAssets.BuffIconMark : WeaveAssets.IconLightningOrb;
            ContentAddition.AddBuffDef(Mark);

            // The Mark adds a share of the level-scaled attack speed and a movement-speed bonus;
            // acceleration scales along with the boosted movement speed.
            CharacterBody.onBodyAwakeGlobal += body =>
                body.onRecalculateStats += ApplyMark;
        }

        private static void ApplyMark(CharacterBody body)
        {
            // Runs for every body on every stat recalculation, so bodies without the Mark leave
            // here untouched.
            if (!Mark || !body.HasBuff(Mark)) return;
            // Only one aura component per body, added lazily the first time the buff is seen.
            if (WeaveVfx.MarkAura && !body.GetComponent<MarkAuraDisplay>())
                body.gameObject.AddComponent<MarkAuraDisplay>();

            // Example: base 1, level gain 0.1, level 11 gives 2.0, so a config value of 0.25 adds
            // 0.5.
            var levelAttackSpeed = body.baseAttackSpeed + body.levelAttackSpeed * (body.level - 1);
            SetAttackSpeed(body, body.attackSpeed + levelAttackSpeed * WeaveConfig.Mark.AttackSpeed.Value);

            // Skips rooted or immobile bodies and avoids dividing by a zero base speed.
            if (body.moveSpeed > 0f && body.baseMoveSpeed > 0f)
            {
                var boosted = body.moveSpeed * (1f + WeaveConfig.Mark.MoveSpeed.Value);
                SetMoveSpeed(body, boosted);
                // Keeps acceleration at the same ratio to speed: doubling move speed doubles
                // acceleration.
                SetAcceleration(body, boosted / body.baseMoveSpeed * body.baseAcceleration);
            }
        }

        // attackSpeed, moveSpeed and acceleration have non-public setters: bind them once via reflection.
        private static System.Action<CharacterBody, float> Setter(string property) =>
            (System.Action<CharacterBody, float>)System.Delegate.CreateDelegate(
                typeof(System.Action<CharacterBody, float>),
                typeof(CharacterBody).GetProperty(property).GetSetMethod(true));

    }
}
