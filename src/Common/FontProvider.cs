using TMPro;

namespace Lc.Common
{
    /// <summary>The font for text the plug-in creates: TextMesh Pro's default font asset.</summary>
    public static class FontProvider
    {
        private static TMP_FontAsset? _font;

        public static TMP_FontAsset Get()
        {
            // Unity's == null also catches a font destroyed since it was cached.
            if (_font == null) _font = TMP_Settings.defaultFontAsset;
            return _font;
        }
    }
}
