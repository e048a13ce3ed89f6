using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Launcher;

/// <summary>
/// The screen as text: every visible text of every canvas, top to bottom and left to right
/// (texts on one row joined by " | "; a text on a bright, opaque background, such as a lit box or a
/// stamped bingo square, in brackets) and the opacity of its large images, then the game's tips
/// and any of the game's own controls that are paused.
/// </summary>
public static class ScreenText
{
    private static readonly Regex Tags = new("<[/a-zA-Z#][^<>]*>");

    public static string Render()
    {
        var sb = new StringBuilder();
        foreach (var root in EngineLoop.Roots())
        {
            var canvas = root.GetComponent<Canvas>();
            if (canvas == null || !root.activeInHierarchy) continue;
            var items = new List<(float Top, float Left, string Text)>();
            Collect(root.transform, items);
            if (items.Count == 0) continue;
            string where = canvas.renderMode == RenderMode.WorldSpace
                ? " (world space at " + root.transform.position + ", facing " + root.transform.forward + ")" : "";
            sb.Append("== ").Append(root.name).Append(where).Append(" ==\n");
            items.Sort((a, b) => Math.Abs(a.Top - b.Top) > 4f ? b.Top.CompareTo(a.Top) : a.Left.CompareTo(b.Left));
            for (int i = 0; i < items.Count; i++)
            {
                var row = new List<string> { items[i].Text };
                while (i + 1 < items.Count && Math.Abs(items[i + 1].Top - items[i].Top) <= 4f) row.Add(items[++i].Text);
                sb.Append(string.Join(" | ", row).Replace("\n", "\n    ")).Append('\n');
            }
            // Images as large as half the canvas or more, with their opacity (the panel and its dimming).
            var backdrop = new List<string>();
            var (_, _, cw, ch) = Bounds((RectTransform)root.transform);
            foreach (var img in root.GetComponentsInChildren<UnityEngine.UI.Image>(false))
            {
                var (_, _, w, h) = Bounds(img.rectTransform);
                if (img.enabled && img.color.a > 0.01f && w >= cw / 2 && h >= ch / 2)
                    backdrop.Add(img.gameObject.name + " " + img.color.a.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (backdrop.Count > 0) sb.Append("[backdrop opacity: ").Append(string.Join(", ", backdrop)).Append("]\n");
        }
        var hud = HUDManager.Instance;
        if (hud != null)
            foreach (var (until, text) in hud.Tips)
                if (until > Time.realtimeSinceStartup) sb.Append(text).Append('\n');
        var actions = IngamePlayerSettings.Instance?.playerInput.actions;
        var paused = new List<string>();
        foreach (var name in new[] { "Move", "Jump", "Turn", "SpectateNext", "SpectatePrevious" })
            if (actions?.FindAction(name) is { enabled: false }) paused.Add(name);
        if (paused.Count > 0) sb.Append("[game controls paused: ").Append(string.Join(", ", paused)).Append("]\n");
        return sb.Length == 0 ? "(nothing on screen)\n" : sb.ToString();
    }

    private static void Collect(Transform t, List<(float, float, string)> items)
    {
        if (!t.gameObject.activeSelf) return;
        var group = t.gameObject.GetComponent<CanvasGroup>();
        if (group != null && group.alpha <= 0.01f) return;
        var text = t.gameObject.GetComponent<TMP_Text>();
        if (text != null && text.enabled && text.color.a > 0.01f)
        {
            string plain = Tags.Replace(text.text, "").Trim();
            var bg = t.parent?.gameObject.GetComponent<UnityEngine.UI.Image>();
            if (plain.Length > 0 && bg != null && bg.enabled && bg.color.a >= 0.8f && Math.Max(bg.color.r, Math.Max(bg.color.g, bg.color.b)) >= 0.8f)
                plain = "[" + plain + "]";
            if (plain.Length > 0 && t is RectTransform rt)
            {
                var (x, y, _, h) = Bounds(rt);
                items.Add((y + h, x, plain));
            }
        }
        for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), items);
    }

    /// <summary>The rectangle in canvas units (y up), from the anchors, pivot, position and size.</summary>
    private static (float X, float Y, float W, float H) Bounds(RectTransform rt)
    {
        if (rt.parent is not RectTransform p)
        {
            var r = rt.rect;
            return (0, 0, r.width, r.height);
        }
        var (px, py, pw, ph) = Bounds(p);
        float x0 = px + pw * rt.anchorMin.x, x1 = px + pw * rt.anchorMax.x;
        float y0 = py + ph * rt.anchorMin.y, y1 = py + ph * rt.anchorMax.y;
        float w = x1 - x0 + rt.sizeDelta.x, h = y1 - y0 + rt.sizeDelta.y;
        float cx = x0 + (x1 - x0) * rt.pivot.x + rt.anchoredPosition.x;
        float cy = y0 + (y1 - y0) * rt.pivot.y + rt.anchoredPosition.y;
        return (cx - w * rt.pivot.x, cy - h * rt.pivot.y, w, h);
    }
}
