// Stand-in for UnityEngine's UI layer (RectTransform, Canvas, CanvasGroup, UnityEngine.UI graphics and
// buttons, UnityEvent) and TextMeshPro text. Nothing is drawn: layout is computed so rectangles and
// corners can be read, and the screen dump prints the tree.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        private Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), pivotValue = new Vector2(0.5f, 0.5f);
        private Vector2 size = new Vector2(100f, 100f), anchored;

        internal void CopyLayout(RectTransform o)
        {
            min = o.min; max = o.max; pivotValue = o.pivotValue; size = o.size; anchored = o.anchored;
        }

        public Vector2 anchorMin { get => min; set { min = value; Relayout(); } }
        public Vector2 anchorMax { get => max; set { max = value; Relayout(); } }
        public Vector2 pivot { get => pivotValue; set { pivotValue = value; Relayout(); } }
        public Vector2 sizeDelta { get => size; set { size = value; Relayout(); } }
        public Vector2 anchoredPosition { get => anchored; set { anchored = value; Relayout(); } }

        public Vector2 offsetMin
        {
            get => anchored - new Vector2(size.x * pivotValue.x, size.y * pivotValue.y);
            set { Vector2 d = value - offsetMin; size -= d; anchored += new Vector2(d.x * (1f - pivotValue.x), d.y * (1f - pivotValue.y)); Relayout(); }
        }

        public Vector2 offsetMax
        {
            get => anchored + new Vector2(size.x * (1f - pivotValue.x), size.y * (1f - pivotValue.y));
            set { Vector2 d = value - offsetMax; size += d; anchored += new Vector2(d.x * pivotValue.x, d.y * pivotValue.y); Relayout(); }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The rectangle in local space, from the parent's rectangle, the anchors and sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = p.width * (max.x - min.x) + size.x, h = p.height * (max.y - min.y) + size.y;
                return new Rect(-pivotValue.x * w, -pivotValue.y * h, w, h);
            }
        }

        /// <summary>Places the pivot: the anchors' point in the parent, moved by anchoredPosition.</summary>
        internal void Relayout()
        {
            Vector2 a = AnchorPoint;
            local = new Vector3(a.x + anchored.x, a.y + anchored.y, local.z);
            foreach (var child in children) if (child is RectTransform r) r.Relayout();
        }

        private Vector2 AnchorPoint
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.x + p.width * Mathf.Lerp(min.x, max.x, pivotValue.x), p.y + p.height * Mathf.Lerp(min.y, max.y, pivotValue.y));
            }
        }

        /// <summary>Setting position or localPosition moves anchoredPosition with it.</summary>
        internal override void Moved()
        {
            anchored = (Vector2)local - AnchorPoint;
            foreach (var child in children) if (child is RectTransform r) r.Relayout();
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Relayout();
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen space is world space for overlay canvases in the stand-in.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera)
        {
            // The camera argument is never read, so camera and world-space canvases are tested as
            // overlays. Unity projects the point through that camera.
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            // Only the bottom-left and top-right corners bound the test, so it checks an
            // axis-aligned box. Unity tests the point in the rectangle's own local space, so a
            // rotated rectangle can give a different answer here.
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c) top = c;
                return top;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color c)
        {
            int B(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
            return B(c.r).ToString("X2") + B(c.g).ToString("X2") + B(c.b).ToString("X2") + B(c.a).ToString("X2");
        }
    }
}

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => (listeners ??= new List<UnityAction>()).Add(call);
        public void RemoveAllListeners() => listeners?.Clear();
        public void Invoke() { foreach (var l in (listeners ?? new List<UnityAction>()).ToArray()) l(); }
    }

    public delegate void UnityAction();
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public float fillAmount = 1f;
        public bool preserveAspect;
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor;
        public float colorMultiplier;
    }

    public class Selectable : Behaviour
    {
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, colorMultiplier = 1f };
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    using UnityEngine;
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516, TopLeft = 257, Top = 258, BottomLeft = 1025, Bottom = 1026, Midline = 4610 }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [SerializeField] private string textValue = "";
        public virtual string text { get => textValue; set => textValue = value ?? ""; }
        public float fontSize = 36f;
        public float fontSizeMin = 10f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public bool enableWordWrapping = true;
        public bool richText = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public void SetText(string value) => text = value;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
