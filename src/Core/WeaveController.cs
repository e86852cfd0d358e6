/*
 * Tracks one character's spell-weaving state: up to three held element orbs, per-spell cooldowns,
 * a shared delay between casts, mana and the alternation of bolt elements and hands. Skill
 * definitions obtain it through Ensure, add orbs with AddOrbAuthority, read PendingSpell and
 * IsSpellReady, and call CommitCast once a spell goes off, which starts its cooldown, spends mana
 * and empties the orbs. Each orb change on the authority is packed and sent through OrbSync with a
 * byte sequence number, and other copies accept it in ApplyRemoteOrbs only when that number moves
 * forward. FixedUpdate counts timers down and regenerates mana, while LateUpdate drives the orb
 * display.
 */
using RoR2;
using UnityEngine;

namespace ElementalWeave.Core
{
    /// <summary>Casts, orbs, cooldowns and mana.</summary>
    public class WeaveController : MonoBehaviour
    {
        /// <summary>
        /// Fixes the orb array size and is the count at which PendingSpell resolves to a spell.
        /// </summary>
        public const int MaxOrbs = 3;

        public CharacterBody body { get; private set; }
        public int OrbCount { get { return orbCount; } }
        public int CastCount { get; private set; }
        public SpellId LastCast { get; private set; }
        public float Mana { get { return mana; } }
        public float GlobalDelayRemaining { get { return globalDelay; } }
        /// <summary>Counts up with every publish; unsigned, so it wraps.</summary>
        private byte orbSequence;

        /// <summary>
        /// Only the first orbCount entries are live, oldest at index 0; GetOrb and CountOrbs ignore
        /// everything past that.
        /// </summary>
        private readonly Element[] orbs = new Element[MaxOrbs];
        private int orbCount;
        /// <summary>
        /// Both arrays are indexed by the SpellId's byte value; cooldowns holds the time left, and
        /// cooldownTotals holds the full length set by the last cast, so the two together give the
        /// fraction remaining.
        /// </summary>
        private readonly float[] cooldowns = new float[11];
        private readonly float[] cooldownTotals = new float[11];
        private float globalDelay;
        private float mana;
        private int boltCycle;
        private int boltHand;
        private OrbDisplay display;

        /// <summary>
        /// Returns the controller already on the body, or adds one, so separate skill slots share a
        /// single instance; a missing body yields null.
        /// </summary>
        public static WeaveController Ensure(CharacterBody body)
        {
            if (!body)
            {
                return null;
            }
            var controller = body.GetComponent<WeaveController>();
            return controller ? controller : body.gameObject.AddComponent<WeaveController>();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            // Mana starts full at the configured maximum.
            mana = WeaveConfig.Mana.Max.Value;
            display = new OrbDisplay(this);
        }

        private void FixedUpdate()
        {
            var dt = Time.fixedDeltaTime;
            // Timers are clamped at zero rather than going negative, so "<= 0" in IsSpellReady
            // means ready.
            for (var i = 1; i < cooldowns.Length; i++)
            {
                if (cooldowns[i] > 0f)
                {
                    cooldowns[i] = Mathf.Max(0f, cooldowns[i] - dt);
                }
            }
            if (globalDelay > 0f)
            {
                globalDelay = Mathf.Max(0f, globalDelay - dt);
            }
            if (WeaveConfig.Mana.Enabled.Value)
            {
                // Regeneration only runs while mana is enabled, and the result is capped at the
                // configured maximum.
                mana = Mathf.Min(WeaveConfig.Mana.Max.Value, mana + WeaveConfig.Mana.Regen.Value * dt);
            }
        }

        private void LateUpdate()
        {
            display.Update(Time.deltaTime);
        }

        private void OnDestroy()
        {
            display.Destroy();
        }

        public Element GetOrb(int index)
        {
            return index >= 0 && index < orbCount ? orbs[index] : Element.None;
        }

        /// <summary><see cref="SpellId.None"/> until three orbs are held.</summary>
        public SpellId PendingSpell { get { return orbCount == MaxOrbs ? Elements.Compose(orbs[0], orbs[1], orbs[2]) : SpellId.None; } }

