using System.Collections.Generic;
using System.Globalization;
using ElementalWeave.Content;
using ElementalWeave.Core;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ElementalWeave.UI
{
    /// <summary>The casting readout drawn above the HUD's own primary ability icon: a row of spell buttons, three orb pips above
    /// them, the selected spell's name beside the pips, and the mana bar on top. It is parented to the HUD's main container, so it
    /// is removed with that HUD and rebuilt when a new one appears.</summary>
    public class WeaveHudPanel : MonoBehaviour
    {
        const float IconSize = 30f;
        const float IconGap = 4f;
        const float PendingScale = 1.45f;
        const float PipSize = 26f;
        /// <summary>
        /// Equal to the button pitch (30 + 4), so pips and buttons line up column by column.
        /// </summary>
        const float PipSpacing = IconSize + IconGap;
        const float OrbRowY = 44f;

        static readonly Color PendingGold = new Color(1f, 0.92f, 0.6f, 1f);

        HUD hud;
        RectTransform root;
        RectTransform anchorIcon;
        RectTransform spellRow;
        /// <summary>
        /// Indexed by SpellId cast to int. Element 0 stays null and every loop starts at 1, so
        /// slots[(int)id] is valid only for real spells.
        /// </summary>
        readonly SpellSlot[] slots = new SpellSlot[11];
        readonly OrbPip[] pips = new OrbPip[WeaveController.MaxOrbs];
        OrbFx fx;
        TextMeshProUGUI spellText;
        GameObject manaRoot;
        Image manaFill;
        TextMeshProUGUI manaText;
        /// <summary>
        /// Starts at -1 so the first frame only records the current cast count and does not pop a
        /// button for a cast that happened before the panel was built.
        /// </summary>
        int seenCasts = -1;
        readonly Vector3[] corners = new Vector3[4];

        Image primarySweep;
        TextMeshProUGUI primaryTimer;

        void Awake()
        {
            hud = GetComponent<HUD>();
        }

        void OnDestroy()
        {
            // The sweep and the timer are parented to the vanilla primary icon rather than to
            // root, so each must be destroyed separately or it would outlive the panel.
            if (root) Object.Destroy(root.gameObject);
            if (primarySweep) Object.Destroy(primarySweep.gameObject);
            if (primaryTimer) Object.Destroy(primaryTimer.gameObject);
        }

        bool Build()
        {
            if (!hud || !hud.mainContainer || hud.skillIcons == null || hud.skillIcons.Length == 0 || !hud.skillIcons[0]) return false;
            // The vanilla primary slot is the layout reference: its icon's position, size, and corner shape.
            var anchor = hud.skillIcons[0];
            // Prefers the icon whose slot is Primary. If none matches, element 0 remains the
            // anchor.
            foreach (var icon in hud.skillIcons)
                if (icon && icon.targetSkillSlot == SkillSlot.Primary)
                {
                    anchor = icon;
                    break;
                }
            anchorIcon = anchor.transform as RectTransform;

            root = NewRect("ElementalWeaveHud", hud.mainContainer.transform);
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(340f, 100f);
            root.gameObject.AddComponent<Canvas>(); // isolate this panel from the canvas's layout rebuilds
            spellRow = NewRect("Spells", root);
            Stretch(spellRow);

            for (var i = 1; i < slots.Length; i++)
            {
                var spell = SpellBook.Get((SpellId)i);
                // Buttons step by PipSpacing (34): slot 1 at x 0, slot 2 at 34, up to slot 10 at
                // 306. With that spacing the three pips sit directly above the first three
                // buttons.
                slots[i] = new SpellSlot(spellRow, i, (i - 1) * PipSpacing, spell != null ? spell.icon : null);
            }

            for (var i = 0; i < pips.Length; i++)
                pips[i] = new OrbPip(root, i, new Vector2(PipSize * 0.5f + i * PipSpacing, OrbRowY + PipSize * 0.5f));

            // The selected spell's name, to the right of the orb row.
            spellText = NewText("SpellName", root, 16f, TextAlignmentOptions.Left);
            Place(spellText.rectTransform, 104f, 43f, 260f, 24f);

            manaRoot = NewRect("Mana", root).gameObject;
            var manaRect = (RectTransform)manaRoot.transform;
            Place(manaRect, 0f, 78f, 200f, 12f);
            Stretch(NewImage("Back", manaRect, WeaveAssets.UiSquare, new Color(0.05f, 0.07f, 0.15f, 0.8f)).rectTransform);
            manaFill = NewImage("Fill", manaRect, WeaveAssets.UiSquare, new Color(0.3f, 0.55f, 1f, 0.95f));
            Stretch(manaFill.rectTransform);
            manaFill.type = Image.Type.Filled;
            manaFill.fillMethod = Image.FillMethod.Horizontal;
            manaText = NewText("Text", manaRect, 11f, TextAlignmentOptions.Center);
            Stretch(manaText.rectTransform);

            // Flying particles and bolts, drawn above everything else in the panel (see OrbFx).
            var fxLayer = NewRect("OrbFx", root);
            Stretch(fxLayer);
            fx = new OrbFx(fxLayer);

            // A sweep over the vanilla primary icon, shown only while the selected spell cannot be cast yet. Parented to the
            // icon's own art so it sits on top of the icon.
            var primaryArt = anchor.iconImage ? anchor.iconImage.transform : anchor.transform;
            primarySweep = NewImage("ElementalWeaveCastSweep", primaryArt, WeaveAssets.UiSquare, new Color(0f, 0f, 0f, 0.6f));
            Stretch(primarySweep.rectTransform);
            primarySweep.type = Image.Type.Filled;
            primarySweep.fillMethod = Image.FillMethod.Radial360;
            primarySweep.fillOrigin = (int)Image.Origin360.Top;
            primarySweep.fillClockwise = false;

            // A countdown on that sweep, consistent with the spell slots' own timers.
            primaryTimer = NewText("ElementalWeaveCastTimer", primaryArt, 22f, TextAlignmentOptions.Center);
            Stretch(primaryTimer.rectTransform);
            return true;
        }

        /// <summary>Poll-drive the elements from controller state. The panel is built lazily the first time it is enabled,
        /// then shown or hidden each frame.</summary>
        void LateUpdate()
        {
            WeaveController weave = null;
            var body = hud ? hud.targetBodyObject : null;
            if (body) weave = body.GetComponent<WeaveController>();
            // Only the owner of the body sees the panel.
            var enable = weave && WeaveConfig.General.ShowHud.Value && body.GetComponent<CharacterBody>().hasEffectiveAuthority;
            // Building is lazy and retried. While the panel is disabled, or the HUD's primary icon
            // is not there yet, nothing is built and the frame ends. A failed Build leaves root
            // unset, so the next frame tries again.
            if (!root && (!enable || !Build())) return;
            var wasActive = root.gameObject.activeSelf;
            root.gameObject.SetActive(enable);
            if (!enable)
            {
                // Hiding root does not reach these two objects, which live under the vanilla icon.
                // Without this line they would stay drawn over the primary icon while the panel is
                // off.
                primarySweep.gameObject.SetActive(false);
                primaryTimer.gameObject.SetActive(false);
                return;
            }
            // Particles left in flight while the panel was hidden are cleared when it reappears.
            if (!wasActive) fx.Clear();
            // Snap to the primary icon's top-left corner each frame, then sit a little above it.
            if (anchorIcon)
            {
                // Moving root to the icon's top-left corner in world space, then adding 10 to
                // anchoredPosition, keeps the offset in the panel's own units whatever the canvas
                // scale.
                anchorIcon.GetWorldCorners(corners); // bottom-left, top-left, top-right, bottom-right (world space)
                root.transform.position = corners[1];
                root.anchoredPosition += new Vector2(0f, 10f);
            }
            // Clamping dt to 0.05 keeps the stiff pop spring and the particle integration from
            // overshooting after a hitch frame. A one-second stall is integrated as a single 0.05
            // step.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);
            var time = Time.time;
            var pending = weave.PendingSpell;
            if (seenCasts != weave.CastCount)
            {
                // The pop needs a baseline: it fires only when the count moves after one has been
                // seen, and never for SpellId.None, which has no button.
                if (seenCasts >= 0 && weave.LastCast != SpellId.None) slots[(int)weave.LastCast].Pop();
                seenCasts = weave.CastCount;
            }
            for (var i = 1; i < slots.Length; i++)
            {
                var id = (SpellId)i;
                var slot = slots[i];
                var cooldown = weave.GetCooldown(id);
                var total = weave.GetCooldownTotal(id);
                // Guarding total > 0 avoids dividing by zero. With no remaining cooldown the wipe
                // is empty.
                slot.sweep.fillAmount = cooldown > 0f && total > 0f ? cooldown / total : 0f;
                slot.timer.text = cooldown > 0f ? Seconds(cooldown) : "";
                var isPending = id == pending;
                // Raising the button only when it first becomes pending avoids reordering siblings
                // every frame. It is drawn last so its 1.45x enlargement covers its neighbours.
                if (isPending && !slot.wasPending) slot.rect.SetAsLastSibling();
                slot.wasPending = isPending;
                slot.Animate(isPending, dt, time);
            }
            for (var i = 0; i < pips.Length; i++)
            {
                var hasNext = i + 1 < pips.Length;
                // Only the last pip has no neighbour. A pip passes the next pip's centre and
                // whether that pip is also lightning, so linked lightning orbs can arc across.
                pips[i].Animate(weave.GetOrb(i), dt, time, fx, hasNext ? pips[i + 1].center : (Vector2?)null, hasNext && weave.GetOrb(i + 1) == Element.Lightning);
            }
            fx.Update(dt);

            // The selected spell's name: gold when ready, followed by the remaining delay or a mana warning otherwise.
            var spell = SpellBook.Get(pending);
            if (spell == null) spellText.text = "<color=#9AA3B5>" + Language.GetString("ELEMENTALWEAVE_HUD_HINT") + "</color>";
            else
            {
                var name = Language.GetString(spell.NameToken);
                // The readout shows whichever lockout ends later. For example, a 0.4 s cooldown
                // under a 1.2 s global delay shows "1.2".
                var delay = Mathf.Max(weave.GetCooldown(pending), weave.GlobalDelayRemaining);
                var noMana = weave.Mana < weave.ManaCost(pending);
                spellText.text = delay > 0f ? name + "  <color=#FF7A6B>" + Seconds(delay) + "</color>"
                    : noMana ? name + "  <color=#7FA8FF>" + Language.GetString("ELEMENTALWEAVE_HUD_NOMANA") + "</color>" : "<color=#FFE9A0>" + name + "</color>";
            }

            var showMana = WeaveConfig.Mana.Enabled.Value;
            manaRoot.SetActive(showMana);
            if (showMana)
            {
                // Clamping the cap to at least 1 keeps fillAmount from dividing by a zero or
                // negative configured maximum.
                var cap = Mathf.Max(1f, WeaveConfig.Mana.Max.Value);
                manaFill.fillAmount = weave.Mana / cap;
                // Current mana is floored and the cap is rounded, so 49.8 of 50 reads "49 / 50"
                // and the bar shows full only once the mana is actually full.
                manaText.text = Language.GetString("ELEMENTALWEAVE_HUD_MANA") + " " + Mathf.FloorToInt(weave.Mana) + " / " + Mathf.RoundToInt(cap);
            }

            // The casting sweep shows while a selected spell is on the weave primary and not ready. The timer is whichever
            // lockout is longer: the spell's cooldown or the global delay.
            var showCast = spell != null && weave.HasWeavePrimary() && !weave.IsSpellReady(pending);
            primarySweep.gameObject.SetActive(showCast);
            primaryTimer.gameObject.SetActive(showCast);
            if (showCast)
            {
                var cooldown = weave.GetCooldown(pending);
                var total = weave.GetCooldownTotal(pending);
                // When the spell is locked only by the global delay, cooldown is zero, so the
                // sweep shows a full cover instead of an empty one.
                primarySweep.fillAmount = cooldown > 0f && total > 0f ? cooldown / total : 1f;
                var delay = Mathf.Max(cooldown, weave.GlobalDelayRemaining);
                primaryTimer.text = delay > 0f ? Seconds(delay) : "";
            }
        }

        /// <summary>One orb pip: the ball itself, then a flourish that matches the element it is showing.
        /// Scale, glow and the inner glyph animate on the pip itself, while particles and bolts are spawned into OrbFx.</summary>
        sealed class OrbPip
        {
            internal readonly Vector2 center;
            readonly int index;
            readonly RectTransform rect;
            readonly Image glow;
            readonly Image ball;
            readonly Image inner;
            readonly Image shine;
            Element shown = Element.None;
            float pop;
            float spawnA;
            float spawnB;
            float boltTimer;
            float innerFlash; // lightning: the inner core flashes white when the bolt re-strikes

            internal OrbPip(RectTransform parent, int index, Vector2 center)
            {
                this.index = index;
                this.center = center;
                rect = NewRect("Orb" + index, parent);
                rect.anchorMin = rect.anchorMax = Vector2.zero;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = center;
                rect.sizeDelta = new Vector2(PipSize, PipSize);
                glow = NewImage("Glow", rect, WeaveAssets.UiGlow, Color.clear);
                Centre(glow.rectTransform, PipSize * 2.3f);
                ball = NewImage("Ball", rect, WeaveAssets.UiRing, Color.white);
                Stretch(ball.rectTransform);
                inner = NewImage("Inner", rect, null, Color.clear);
                Centre(inner.rectTransform, PipSize * 0.62f);
                shine = NewImage("Shine", rect, WeaveAssets.UiGlow, Color.clear);
                Centre(shine.rectTransform, PipSize * 0.42f);
                shine.rectTransform.anchoredPosition = new Vector2(-PipSize * 0.17f, PipSize * 0.2f);
                Show(Element.None);
            }

            void Show(Element element)
            {
                shown = element;
                var empty = element == Element.None;
                ball.sprite = empty ? WeaveAssets.UiRing : WeaveAssets.UiOrbBall;
                ball.color = empty ? new Color(1f, 1f, 1f, 0.22f) : Elements.ColorOf(element);
                shine.color = empty ? Color.clear : new Color(1f, 1f, 1f, 0.7f);
                inner.sprite = element == Element.Fire ? WeaveAssets.UiFlame
                    : element == Element.Ice ? WeaveAssets.UiSnowflake
                    : element == Element.Lightning ? WeaveAssets.UiGlow  // the bolt itself is drawn by OrbFx; this is just a faint core
                    : WeaveAssets.UiGlow;
                // Rotation and scale are reset on every change, so an ice glyph's spin or a fire
                // glyph's stretch does not carry over to the next element.
                inner.rectTransform.localRotation = Quaternion.identity;
                inner.rectTransform.localScale = Vector3.one;
                Centre(inner.rectTransform, PipSize * (element == Element.Fire ? 0.66f : 0.62f));
                // Fire's glyph is narrower than it is tall (13 by about 17). The other elements
                // keep the square 0.62 size set on the previous line.
                if (element == Element.Fire) inner.rectTransform.sizeDelta = new Vector2(PipSize * 0.5f, PipSize * 0.66f);
                if (empty) { inner.color = Color.clear; glow.color = Color.clear; }
            }

            internal void Animate(Element orb, float dt, float time, OrbFx fx, Vector2? next, bool nextIsLightning)
            {
                if (orb != shown)
                {
                    // A change of element first releases the old element's burst at this pip, then
                    // redraws. Emptying an orb therefore still bursts, while filling an empty one
                    // only pops.
                    if (shown != Element.None) fx.Burst(shown, center);
                    Show(orb);
                    if (orb != Element.None) pop = 1f;
                }
                pop = Mathf.MoveTowards(pop, 0f, dt * 4f);
                // Pop decays at 4 per second, so the scale goes from 1.55 (pop 1) back to 1 in
                // 0.25 s. Squaring the pop makes the settle ease out.
                var baseScale = 1f + 0.55f * pop * pop;
                if (shown == Element.None)
                {
                    rect.localScale = Vector3.one;
                    return;
                }
                var color = Elements.ColorOf(shown);
                var phase = index * 1.7f; // de-sync the pips so three orbs do not pulse in lockstep
                switch (shown)
                {
                    case Element.Ice:
                        // Slow pulse: the orb is ready and waiting.
                        rect.localScale = Vector3.one * baseScale;
                        glow.color = Alpha(color, 0.45f + 0.1f * Mathf.Sin(time * 2.2f + phase) + pop * 0.5f);
                        inner.color = new Color(1f, 1f, 1f, 0.8f);
                        inner.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -time * 25f - phase * 30f);
                        // Crystal flakes drift off the orb and fall, with the odd glint around it.
                        spawnA += dt * 7f;
                        // Fractional spawn accumulators keep the rate independent of frame rate.
                        // At 7 per second and dt 0.016 one flake appears about every nine frames,
                        // and a long frame can emit several.
                        while (spawnA >= 1f) { fx.Snowflake(center, 1f); spawnA -= 1f; }
                        spawnB += dt * 3f;
                        while (spawnB >= 1f) { fx.Glint(center + Random.insideUnitCircle * (PipSize * 0.6f)); spawnB -= 1f; }
                        break;
                    case Element.Lightning:
                        // Crackle: a noisy flicker with bolts arcing between linked orbs or jumping out of the orb.
                        var flicker = Mathf.PerlinNoise(time * 9f, phase);
                        rect.localScale = Vector3.one * (baseScale * (0.96f + 0.06f * flicker));
                        glow.color = Alpha(color, 0.3f + 0.35f * flicker + innerFlash * 0.4f + pop * 0.5f);
                        // The flash set on each re-strike fades out over about 1/6 s.
                        innerFlash = Mathf.MoveTowards(innerFlash, 0f, dt * 6f);
                        inner.color = new Color(1f, 1f, 1f, 0.25f + 0.3f * flicker + innerFlash * 0.6f);
                        boltTimer -= dt;
                        if (boltTimer <= 0f)
                        {
                            // Re-strikes come every 0.07 to 0.28 s, each one flashing the core.
                            boltTimer = Random.Range(0.07f, 0.28f);
                            innerFlash = 1f;
                            // With a lightning neighbour, 40% of strikes arc to it. The rest spark
                            // outward.
                            if (next.HasValue && nextIsLightning && Random.value < 0.4f)
                            {
                                // Linked orbs arc across to each other rather than off to the side.
                                var dir = (next.Value - center).normalized;
                                // Both ends are inset by 0.42 of a pip from the centres, so the
                                // arc runs rim to rim rather than across the balls.
                                fx.Bolt(center + dir * (PipSize * 0.42f), next.Value - dir * (PipSize * 0.42f), color, 3f);
                            }
                            else
                            {
                                fx.OutwardBolt(center, color);
                                if (Random.value < 0.45f) fx.OutwardBolt(center, color); // occasional double spark
                            }
                        }
                        break;
                    case Element.Fire:
                        // Lick: a flickering flame that roils on its own axis, with embers drifting off it.
                        var lick = Mathf.PerlinNoise(time * 7f, phase + 10f);
                        var roil = Mathf.Sin(time * 11f + phase) * 6f;
                        rect.localScale = Vector3.one * (baseScale * (0.97f + 0.05f * lick));
                        glow.color = Alpha(color, 0.4f + 0.3f * lick + pop * 0.5f);
                        inner.color = new Color(1f, 0.93f, 0.6f, 0.65f + 0.3f * lick);
                        inner.rectTransform.localRotation = Quaternion.Euler(0f, 0f, roil);
                        inner.rectTransform.localScale = new Vector3(1f, 0.9f + 0.25f * lick, 1f);
                        spawnA += dt * 22f;
                        while (spawnA >= 1f) { fx.Flame(center, 1f); spawnA -= 1f; }
                        spawnB += dt * 3.5f;
                        while (spawnB >= 1f) { fx.Ember(center); spawnB -= 1f; }
                        break;
                }
            }
        }

        /// <summary>One-shot particles and bolt arcs on their own layer of the panel. Pools grow on demand and recycle,
        /// capped in total to keep spike frames flat.</summary>
        sealed class OrbFx
        {
            const int BoltSegments = 4;

            static readonly Color SnowWhite = new Color(0.92f, 0.98f, 1f, 0.95f);
            static readonly Color SnowEnd = new Color(0.55f, 0.85f, 1f, 0f);
            static readonly Color FlameHot = new Color(1f, 0.93f, 0.55f, 0.95f);
            static readonly Color FlameEnd = new Color(0.85f, 0.15f, 0.04f, 0f);
            static readonly Color EmberHot = new Color(1f, 0.82f, 0.4f, 1f);
            static readonly Color EmberEnd = new Color(1f, 0.35f, 0.1f, 0f);

            sealed class Particle
            {
                internal Image image;
                internal RectTransform rect;
                internal bool active;
                internal Vector2 position;
                internal Vector2 velocity;
                internal Vector2 acceleration;
                internal float age;
                internal float life;
                internal float size0;
                internal float size1;
                internal float aspect;
                internal float rotation;
                internal float spin;
                internal float wobble;
                internal float wobbleSpeed;
                internal float phase;
                internal Color color0;
                internal Color color1;
            }

            /// <summary>A lightning arc: four glow/core segment pairs laid end to end along a jagged polyline that is
            /// re-rolled halfway through its life, like a real strike snapping to a new path.</summary>
            sealed class Arc
            {
                internal bool active;
                internal bool rerolled;
                internal Vector2 from;
                internal Vector2 to;
                internal float age;
                internal float life;
                internal float jitter;
                internal Color color;
                internal readonly Image[] glow = new Image[BoltSegments];
                internal readonly Image[] core = new Image[BoltSegments];
                internal readonly Vector2[] points = new Vector2[BoltSegments + 1];
            }

            readonly RectTransform layer;
            readonly List<Particle> particles = new List<Particle>();
            readonly List<Arc> arcs = new List<Arc>();

            internal OrbFx(RectTransform layer)
            {
                this.layer = layer;
            }

            internal void Clear()
            {
                foreach (var particle in particles) Hide(particle);
                foreach (var arc in arcs) HideArc(arc);
            }

            // --- Spawners (all positions are panel-local) ---

            internal void Snowflake(Vector2 center, float speed)
            {
                var direction = Random.insideUnitCircle.normalized;
                var mid = Random.Range(8f, 11f);
                Spawn(
                    WeaveAssets.UiSnowflake,
                    center + direction * (PipSize * 0.42f),
                    (direction * Random.Range(10f, 17f) + new Vector2(0f, -3f)) * speed,
                    new Vector2(0f, -12f),
                    Random.Range(1f, 1.5f),
                    mid,
                    mid * 0.5f,
                    1f,
                    SnowWhite,
                    SnowEnd,
                    Random.Range(-140f, 140f),
                    1.5f,
                    3f);
            }

            internal void Glint(Vector2 position)
            {
                Spawn(WeaveAssets.UiGlow, position, Vector2.zero, Vector2.zero, 0.35f, 9f, 0f, 1f, Color.white, new Color(0.7f, 0.9f, 1f, 0f), 0f, 0f, 0f);
            }

            internal void Flame(Vector2 center, float speed)
            {
                var start = center + new Vector2(Random.Range(-0.3f, 0.3f), Random.Range(-0.05f, 0.3f)) * PipSize;
                var mid = Random.Range(11f, 15f);
                var particle = Spawn(
                    WeaveAssets.UiFlame,
                    start,
                    new Vector2(Random.Range(-3f, 3f), Random.Range(22f, 34f)) * speed,
                    new Vector2(0f, 16f),
                    Random.Range(0.4f, 0.65f),
                    mid,
                    3f,
                    0.75f,
                    FlameHot,
                    FlameEnd,
                    0f,
                    1.8f,
                    14f);
                particle.rotation = Random.Range(-12f, 12f);
            }

            internal void Ember(Vector2 center)
            {
                Spawn(WeaveAssets.UiGlow, center + new Vector2(Random.Range(-0.3f, 0.3f), 0.3f) * PipSize,
                    new Vector2(Random.Range(-6f, 6f), Random.Range(20f, 32f)),
                    Vector2.zero, Random.Range(0.7f, 1.1f), 5f, 2f, 1f, EmberHot, EmberEnd, 0f, 3f, 9f);
            }

            /// <summary>A short jagged bolt that leaves the pip itself, with flaring sparks at its tip.</summary>
            internal void OutwardBolt(Vector2 center, Color color)
            {
                var direction = Random.insideUnitCircle.normalized;
                var start = center + direction * (PipSize * 0.4f);
                var end = start + (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-25f, 25f)) * (Vector3)direction) * Random.Range(12f, 20f);
                Bolt(start, end, color, 4.5f);
                for (var i = 0; i < 2; i++)
                    Spawn(WeaveAssets.UiGlow, end, Random.insideUnitCircle * 25f, Vector2.zero, 0.25f, 6f, 0f, 1f, Color.white, Alpha(color, 0f), 0f, 0f, 0f);
            }

            /// <summary>A jagged arc that snaps between two points and then lingers and fades (never shrinks or drifts), so a
            /// strike reads as sizzling instead of sliding.</summary>
            internal void Bolt(Vector2 from, Vector2 to, Color color, float jitter)
            {
                Arc arc = null;
                foreach (var candidate in arcs)
                    if (!candidate.active) { arc = candidate; break; }
                if (arc == null)
                {
                    // At 12 arcs all live, a new bolt is dropped rather than allocating more
                    // images.
                    if (arcs.Count >= 12) return;
                    arc = new Arc();
                    for (var i = 0; i < BoltSegments; i++)
                    {
                        arc.glow[i] = NewImage("ArcGlow", layer, WeaveAssets.UiSquare, Color.clear);
                        arc.core[i] = NewImage("ArcCore", layer, WeaveAssets.UiSquare, Color.clear);
                        Segment(arc.glow[i].rectTransform);
                        Segment(arc.core[i].rectTransform);
                    }
                    arcs.Add(arc);
                }
                arc.active = true;
                arc.rerolled = false;
                arc.from = from;
                arc.to = to;
                arc.age = 0f;
                arc.life = Random.Range(0.1f, 0.18f);
                arc.jitter = jitter;
                arc.color = color;
                Jag(arc);
            }

            /// <summary>The element's release, scaled to the pips: a snowburst, a bolt spark, or a flame flare.</summary>
            internal void Burst(Element element, Vector2 center)
            {
                switch (element)
                {
                    case Element.Ice:
                        for (var i = 0; i < 8; i++) Snowflake(center, 2.6f);
                        break;
                    case Element.Lightning:
                        for (var i = 0; i < 3; i++) OutwardBolt(center, Elements.LightningColor);
                        break;
                    case Element.Fire:
                        for (var i = 0; i < 6; i++) { Flame(center, 1.8f); Ember(center); }
                        break;
                }
            }

            // --- Integration ---

            internal void Update(float dt)
            {
                foreach (var particle in particles)
                {
                    if (!particle.active) continue;
                    particle.age += dt;
                    // An expired particle is hidden before it is moved, so it is never drawn past
                    // its life.
                    if (particle.age >= particle.life) { Hide(particle); continue; }
                    var t = particle.age / particle.life;
                    particle.velocity += particle.acceleration * dt;
                    particle.position += particle.velocity * dt;
                    particle.rotation += particle.spin * dt;
                    var size = Mathf.Lerp(particle.size0, particle.size1, t);
                    particle.rect.anchoredPosition = particle.position + new Vector2(particle.wobble * Mathf.Sin(particle.phase + particle.age * particle.wobbleSpeed), 0f);
                    particle.rect.sizeDelta = new Vector2(size * particle.aspect, size);
                    particle.rect.localRotation = Quaternion.Euler(0f, 0f, particle.rotation);
                    var color = Color.Lerp(particle.color0, particle.color1, t);
                    // Alpha ramps in over the first 12% of life. On a 1 s snowflake that is 0.12
                    // s, after which the colour lerp alone fades it.
                    color.a *= Mathf.Clamp01(t / 0.12f); // fade in, then colour-to-colour fade out
                    particle.image.color = color;
                }
                foreach (var arc in arcs)
                {
                    if (!arc.active) continue;
                    arc.age += dt;
                    if (arc.age >= arc.life) { HideArc(arc); continue; }
                    // The path is re-rolled once, at half life. For example, with a 0.14 s life
                    // the new path appears at 0.07 s.
                    if (!arc.rerolled && arc.age >= arc.life * 0.5f) { arc.rerolled = true; Jag(arc); }
                    // Hold bright, then fade: `fade` falls from 1 to 0, squared for a hard tail.
                    var fade = 1f - Mathf.Pow(arc.age / arc.life, 2f);
                    for (var i = 0; i < BoltSegments; i++)
                    {
                        arc.glow[i].color = Alpha(arc.color, 0.5f * fade);
                        arc.core[i].color = new Color(1f, 1f, 1f, fade);
                    }
                }
            }

            void Jag(Arc arc)
            {
                var delta = arc.to - arc.from;
                // If from equals to, the normal is zero, so the sway has no effect and the
                // segments collapse to a point.
                var normal = new Vector2(-delta.y, delta.x).normalized;
                for (var i = 0; i <= BoltSegments; i++)
                {
                    var t = i / (float)BoltSegments;
                    // The ends pin to from/to; every point between wobbles across the line by up to the jitter.
                    var sway = i == 0 || i == BoltSegments ? 0f : Random.Range(-1f, 1f) * arc.jitter;
                    arc.points[i] = arc.from + delta * t + normal * sway;
                }
                for (var i = 0; i < BoltSegments; i++)
                {
                    Lay(arc.glow[i].rectTransform, arc.points[i], arc.points[i + 1], 6f);
                    Lay(arc.core[i].rectTransform, arc.points[i], arc.points[i + 1], 2f);
                }
            }

            /// <summary>A zero-anchored strip pivoting on its left edge, so Lay can aim it point to point.</summary>
            static void Segment(RectTransform rect)
            {
                rect.anchorMin = rect.anchorMax = Vector2.zero;
                rect.pivot = new Vector2(0f, 0.5f);
            }

            static void Lay(RectTransform rect, Vector2 a, Vector2 b, float width)
            {
                var delta = b - a;
                rect.anchoredPosition = a;
                // For example, a 6-wide glow segment is lengthened by 1.8 units, so rotated strips
                // overlap at the bends.
                rect.sizeDelta = new Vector2(delta.magnitude + width * 0.3f, width); // the slight stretch hides the joints
                rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            }

            // --- Pool ---

            Particle Spawn(Sprite sprite, Vector2 position, Vector2 velocity, Vector2 acceleration, float life, float size0, float size1, float aspect,
                Color color0, Color color1, float spin, float wobble, float wobbleSpeed)
            {
                Particle particle = null;
                foreach (var candidate in particles)
                    if (!candidate.active) { particle = candidate; break; }
                if (particle == null)
                {
                    // At 160 particles the new one overwrites a random live particle, so a burst
                    // never grows the pool further.
                    if (particles.Count >= 160) particle = particles[Random.Range(0, particles.Count)]; // pool full: reuse a random live one
                    else
                    {
                        particle = new Particle();
                        particle.image = NewImage("Particle", layer, sprite, Color.clear);
                        particle.rect = particle.image.rectTransform;
                        particle.rect.anchorMin = particle.rect.anchorMax = Vector2.zero;
                        particle.rect.pivot = new Vector2(0.5f, 0.5f);
                        particles.Add(particle);
                    }
                }
                particle.active = true;
                particle.image.enabled = true;
                particle.image.sprite = sprite;
                // Cleared until the first Update, so a reused image never shows its previous
                // colour for a frame.
                particle.image.color = Color.clear;
                particle.position = position;
                particle.velocity = velocity;
                particle.acceleration = acceleration;
                particle.age = 0f;
                particle.life = life;
                particle.size0 = size0;
                particle.size1 = size1;
                particle.aspect = aspect;
                // Only spinning particles start at a random angle. Flames and glints stay upright
                // unless rotation is set afterwards, as Flame does.
                particle.rotation = Random.Range(0f, 360f) * (spin != 0f ? 1f : 0f);
                particle.spin = spin;
                particle.wobble = wobble;
                particle.wobbleSpeed = wobbleSpeed;
                particle.phase = Random.Range(0f, 6.3f);
                particle.color0 = color0;
                particle.color1 = color1;
                particle.rect.anchoredPosition = position;
                particle.rect.sizeDelta = new Vector2(size0 * aspect, size0);
                return particle;
            }

            static void Hide(Particle particle)
            {
                particle.active = false;
                if (particle.image) particle.image.enabled = false;
            }

            static void HideArc(Arc arc)
            {
                arc.active = false;
                for (var i = 0; i < BoltSegments; i++)
                {
                    arc.glow[i].color = Color.clear;
                    arc.core[i].color = Color.clear;
                }
            }
        }

        /// <summary>One spell button: a square holding the spell's ability icon, with a dark cooldown wipe and a countdown
        /// over it. The pending spell's button grows, gains a gold ring with a soft breathing glow and is raised above its
        /// siblings (so the enlarged icon is not hidden behind its neighbours). Each cast of the spell fires a spring pop and a
        /// white flash across the button.</summary>
        sealed class SpellSlot
        {
            const float Stiffness = 320f;
            const float Damping = 19f;
            const float PopImpulse = 11f;

            internal readonly RectTransform rect;
            internal readonly Image sweep;
            internal readonly TextMeshProUGUI timer;
            internal bool wasPending;
            readonly Image glow;
            readonly Image frame;
            readonly Image flash;
            float velocity;
            float flashAlpha;
            float scale = 1f;

            internal SpellSlot(RectTransform parent, int index, float x, Sprite sprite)
            {
                rect = NewRect("Spell" + index, parent);
                rect.anchorMin = rect.anchorMax = Vector2.zero;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(x + IconSize * 0.5f, IconSize * 0.5f);
                rect.sizeDelta = new Vector2(IconSize, IconSize);

                glow = NewImage("Glow", rect, WeaveAssets.UiGlow, Clear(PendingGold));
                Centre(glow.rectTransform, IconSize * 2.1f);
                frame = NewImage("Frame", rect, WeaveAssets.UiSquare, Clear(PendingGold));
                Centre(frame.rectTransform, IconSize + IconGap);

                var art = NewImage("Icon", rect, sprite, Color.white);
                Stretch(art.rectTransform);

                sweep = NewImage("Sweep", art.rectTransform, WeaveAssets.UiSquare, new Color(0f, 0f, 0f, 0.7f));
                Stretch(sweep.rectTransform);
                sweep.type = Image.Type.Filled;
                // The wipe drains counter-clockwise, starting at the top.
                sweep.fillMethod = Image.FillMethod.Radial360;
                sweep.fillOrigin = (int)Image.Origin360.Top;
                sweep.fillClockwise = false;

                // The cast flash, on top of the icon and its wipe.
                flash = NewImage("Flash", art.rectTransform, WeaveAssets.UiSquare, new Color(1f, 1f, 1f, 0f));
                Stretch(flash.rectTransform);

                // Above the wipe and the flash, so the countdown stays readable.
                timer = NewText("Timer", art.rectTransform, 13f, TextAlignmentOptions.Center);
                Stretch(timer.rectTransform);
            }

            /// <summary>A cast landed: launch the button, flash it white, and let the spring settle it.</summary>
            internal void Pop()
            {
                velocity += PopImpulse;
                flashAlpha = 1f;
            }

            /// <summary>Integrate the pop spring and drive the pending ring's glow. No per-frame allocation; just a spring, a glow
            /// alpha, a pop flash, and a scale assignment.</summary>
            internal void Animate(bool pending, float dt, float time)
            {
                // The target scale is 1.45 while the spell is pending and 1 otherwise. A Pop adds
                // velocity on top, so even a pending button bounces.
                var targetScale = pending ? PendingScale : 1f;
                // Semi-implicit Euler on a damped spring.
                velocity += (Stiffness * (targetScale - scale) - Damping * velocity) * dt;
                scale += velocity * dt;
                rect.localScale = new Vector3(scale, scale, 1f);

                // Maps the scale onto 0..1: 1.0 gives 0 and 1.45 gives 1. Overshoot from a pop is
                // clamped.
                var grow = Mathf.Clamp01((scale - 1f) / (PendingScale - 1f));
                var breathe = 0.5f + 0.15f * Mathf.Sin(time * 5f);
                // The soft halo behind the enlarged icon, and the gold ring right against its edge; each carries the pop flash.
                glow.color = Alpha(PendingGold, grow * breathe + flashAlpha * 0.5f);
                // Taking the larger of the two lets a cast flash a non-pending button's ring to
                // full gold.
                frame.color = Alpha(PendingGold, Mathf.Max(grow, flashAlpha));

                // A quick white flash over the button whenever it fires, fading to nothing.
                flashAlpha = Mathf.MoveTowards(flashAlpha, 0f, dt * 3f);
                flash.color = new Color(1f, 1f, 1f, flashAlpha * 0.75f);
            }
        }

        // ----- Styled-UI construction -----

        static UnityEngine.Color Alpha(UnityEngine.Color color, float alpha)
        {
            return new UnityEngine.Color(color.r, color.g, color.b, UnityEngine.Mathf.Clamp01(alpha));
        }

        static UnityEngine.Color Clear(UnityEngine.Color color)
        {
            return Alpha(color, 0f);
        }

        /// <summary>A cooldown or delay figure: one decimal under a second, rounded up to whole seconds above, invariant so
        /// "0,5" never appears.</summary>
        static string Seconds(float value)
        {
            // Values under a second show one decimal. Anything from 1 s up rounds up, so 2.1 s
            // reads "3" and never reads "0" while time remains.
            return value < 1f ? value.ToString("0.0", CultureInfo.InvariantCulture) : Mathf.CeilToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            // Copying the parent's layer keeps new objects on the same layer as the rest of the
            // HUD.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            // Keep the HUD's own layout groups from moving this panel's elements.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            return rect;
        }

        static Image NewImage(string name, Transform parent, Sprite sprite, Color color)
        {
            var image = NewRect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // No raycast targets, so the overlay never blocks clicks on HUD elements beneath it.
            image.raycastTarget = false;
            image.preserveAspect = false; // sprites resize to their rect
            return image;
        }

        /// <summary>A HUD text component using the game's own text class; plain white, no word wrapping, rich text enabled.</summary>
        static TextMeshProUGUI NewText(string name, Transform parent, float size, TextAlignmentOptions alignment)
        {
            var text = NewRect(name, parent).gameObject.AddComponent<HGTextMeshProUGUI>();
            text.fontSize = size;
            text.alignment = alignment;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            text.richText = true;
            text.color = UnityEngine.Color.white;
            return text;
        }

        static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        static void Centre(RectTransform rect, float size)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(size, size);
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
