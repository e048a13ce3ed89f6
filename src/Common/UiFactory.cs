using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Lc.Common
{
    /// <summary>
    /// Builds uGUI objects in code. Layout units are those of the 1600x1000 reference canvas.
    /// </summary>
    public static class UiFactory
    {
        /// <summary>The size the UI is laid out for; the canvas scales it to the screen.</summary>
        public static readonly Vector2 ReferenceResolution = new Vector2(1600f, 1000f);

        /// <summary>Shared panel and menu colours: dark, near-black panels under the orange arcade text.</summary>
        public static class Theme
        {
            public static readonly Color PanelBg = new Color(0.06f, 0.05f, 0.05f, 0.92f);
            public static readonly Color ButtonBg = new Color(1f, 1f, 1f, 0.06f);
            public static readonly Color ButtonHighlight = new Color(0.55f, 0.24f, 0.06f, 0.9f);
            public const int CornerRadius = 12;
        }

        /// <summary>A screen-space overlay canvas drawn in front of everything with a lower order.</summary>
        public static Canvas Canvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = ReferenceResolution;
            scaler.matchWidthOrHeight = 0.5f;
            // An overlay canvas sizes itself to the screen; this is the size it has at the
            // reference resolution.
            ((RectTransform)go.transform).sizeDelta = ReferenceResolution;
            return canvas;
        }

        public static void Destroy(Canvas canvas)
        {
            if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject);
        }

        /// <summary>A new child object with a RectTransform, on the parent's layer.</summary>
        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Stretches <paramref name="rt"/> over its parent, <paramref name="inset"/> in from every edge
        /// (a negative inset overhangs).</summary>
        public static RectTransform Fill(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        /// <summary>
        /// Pins <paramref name="rt"/> to one point of its parent (anchor, in 0..1 of the parent) at
        /// <paramref name="pos"/> from it, with a fixed size. The pivot defaults to the anchor, so
        /// an edge anchor keeps the rectangle inside that edge.
        /// </summary>
        public static RectTransform Place(this RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot ?? anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// A <paramref name="w"/> x <paramref name="h"/> cell whose centre is <paramref name="x"/> right of and
        /// <paramref name="y"/> down from the parent's top-left corner.
        /// </summary>
        public static RectTransform PlaceTL(this RectTransform rt, float x, float y, float w, float h)
            => rt.Place(new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h), new Vector2(0.5f, 0.5f));

        /// <summary>
        /// A rounded panel filling <paramref name="parent"/>, in the theme's panel colour unless
        /// <paramref name="color"/> is given. <paramref name="outline"/> adds a thin highlight edge, for
        /// a panel shown over the game view rather than over the overlay.
        /// </summary>
        public static Image Panel(RectTransform parent, string name, Color? color = null, bool outline = false)
        {
            Image img = Fill(Rect(parent, name)).gameObject.AddComponent<Image>();
            img.sprite = TexGen.RoundedRect(Theme.CornerRadius, 0);
            img.type = Image.Type.Sliced;
            img.color = color ?? Theme.PanelBg;
            if (outline)
            {
                Image edge = Fill(Rect(img.rectTransform, "Outline")).gameObject.AddComponent<Image>();
                edge.sprite = TexGen.RoundedRect(Theme.CornerRadius, 2);
                edge.type = Image.Type.Sliced;
                edge.color = Theme.ButtonHighlight;
                edge.raycastTarget = false;
            }
            return img;
        }

        /// <summary>Rich text filling <paramref name="parent"/>, in the shared font; it takes no pointer events.</summary>
        public static TextMeshProUGUI Text(Transform parent, string text, float size, TextAlignmentOptions align, Color color, string name)
        {
            var t = Fill(Rect(parent, name)).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = FontProvider.Get();
            t.text = text;
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.richText = true;
            t.raycastTarget = false;
            return t;
        }
    }
}