        public int CountOrbs(Element element)
        {
            var count = 0;
            for (var i = 0; i < orbCount; i++)
            {
                if (orbs[i] == element)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Oldest gives way when full.</summary>
        public void AddOrbAuthority(Element element)
        {
            // Shifts the two newer orbs down over the oldest, so adding Fire to [Fire, Ice,
            // Lightning] gives [Ice, Lightning, Fire].
            if (orbCount == MaxOrbs)
            {
                orbs[0] = orbs[1];
                orbs[1] = orbs[2];
                orbCount--;
            }
            orbs[orbCount++] = element;
            PublishOrbs();
        }

        private void ClearOrbsAuthority()
        {
            for (var i = 0; i < MaxOrbs; i++)
            {
                orbs[i] = Element.None;
            }
            orbCount = 0;
            PublishOrbs();
        }

        private void PublishOrbs()
        {
            // Pre-increment, skipping 0 on wraparound, so the first published sequence is 1 and 0
            // stays the fresh-receiver value.
            if (++orbSequence == 0) orbSequence = 1;
            OrbSync.Publish(this, Elements.Pack(orbs, orbCount), orbSequence);
        }

        /// <summary>A sequence that doesn't step ahead is an old state; without the ordering, a late packet would put a spent orb back.</summary>
        public void ApplyRemoteOrbs(byte packed, byte sequence)
        {
            if (body && body.hasEffectiveAuthority)
            {
                return;
            }
            // The byte difference is read as a signed byte, so the order survives wraparound: with
            // a stored 250 and an incoming 3, 3 - 250 = -247 becomes +9 and is accepted, while an
            // incoming 249 gives -1 and is dropped. A stored 0 means nothing has been received
            // yet, so any sequence is taken.
            if (unchecked((sbyte)(sequence - orbSequence)) <= 0 && orbSequence != 0)
            {
                return;
            }
            orbSequence = sequence;
            orbCount = Elements.Unpack(packed, orbs);
        }

        public float GetCooldown(SpellId spell)
        {
            return cooldowns[(byte)spell];
        }

        public float GetCooldownTotal(SpellId spell)
        {
            return cooldownTotals[(byte)spell];
        }

        public float ManaCost(SpellId spell)
        {
            var def = SpellBook.Get(spell);
            // Spells with no definition, or any spell while mana is disabled, cost nothing.
            return def != null && WeaveConfig.Mana.Enabled.Value ? def.manaCost.Value : 0f;
        }

        public bool IsSpellReady(SpellId spell)
        {
            return spell != SpellId.None && cooldowns[(byte)spell] <= 0f && globalDelay <= 0f && mana >= ManaCost(spell);
        }

        public float ScaledCooldown(SpellId spell)
        {
            var def = SpellBook.Get(spell);
            var baseCooldown = def != null ? def.cooldown.Value : 0f;
            var primary = body && body.skillLocator ? body.skillLocator.primary : null;
            if (!primary)
            {
                return baseCooldown;
            }
            // The result is floored at 0.5 s but never exceeds the base value: a base of 8 with
            // scale 0.5 and flat reduction 1 gives max(0.5, 3) = 3, while a scale of 1.2 gives
            // min(8, 9.6) = 8.
            return Mathf.Min(baseCooldown, Mathf.Max(0.5f, baseCooldown * primary.cooldownScale - primary.flatCooldownReduction));
        }

        public void CommitCast(SpellId spell)
        {
            // Resolves the cooldown when the cast happens, so cooldown changes made later affect
            // only later casts.
            var cooldown = ScaledCooldown(spell);
            cooldowns[(byte)spell] = cooldown;
            cooldownTotals[(byte)spell] = cooldown;
            globalDelay = WeaveConfig.Cast.GlobalDelay.Value;
            mana -= ManaCost(spell);
            LastCast = spell;
            CastCount++;
            ClearOrbsAuthority();
        }

        public Element NextBoltElement()
        {
            // A single strictly leading element wins, so Ice, Ice, Fire gives Ice. A tie, as in
            // Ice, Fire, Lightning, or an empty set of orbs falls through to the rotation.
            if (WeaveConfig.Bolt.ElementMode.Value == BoltElementMode.DominantOrb)
            {
                var ice = CountOrbs(Element.Ice);
                var lightning = CountOrbs(Element.Lightning);
                var fire = CountOrbs(Element.Fire);
                var max = Mathf.Max(ice, Mathf.Max(lightning, fire));
                var leaders = (ice == max ? 1 : 0) + (lightning == max ? 1 : 0) + (fire == max ? 1 : 0);
                if (max > 0 && leaders == 1)
                {
                    return ice == max ? Element.Ice : lightning == max ? Element.Lightning : Element.Fire;
                }
            }

            // Rotates Fire, Lightning, Ice, and advances only when the rotation is used, so
            // dominant-orb bolts leave its position unchanged.
            var element = (boltCycle % 3) == 0 ? Element.Fire : (boltCycle % 3) == 1 ? Element.Lightning : Element.Ice;
            boltCycle++;
            return element;
        }

        public int NextHand()
        {
            var hand = boltHand;
            // Alternates 0 and 1, starting with 0.
            boltHand = 1 - boltHand;
            return hand;
        }

        public bool HasWeavePrimary()
        {
            var skill = body && body.skillLocator ? body.skillLocator.primary : null;
            return skill && skill.skillDef is ElementalWeave.Skills.WeavePrimarySkillDef;
        }

        private readonly System.Collections.Generic.List<CharacterMaster> imps = new System.Collections.Generic.List<CharacterMaster>();

        /// <summary>
        /// Kills every previously tracked master that still exists before tracking the new list, so
        /// only the latest group stays alive.
        /// </summary>
        public void ReplaceImpsServer(System.Collections.Generic.List<CharacterMaster> newImps)
        {
            foreach (var master in imps)
            {
                if (master)
                {
                    master.TrueKill();
                }
            }
            imps.Clear();
            imps.AddRange(newImps);
        }
    }
}
