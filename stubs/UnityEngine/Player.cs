// Stand-in for the Unity player loop: messages, frames, coroutines, Invoke, destroys, scene loads
// and quitting, driven by the start (example/) or a test. Not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Player
    {
        /// <summary>
        /// Time moves on by this fixed step on each Frame call, so Time.time and Time.deltaTime
        /// depend only on the frame count; in Unity they follow the real time that has passed, and
        /// deltaTime changes from frame to frame.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object target, float at)> destroyLater = new List<(Object, float)>();
        private static readonly List<Object> destroyAtEnd = new List<Object>();
        private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<KeyCode> keysPressed = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static string pendingScene;
        private static bool quitRequested;
        internal static int frameCount;
        internal static string activeScene = "";

        /// <summary>True once Quit has run: the start then exits.</summary>
        public static bool HasQuit { get; private set; }
        /// <summary>The text each OnGUI gave to GUI.Box / GUILayout.Box in the last frame.</summary>
        public static readonly List<string> GuiText = new List<string>();

        private class InvokeEntry
        {
            public MonoBehaviour owner; public string method; public float at; public float rate;
        }

        /// <summary>The object at "root/child/..." whether active or not.</summary>
        public static GameObject FindAny(string path)
        {
            string[] parts = path.Trim('/').Split('/');
            foreach (var go in objects.ToArray())
            {
                if (go.transform.parent != null || go.name != parts[0]) continue;
                var t = parts.Length == 1 ? go.transform : go.transform.Find(string.Join("/", parts.Skip(1)));
                if (t != null) return t.gameObject;
            }
            return null;
        }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>
        /// Registers the code-page encodings (GB2312 …, as Unity's runtime has them), then runs the
        /// scripts' [RuntimeInitializeOnLoadMethod]s around the first scene's load.
        /// </summary>
        public static void Boot(Assembly scripts, string firstScene)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var initializers = scripts.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.a != null).ToList();
            void Run(RuntimeInitializeLoadType type)
            {
                foreach (var (m, a) in initializers)
                    if (a.loadType == type) Safely(() => m.Invoke(null, null));
            }
            Run(RuntimeInitializeLoadType.SubsystemRegistration);
            Run(RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadNow(firstScene);
            Run(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        internal static void RequestScene(string name) => pendingScene = name;
        internal static void RequestQuit() => quitRequested = true;
        public static void PressKey(KeyCode key) { lock (keysPressed) keysPressed.Add(key); }

        private static void LoadNow(string name)
        {
            if (!scenes.TryGetValue(name, out var build)) { Debug.LogError($"Scene '{name}' couldn't be loaded"); return; }
            foreach (var go in objects.Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToArray()) DestroyNow(go);
            activeScene = name;
            build();
        }

        /// <summary>One frame: Start, Update, Invoke, coroutines, OnGUI, end-of-frame, destroys.</summary>
        public static void Frame()
        {
            if (HasQuit) return;
            frameCount++;
            lock (keysPressed) { keysDown = new HashSet<KeyCode>(keysPressed); keysPressed.Clear(); }
            var behaviours = Behaviours();
            // Each frame sends only Start, Update and OnGUI. FixedUpdate and LateUpdate are never
            // called here, though Unity calls both as part of its player loop.
            foreach (var mb in behaviours)
                if (mb && mb.awoken && !mb.started && mb.isActiveAndEnabled) { mb.started = true; Send(mb, "Start"); }
            foreach (var mb in behaviours)
                if (mb && mb.started && mb.isActiveAndEnabled) Send(mb, "Update");
            foreach (var entry in invokes.ToArray())
            {
                if (entry.at > Time.time || !invokes.Contains(entry)) continue;
                if (!entry.owner) { invokes.Remove(entry); continue; }
                if (entry.rate > 0f) entry.at += entry.rate; else invokes.Remove(entry);
                var method = Find(entry.owner.GetType(), entry.method);
                if (method != null) Safely(() => method.Invoke(entry.owner, null));
            }
            ResumeCoroutines(false);
            GuiText.Clear();
            // OnGUI is sent once per frame here. Unity calls it at least twice per frame, once for
            // the layout event and once for the repaint event, and again for each input event.
            // That would add each Box text more than once.
            foreach (var mb in Behaviours())
                if (mb && mb.started && mb.isActiveAndEnabled) Send(mb, "OnGUI");
            ResumeCoroutines(true);
            foreach (var (target, at) in destroyLater.ToArray())
                if (at <= Time.time) { destroyLater.Remove((target, at)); DestroyNow(target); }
            foreach (var target in destroyAtEnd.ToArray()) DestroyNow(target);
            destroyAtEnd.Clear();
            if (pendingScene != null) { var name = pendingScene; pendingScene = null; LoadNow(name); }
            if (quitRequested) Quit();
        }

        /// <summary>OnApplicationQuit to every behaviour, Application.quitting, then every object destroyed.</summary>
        public static void Quit()
        {
            if (HasQuit) return;
            foreach (var mb in Behaviours())
                if (mb && mb.awoken && mb.gameObject.activeInHierarchy) Send(mb, "OnApplicationQuit");
            Safely(Application.RaiseQuitting);
            foreach (var go in objects.Where(g => g.transform.parent == null).ToArray()) DestroyNow(go);
            HasQuit = true;
        }

        private static List<MonoBehaviour> Behaviours() =>
            objects.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in Behaviours().SelectMany(mb => mb.coroutines.ToArray()).ToArray())
                if (!c.done && c.endOfFrame == endOfFrame && c.owner && c.waitingFor()) Step(c);
        }

        internal static void Step(Coroutine c)
        {
            if (c.done) return;
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more || c.done)
            {
                c.done = true;
                c.owner.coroutines.Remove(c);
                return;
            }
            object yielded = c.routine.Current;
            c.endOfFrame = false;
            switch (yielded)
            {
                case WaitForSeconds wait:
                    float until = Time.time + wait.seconds;
                    c.waitingFor = () => Time.time >= until;
                    break;
                case WaitForEndOfFrame _:
                    c.endOfFrame = true;
                    c.waitingFor = () => true;
                    break;
                case Coroutine other:
                    c.waitingFor = () => other.done;
                    break;
                case IEnumerator nested:
                    var inner = c.owner.StartCoroutine(nested);
                    c.waitingFor = () => inner.done;
                    break;
                default:
                    int frame = frameCount;
                    c.waitingFor = () => frameCount > frame;
                    break;
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate) =>
            invokes.Add(new InvokeEntry { owner = owner, method = method, at = Time.time + time, rate = rate });
        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            invokes.RemoveAll(e => e.owner == (object)owner && (method == null || e.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            invokes.Any(e => e.owner == (object)owner && e.method == method);

        private static MethodInfo Find(Type type, string name)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name), out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return messages[(type, name)] = found;
            }
        }

        private static void Send(MonoBehaviour mb, string message)
        {
            var method = Find(mb.GetType(), message);
            if (method == null) return;
            Safely(() =>
            {
                object result = method.Invoke(mb, null);
                if (result is IEnumerator routine && mb) mb.StartCoroutine(routine);
            });
        }

        private static void Safely(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Added(Component component)
        {
            if (component is MonoBehaviour mb && component.gameObject.activeInHierarchy) Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            if (mb && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            foreach (var t in go.transform.SelfAndDescendants(false).ToArray())
                foreach (var mb in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    if (mb && t.gameObject.activeInHierarchy) Wake(mb);
        }

        internal static void Deactivate(GameObject go, bool wasActive)
        {
            if (!wasActive) return;
            foreach (var t in go.transform.SelfAndDescendants(false).ToArray())
                foreach (var mb in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.awoken && mb.enabled) Send(mb, "OnDisable");
                    mb.StopAllCoroutines();
                }
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (enabled) Wake(mb);
            else if (mb.awoken) Send(mb, "OnDisable");
        }

        internal static void DestroyLater(Object target, float at) => destroyLater.Add((target, at));
        internal static void DestroyAtEndOfFrame(Object target) { if (!destroyAtEnd.Contains(target)) destroyAtEnd.Add(target); }

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            if (target is GameObject go)
            {
                var all = go.transform.SelfAndDescendants(true).ToArray();
                var behaviours = all.SelectMany(t => t.gameObject.components.OfType<MonoBehaviour>()).ToArray();
                foreach (var mb in behaviours)
                    if (mb.awoken && mb.isActiveAndEnabled) Send(mb, "OnDisable");
                foreach (var mb in behaviours)
                {
                    if (mb.awoken) Send(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                    CancelInvoke(mb, null);
                }
                go.transform.parent?.children.Remove(go.transform);
                foreach (var t in all)
                {
                    foreach (var c in t.gameObject.components) c.destroyed = true;
                    t.gameObject.destroyed = true;
                    objects.Remove(t.gameObject);
                }
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour mb)
                {
                    if (mb.awoken && mb.isActiveAndEnabled) Send(mb, "OnDisable");
                    if (mb.awoken) Send(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                    CancelInvoke(mb, null);
                }
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else target.destroyed = true;
        }
    }
}
