// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, MonoBehaviour,
// Transform): plain objects in a tree, with no renderer. The engine loop is in EngineLoop.cs.
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        // Unity's fake null: a destroyed object compares equal to null.
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => !(o is null || o.Destroyed);
        public override bool Equals(object? other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object? obj)
        {
            // Destruction here happens at once: OnDestroy runs and the object compares equal to
            // null before Destroy returns, whereas Unity delays destruction until the end of the
            // current frame.
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.Destroyed = true;
        }

        /// <summary>There are no scene loads here, so every object already survives them.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // This stub only adds DontSave to hideFlags, while Unity leaves hideFlags unchanged
            // and instead moves the object's root into a separate scene that survives loads.
            target.hideFlags |= HideFlags.DontSave;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // Only components are collected here, so asking for GameObject gives an empty array,
            // whereas Unity returns the active GameObjects.
            var found = new List<T>();
            foreach (var go in GameObject.All)
                if (go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public static T? FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only runs the constructor, unlike Unity, whose CreateInstance also calls Awake
        /// and OnEnable on the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => System.Activator.CreateInstance<T>();
    }

    public class Component : Object
    {
        private GameObject _gameObject = null!;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        internal void Attach(GameObject go) { _gameObject = go; name = go.name; }

        public T? GetComponent<T>() where T : class => _gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
            => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Unity calls Awake, Start, Update, OnDestroy and OnApplicationQuit by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;

        private static readonly Dictionary<(System.Type, string), MethodInfo?> Messages = new();

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, System.Type.EmptyTypes, null);
                Messages[key] = m;
            }
            m?.Invoke(this, null);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params System.Type[] components)
        {
            this.name = name;
            bool rect = System.Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            All.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            // Deactivating sends no message in this stub, whereas Unity calls OnDisable on the
            // enabled behaviours in the deactivated tree.
            _active = value;
            if (value) EngineLoop.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(System.Type type)
        {
            var c = (Component)System.Activator.CreateInstance(type, true)!;
            c.Attach(this);
            Components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineLoop.Awake(mb);
            return c;
        }

        public T? GetComponent<T>() where T : class
        {
            foreach (var c in Components) if (c is T t) return t;
            return null;
        }

        public T? GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components) if (c is T t) found.Add(t);
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.Awoken) EngineLoop.SendSafe(mb, "OnDestroy");
            Components.Remove(c);
            c.Destroyed = true;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in Components.ToArray())
                if (c is MonoBehaviour mb && mb.Awoken) EngineLoop.SendSafe(mb, "OnDestroy");
            foreach (var c in Components) c.Destroyed = true;
            transform.SetParent(null);
            Destroyed = true;
            All.Remove(this);
        }
    }

    public class Transform : Component
    {
        private Transform? _parent;
        internal readonly List<Transform> Children = new();

        public Transform? parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform? p) => SetParent(p, true);

        public void SetParent(Transform? p, bool worldPositionStays)
        {
            // The worldPositionStays argument is ignored here because position is stored per
            // object and never combined with the parent's, so moving a parent leaves its children
            // in place, unlike Unity.
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (p != null && gameObject.activeInHierarchy) EngineLoop.AwakeTree(gameObject);
        }

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 up => rotation * new Vector3(0, 1, 0);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => new(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var max = offsetMax;
                sizeDelta = new Vector2(max.x - value.x, max.y - value.y);
                anchoredPosition = new Vector2(value.x + sizeDelta.x * pivot.x, value.y + sizeDelta.y * pivot.y);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => new(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set
            {
                var min = offsetMin;
                sizeDelta = new Vector2(value.x - min.x, value.y - min.y);
                anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
            }
        }

        /// <summary>The size in the parent's space: the anchors' span plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var p = parent as RectTransform;
                float pw = p != null ? p.rect.width : Canvas.ReferenceWidth, ph = p != null ? p.rect.height : Canvas.ReferenceHeight;
                float w = pw * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ph * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }
}
