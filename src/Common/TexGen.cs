using UnityEngine;

namespace Lc.Common
{
    /// <summary>
    /// White sprites drawn in code (tinted by the Image colour), made once and cached. Edges are
    /// anti-aliased over one pixel. One sprite pixel is one canvas unit.
    /// </summary>
    public static class TexGen
    {
        private static readonly Dictionary<(char, int, int), Sprite> Cache = new Dictionary<(char, int, int), Sprite>();

        /// <summary>A plain white square.</summary>
        public static Sprite White()
            => Get(('W', 0, 0), 4, 4, 0, (x, y) => 1f);

        public static Sprite RoundedRect(int radius) => RoundedRect(radius, 0);

        /// <summary>
        /// A 9-sliced rounded rectangle with corners of <paramref name="radius"/>; filled when
        /// <paramref name="border"/> is 0, otherwise only an outline that many pixels thick.
        /// </summary>
        public static Sprite RoundedRect(int radius, int border)
        {
            int slice = Math.Max(radius, border);
            // Two straight pixels between the slices are what the sliced Image stretches.
            int size = slice * 2 + 2;
            return Get(('R', radius, border), size, size, slice, (x, y) =>
            {
                // Distance from the nearest corner-circle centre; 0 on the straight middle.
                float dx = x - Mathf.Clamp(x, radius, size - radius);
                float dy = y - Mathf.Clamp(y, radius, size - radius);
                float d = MathF.Sqrt(dx * dx + dy * dy);
                return Shape(d, radius, border);
            });
        }

        public static Sprite Circle(int size) => Circle(size, 0);

        /// <summary>A disc <paramref name="size"/> pixels across; a ring <paramref name="ring"/> pixels thick when ring &gt; 0.</summary>
        public static Sprite Circle(int size, int ring)
        {
            float r = size / 2f;
            return Get(('C', size, ring), size, size, 0, (x, y) =>
            {
                float dx = x - r, dy = y - r;
                return Shape(MathF.Sqrt(dx * dx + dy * dy), r, ring);
            });
        }

        // Coverage of a pixel whose centre lies d from the shape's centre line, for an outer edge
        // at r and, with a border, an inner edge at r - border.
        private static float Shape(float d, float r, int border)
        {
            float a = Mathf.Clamp01(r - d + 0.5f);
            if (border > 0) a *= 1f - Mathf.Clamp01(r - border - d + 0.5f);
            return a;
        }

        private static Sprite Get((char, int, int) key, int w, int h, int slice, Func<float, float, float> alpha)
        {
            if (Cache.TryGetValue(key, out Sprite? s) && s != null) return s;
            var tex = new Texture2D(w, h) { name = "LcTex" + key.Item1 + key.Item2 + "_" + key.Item3 };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(x + 0.5f, y + 0.5f)));
            tex.Apply();
            s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
            // Kept across scene loads and unused-asset sweeps: the cache holds them for the process.
            tex.hideFlags = HideFlags.DontSave;
            s.hideFlags = HideFlags.DontSave;
            Cache[key] = s;
            return s;
        }
    }
}
