// Stand-in for Unity's player loop: the program that hosts the engine (the launcher or a test)
// runs one frame at a time. A frame updates the input devices, advances Time and calls
// Start/Update on live behaviours; Quit calls OnApplicationQuit and destroys every object.
namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>Errors thrown by behaviours, as Unity logs them, instead of stopping the loop.</summary>
        public static Action<Exception> OnError { get; set; } = e => Console.Error.WriteLine("[Unity] " + e);

        /// <summary>Runs one frame of <paramref name="deltaSeconds"/>.</summary>
        public static void Frame(float deltaSeconds)
        {
            Time.Advance(deltaSeconds);
            InputSystem.InputSystem.Update();
            foreach (var mb in LiveBehaviours())
            {
                if (mb.Destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.Started)
                {
                    mb.Started = true;
                    SendSafe(mb, "Start");
                }
                if (!mb.Destroyed && mb.enabled) SendSafe(mb, "Update");
            }
        }

        /// <summary>The application quits: OnApplicationQuit on every behaviour, then everything is destroyed.</summary>
        public static void Quit()
        {
            foreach (var mb in LiveBehaviours()) SendSafe(mb, "OnApplicationQuit");
            foreach (var go in GameObject.All.ToArray())
                if (go.transform.parent == null) Object.Destroy(go);
        }

        /// <summary>The root objects in creation order, for a text view of the screen.</summary>
        public static IEnumerable<GameObject> Roots()
        {
            foreach (var go in GameObject.All.ToArray())
                if (go.transform.parent == null) yield return go;
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.All.ToArray())
                foreach (var c in go.Components)
                    if (c is MonoBehaviour mb && mb.Awoken) list.Add(mb);
            return list;
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.Awoken) return;
            mb.Awoken = true;
            SendSafe(mb, "Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.Components.ToArray()) if (c is MonoBehaviour mb) Awake(mb);
            foreach (var child in go.transform.Children.ToArray()) AwakeTree(child.gameObject);
        }

        internal static void SendSafe(MonoBehaviour mb, string message)
        {
            try { mb.Send(message); }
            catch (System.Reflection.TargetInvocationException e) { OnError(e.InnerException ?? e); }
        }
    }

    public static class Time
    {
        private static double _now;

        public static float realtimeSinceStartup => (float)_now;
        public static double realtimeSinceStartupAsDouble => _now;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            _now += dt;
        }
    }
}
