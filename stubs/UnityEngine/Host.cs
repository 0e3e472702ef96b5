// Stand-in for the Unity engine's player loop: scenes, lifecycle messages, coroutines, deferred Destroy,
// and the host's side (build a scene, run frames, click, type, print the screen).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Host
    {
        private const int FrameMilliseconds = 5;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static string pendingScene;
        private static int suspended;
        private static double lastFrameTime;

        internal static readonly List<string> guiLabels = new List<string>();
        internal static bool quitRequested;
        internal static float time;
        internal static float unscaledDeltaTime;
        internal static int frameCount;

        public static string ProductName { get; private set; } = "Player";
        public static string WorkingDirectory { get; private set; } = Environment.CurrentDirectory;
        public static bool Quit => quitRequested;
        public static readonly List<string> Logs = new List<string>();

        /// <summary>Clears the world: every object, coroutine, scene and log; the clock starts again.</summary>
        public static void Reset(string productName, string workingDirectory)
        {
            objects.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            scenes.Clear();
            guiLabels.Clear();
            lock (Logs) Logs.Clear();
            pendingScene = null;
            quitRequested = false;
            frameCount = 0;
            clock.Restart();
            lastFrameTime = 0;
            time = 0f;
            ProductName = productName;
            WorkingDirectory = Path.GetFullPath(workingDirectory);
        }

        public static void RegisterScene(string name, Action build) { scenes[name] = build; }

        /// <summary>Builds the scene now: objects first, then Awake and OnEnable in creation order.</summary>
        public static void LoadScene(string name)
        {
            if (!scenes.TryGetValue(name, out Action build)) throw new ArgumentException("Scene not registered: " + name);
            suspended++;
            List<GameObject> before = objects.ToList();
            try { build(); }
            finally { suspended--; }
            foreach (GameObject go in objects.Except(before).Where(o => o.transform.parent == null).ToList())
                Wake(go);
        }

        /// <summary>Keeps the object out of the scene (not found, updated or woken) until it is instantiated.</summary>
        public static GameObject Prefab(GameObject go)
        {
            go.prefab = true;
            return go;
        }

        internal static void RequestScene(string name) { pendingScene = name; }
        internal static void Register(GameObject go) { objects.Add(go); }

        internal static IEnumerable<GameObject> SceneObjects()
        {
            return objects.Where(o => o.InScene).ToList();
        }

        // ---------------------------------------------------------------- lifecycle

        internal static void Wake(GameObject go)
        {
            if (suspended > 0 || !go.InScene || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToList()) WakeComponent(c);
            foreach (Transform child in go.transform.children.ToList()) Wake(child.gameObject);
        }

        internal static void WakeComponent(Component c)
        {
            if (suspended > 0 || !(c is Behaviour b) || c.destroyed || !c.gameObject.InScene || !c.gameObject.activeInHierarchy) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (b.enabled && !b.enabledCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.enabledCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void Sleep(GameObject go)
        {
            foreach (Component c in go.components.ToList()) Disable(c);
            foreach (Coroutine co in coroutines.Where(co => co.owner.gameObject == go)) co.done = true;
            foreach (Transform child in go.transform.children.ToList()) Sleep(child.gameObject);
        }

        private static void Disable(Component c)
        {
            if (c is Behaviour b && b.enabledCalled)
            {
                b.enabledCalled = false;
                Send(b, "OnDisable");
            }
        }

        private static bool Live(Behaviour b)
        {
            return !b.destroyed && b.enabled && b.awoken && b.gameObject.InScene && b.gameObject.activeInHierarchy;
        }

        private static void Send(Behaviour target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException); }
        }

        internal static void LogException(Exception e) { Debug.LogError(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }

        // ---------------------------------------------------------------- Instantiate / Destroy

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            suspended++;
            try
            {
                GameObject copy = CloneObject(source, null, map);
                foreach (var pair in map.Where(p => p.Key is Component).ToList())
                    CopyFields(pair.Key, pair.Value, map);
                return copy;
            }
            finally { suspended--; }
        }

        private static GameObject CloneObject(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActiveSilently(source.activeSelf);
            copy.transform.SetParentSilently(parent);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1))
                map[c] = copy.AddComponent(c.GetType());
            foreach (Transform child in source.transform.children)
                CloneObject(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>
        /// The engine's own components copy every field but [NonSerialized] ones; scripts copy public and
        /// [SerializeField] fields. References into the copied hierarchy are pointed at the copies.
        /// </summary>
        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != typeof(Object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Host).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    if (!engineType && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    object value = f.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    f.SetValue(target, value);
                }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null && !destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.InScene) Sleep(go);
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.components)
                {
                    if (c is Behaviour b && b.awoken && go.InScene) Send(b, "OnDestroy");
                    c.destroyed = true;
                }
                go.transform.SetParentSilently(null);
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                Disable(c);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { routine = routine, owner = owner };
            Advance(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        private static void Advance(Coroutine co)
        {
            try
            {
                if (!co.routine.MoveNext())
                {
                    co.done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                LogException(e);
                co.done = true;
                return;
            }
            object yielded = co.routine.Current;
            co.yieldedFrame = frameCount;
            co.waitingOn = yielded;
            if (yielded is WaitForSeconds w) co.resumeAt = time + w.seconds;
            else if (yielded is WaitForSecondsRealtime r) co.resumeAt = (float)clock.Elapsed.TotalSeconds + r.seconds;
            else if (yielded is IEnumerator nested) co.waitingOn = StartCoroutine(co.owner, nested);
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.waitingOn)
            {
                case WaitForSeconds _: return time >= co.resumeAt;
                case WaitForSecondsRealtime _: return clock.Elapsed.TotalSeconds >= co.resumeAt;
                case Coroutine inner: return inner.done;
                case AsyncOperation op: return op.isDone && frameCount > co.yieldedFrame;
                default: return frameCount > co.yieldedFrame;
            }
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done) continue;
                GameObject go = co.owner.gameObject;
                if (co.owner.destroyed || go.destroyed || !go.InScene || !go.activeInHierarchy) co.done = true;
                else if (Ready(co)) Advance(co);
            }
            coroutines.RemoveAll(co => co.done);
        }

        // ---------------------------------------------------------------- the frame

        public static void Frame()
        {
            frameCount++;
            double now = clock.Elapsed.TotalSeconds;
            unscaledDeltaTime = (float)(now - lastFrameTime);
            lastFrameTime = now;
            time = (float)now;

            List<Behaviour> behaviours = SceneObjects().SelectMany(o => o.components).OfType<MonoBehaviour>().Cast<Behaviour>().ToList();
            foreach (Behaviour b in behaviours)
            {
                if (Live(b) && !b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (Behaviour b in behaviours)
                if (Live(b) && b.started) Send(b, "Update");
            StepCoroutines();
            guiLabels.Clear();
            foreach (Behaviour b in behaviours)
                if (Live(b)) Send(b, "OnGUI");
            EndOfFrame();
        }

        private static void EndOfFrame()
        {
            while (destroyQueue.Count > 0)
            {
                Object obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
            if (pendingScene == null) return;
            string scene = pendingScene;
            pendingScene = null;
            foreach (GameObject go in objects.Where(o => o.transform.parent == null && !o.keepOnLoad).ToList())
                DestroyNow(go);
            LoadScene(scene);
        }

        /// <summary>Runs frames until the condition holds, the program quits or the time runs out.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            var limit = Stopwatch.StartNew();
            while (!condition() && !quitRequested && limit.Elapsed.TotalSeconds < seconds)
            {
                Frame();
                Thread.Sleep(FrameMilliseconds);
            }
            return condition();
        }

        /// <summary>The host's loop: one typed line a frame, until Application.Quit.</summary>
        public static void Run(TextReader input)
        {
            var lines = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Enqueue(line);
            }) { IsBackground = true };
            reader.Start();
            while (!quitRequested)
            {
                Frame();
                if (lines.TryDequeue(out string line)) Command(line);
                Thread.Sleep(FrameMilliseconds);
            }
        }

        public static void Command(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 3);
            if (parts[0] == "show") Console.Write(Show());
            else if (parts[0] == "click" && parts.Length > 1) Click(line.Trim().Substring(6).Trim());
            else if (parts[0] == "type" && parts.Length > 1) TypeText(parts[1], parts.Length > 2 ? parts[2] : "");
            else Console.WriteLine("commands: show | click X | type X TEXT");
        }

        /// <summary>Clicks the first active object named X or showing the text X: its Button, or a click handler.</summary>
        public static bool Click(string target)
        {
            bool disabled = false;
            foreach (GameObject go in SceneObjects().Where(o => o.activeInHierarchy))
            {
                if (go.name != target && go.GetComponent<Text>()?.text != target && go.GetComponent<TMPro.TMP_Text>()?.text != target) continue;
                Button button = go.transform.GetComponentInParent<Button>();
                if (button != null)
                {
                    if (!button.interactable)
                    {
                        disabled = true;
                        continue;
                    }
                    button.onClick.Invoke();
                    return true;
                }
                IPointerClickHandler handler = go.transform.GetComponentInParent<IPointerClickHandler>();
                if (handler != null)
                {
                    handler.OnPointerClick(new PointerEventData());
                    return true;
                }
            }
            Console.WriteLine(disabled ? "not clickable now: " + target : "nothing to click: " + target);
            return false;
        }

        public static bool TypeText(string target, string text)
        {
            InputField field = SceneObjects().Where(o => o.activeInHierarchy && o.name == target)
                .Select(o => o.GetComponent<InputField>()).FirstOrDefault(f => f != null);
            if (field == null)
            {
                Console.WriteLine("no input field: " + target);
                return false;
            }
            field.text = text;
            return true;
        }

        /// <summary>The screen: active objects with their texts, buttons, sliders and inputs, then the OnGUI labels.</summary>
        public static string Show()
        {
            var sb = new StringBuilder();
            foreach (GameObject root in SceneObjects().Where(o => o.transform.parent == null))
                Describe(root, 0, sb);
            foreach (string label in guiLabels) sb.AppendLine("GUI: " + label);
            return sb.ToString();
        }

        private static void Describe(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeSelf) return;
            var line = new StringBuilder(new string(' ', depth * 2) + go.name);
            foreach (Component c in go.components)
            {
                if (c is Text text) line.Append(" \"" + text.text + "\"");
                else if (c is TMPro.TMP_Text tmp) line.Append(" \"" + tmp.text + "\"");
                else if (c is Button button) line.Append(button.interactable ? " [button]" : " [button, disabled]");
                else if (c is Slider slider) line.Append(" [slider " + slider.value.ToString("0.00") + "]");
                else if (c is InputField input) line.Append(" [input \"" + input.text + "\"]");
            }
            sb.AppendLine(line.ToString());
            foreach (Transform child in go.transform.children) Describe(child.gameObject, depth + 1, sb);
        }
    }
}
