// Stand-in for Unity's cameras, canvases, materials, sprites, textures and audio: plain data with
// no renderer. A sound played prints a line, as the launcher shows the game's effects.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        /// <summary>The screen size a root canvas fills.</summary>
        internal const float ReferenceWidth = 1920, ReferenceHeight = 1080;

        public RenderMode renderMode { get; set; }
        public Camera? worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> _ints = new();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            foreach (var kv in source._ints) _ints[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public void SetInt(string name, int value) => _ints[name] = value;
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Apply does nothing in this stub; in Unity it uploads the pixels set with SetPixel to the
        /// GPU, and until it is called those changes are not drawn.
        /// </summary>
        public void Apply() { }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// This stub ignores pivot, pixelsPerUnit, extrude and meshType, all of which Unity uses to
        /// place and size the sprite and to build its mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, border = border, name = texture.name };
    }

    public class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored here; in Unity it asks for the clip's data to be streamed
        /// rather than held in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                               _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int n = Math.Min(data.Length, _data.Length - offsetSamples * channels);
            if (n <= 0) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, n);
            return true;
        }

        /// <summary>Loudest sample, to tell a real sound from silence.</summary>
        internal float Peak() { float p = 0; foreach (var s in _data) p = Math.Max(p, Math.Abs(s)); return p; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Where played sounds are reported; the console by default.</summary>
        public static Action<string> Played { get; set; } = Console.WriteLine;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null && volumeScale > 0f)
                Played($"[sound] {clip.name} ({clip.length:0.00} s, volume {volumeScale:0.##}, peak {clip.Peak():0.##})");
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip != null)
                Played($"[sound] {clip.name} at {position} ({clip.length:0.00} s, volume {volume:0.##}, peak {clip.Peak():0.##})");
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0, T1>
    {
        private readonly List<UnityAction<T0, T1>> _listeners = new();
        public void AddListener(UnityAction<T0, T1> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => _listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (var l in _listeners.ToArray()) l(arg0, arg1); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        private static Material? _default;
        private Material? _material;

        public static Material defaultGraphicMaterial => _default ??= new Material(new Shader { name = "UI/Default" }) { name = "Default UI Material" };

        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public virtual Material material { get => _material ?? defaultGraphicMaterial; set => _material = value; }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        public Sprite? sprite { get; set; }
        public Type type { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public class RectMask2D : Behaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_FontAsset : Object
    {
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset? _default;
        public static TMP_FontAsset defaultFontAsset => _default ??= new TMP_FontAsset { name = "Default Font" };
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516 }

    public enum TextOverflowModes { Overflow = 0, Truncate = 3 }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset? font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Material? fontSharedMaterial { get; set; }

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
