// Stand-in for the Unity engine that renders nothing: the player loop, Time, Application, Debug, Screen, Random.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Stand-in only: drives the player loop for hosts, examples and tests.</summary>
    public static partial class StandInPlayer
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static double fixedAccumulator;

        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }
        public static IReadOnlyList<GameObject> Roots => roots;

        internal static IEnumerable<GameObject> AllObjects()
        {
            foreach (GameObject root in roots.ToArray())
                foreach (GameObject go in Tree(root)) yield return go;
        }
        internal static IEnumerable<GameObject> Tree(GameObject go)
        {
            yield return go;
            foreach (Transform child in go.transform.children.ToArray())
                foreach (GameObject g in Tree(child.gameObject)) yield return g;
        }

        // ---- messages ----
        static MethodInfo Find(Type type, string message, int argCount)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
                for (Type t = type; found == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == argCount);
                return messages[(type, message)] = found;
            }
        }

        /// <summary>Calls a message if the object's class declares it; an exception is logged and play goes on.</summary>
        internal static void Send(Object target, string message, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), message, args.Length);
            if (m == null) return;
            try
            {
                if (m.Invoke(target, args) is IEnumerator routine && target is MonoBehaviour b) StartRoutine(b, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.live && !b.destroyed && b.gameObject.activeInHierarchy) Enable(b);
        }
        internal static void Enable(MonoBehaviour b) { b.live = true; Send(b, "OnEnable"); }
        internal static void Disable(MonoBehaviour b) { b.live = false; Send(b, "OnDisable"); }

        /// <summary>A GameObject entered (Awake/OnEnable) or left (OnDisable, coroutines stopped) the active hierarchy.</summary>
        internal static void Activate(GameObject go, bool active)
        {
            foreach (GameObject g in Tree(go))
            {
                if (g != go && !g.self) continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b.destroyed) continue;
                    if (active) { if (g.activeInHierarchy) Wake(b); }
                    else
                    {
                        if (b.live) Disable(b);
                        foreach (Coroutine r in coroutines) if (r.owner == b) r.done = true;
                    }
                }
            }
        }

        // ---- coroutines ----
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        /// <summary>Runs to the next yield: a nested IEnumerator runs inside; null, an AsyncOperation or a Coroutine waits.</summary>
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = top.Current;
                // Any other yielded value also resumes on the next frame, unlike Unity, whose
                // yield instructions such as WaitForSeconds, WaitForEndOfFrame or
                // WaitForFixedUpdate each keep their own timing.
                c.resumeFrame = Time.frameCount + 1;
                return;
            }
        }

        static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (Time.frameCount < c.resumeFrame) continue;
                if (c.wait is AsyncOperation op && !op.isDone) continue;
                if (c.wait is Coroutine other && !other.done) continue;
                Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ---- the frame ----
        static void Each(string message, bool startedOnly = true)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if ((b.started || !startedOnly) && b.isActiveAndEnabled) Send(b, message);
        }

        /// <summary>One player-loop frame: scene loads, pending Start, FixedUpdate steps, Update, coroutines, LateUpdate, canvas, end-of-frame destroys.</summary>
        public static void Frame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            LoadPendingScenes();
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixedStep();
                Each("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                Time.EndFixedStep();
            }
            Each("Update");
            RunCoroutines();
            Each("LateUpdate");
            UI.Graphic.UpdateCanvases();
            DestroyPending();
            Input.EndFrame();
        }

        internal static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Activate(go, false);
                GameObject[] tree = Tree(go).ToArray();
                foreach (GameObject g in tree)
                    foreach (Component c in g.components.ToArray())
                        if (c is MonoBehaviour b && b.awoken) Send(b, "OnDestroy");
                if (go.transform.parentT != null) go.transform.parentT.children.Remove(go.transform);
                else roots.Remove(go);
                foreach (GameObject g in tree)
                {
                    g.destroyed = true;
                    foreach (Component c in g.components) c.destroyed = true;
                }
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour b)
                {
                    if (b.live) Disable(b);
                    foreach (Coroutine r in coroutines) if (r.owner == b) r.done = true;
                    if (b.awoken) Send(b, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else if (!(obj is Component)) obj.destroyed = true;
        }

        /// <summary>Frames in real time (about 60 a second, or Application.targetFrameRate) until Application.Quit; then Shutdown. Returns the exit code.</summary>
        public static int Run(Action beforeFrame = null)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!QuitRequested)
            {
                beforeFrame?.Invoke();
                double now = clock.Elapsed.TotalSeconds;
                Frame((float)(now - last));
                last = now;
                double frame = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                double wait = last + frame - clock.Elapsed.TotalSeconds;
                if (wait > 0 && !QuitRequested) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Shutdown();
            return ExitCode;
        }

        /// <summary>OnApplicationQuit, then OnDisable and OnDestroy on everything.</summary>
        public static void Shutdown()
        {
            SendToActive("OnApplicationQuit");
            foreach (GameObject root in roots.ToArray()) DestroyNow(root);
            DestroyPending();
        }

        /// <summary>Stand-in only: the app goes to the background, as the player tells the scripts: focus lost, then paused.</summary>
        public static void Background()
        {
            SendToActive("OnApplicationFocus", false);
            SendToActive("OnApplicationPause", true);
        }

        static void SendToActive(string message, params object[] args)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.awoken && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, message, args);
        }

        /// <summary>For tests: destroys everything and resets Time, quit state, Screen, Input, EventSystem and scenes.</summary>
        public static void Reset()
        {
            foreach (GameObject root in roots.ToArray()) DestroyNow(root);
            roots.Clear(); behaviours.Clear(); pendingDestroy.Clear(); coroutines.Clear();
            scenes.Clear(); pendingScenes.Clear(); pointers.Clear();
            fixedAccumulator = 0;
            QuitRequested = false; ExitCode = 0;
            Time.Reset(); Screen.width = 1080; Screen.height = 1920; Input.Reset();
            EventSystems.EventSystem.current = null;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double frameStartClock, unscaled, scaled, fixedTime, savedTime;
        static float savedDelta;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime => (float)unscaled;
        public static float time => (float)scaled;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = .02f;
        /// <summary>The frames' unscaled time plus the real time spent in the current frame.</summary>
        public static float realtimeSinceStartup => (float)(unscaled + clock.Elapsed.TotalSeconds - frameStartClock);

        internal static void BeginFrame(float dt)
        {
            frameStartClock = clock.Elapsed.TotalSeconds;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaled += dt;
            deltaTime = Math.Min(dt, 1f / 3f);
            scaled += deltaTime;
        }
        internal static void BeginFixedStep()
        {
            fixedTime += fixedDeltaTime;
            savedDelta = deltaTime; savedTime = scaled;
            deltaTime = fixedDeltaTime; scaled = fixedTime;
        }
        internal static void EndFixedStep() { deltaTime = savedDelta; scaled = savedTime; }
        internal static void Reset()
        {
            frameStartClock = clock.Elapsed.TotalSeconds;
            unscaled = scaled = fixedTime = 0;
            deltaTime = unscaledDeltaTime = 0; frameCount = 0; fixedDeltaTime = .02f;
        }
    }

    public static class Application
    {
        /// <summary>&lt;folder of the program&gt;/Duel_Data, as a Linux player.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory.TrimEnd('/', '\\'), "Duel_Data");
        /// <summary>
        /// This path has one folder below unity3d, while a Linux Unity player nests two there, the
        /// company name and then the product name.
        /// </summary>
        public static string persistentDataPath => Path.Combine(
            Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config", "unity3d", "DuelDesChateaux");
        /// <summary>
        /// A fixed value here; Unity returns the version set in the project's Player settings.
        /// </summary>
        public static string version => "1.0";
        /// <summary>The setter is stand-in only.</summary>
        public static bool isBatchMode { get; set; }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Requests the end of the loop; the current frame goes on.</summary>
        public static void Quit(int exitCode = 0) { StandInPlayer.QuitRequested = true; StandInPlayer.ExitCode = exitCode; }
        /// <summary>
        /// Only logs the URL, unlike Unity, which opens it in the system's default browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
        /// <summary>
        /// Draws nothing here; in Unity the ray shows in the Scene view of the editor when gizmos
        /// are on.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    /// <summary>Setters are stand-in only.</summary>
    public static class Screen
    {
        /// <summary>
        /// Fixed sizes unless a host sets them, unlike Unity, which reports the current window or
        /// display size.
        /// </summary>
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
    }

    public static class Random
    {
        static readonly System.Random source = new System.Random();
        /// <summary>max exclusive; min when max &lt;= min.</summary>
        public static int Range(int min, int max) { lock (source) return max <= min ? min : source.Next(min, max); }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string here, unlike Unity, which reads and writes the operating system's
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.Scripting
{
    /// <summary>Backed by System.GC: an incremental cycle is one collection per call, generation 0, 1 then 2.</summary>
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled }
        static int generation;
        public static bool isIncremental => true;
        /// <summary>
        /// Setting Disabled changes nothing here; in Unity it stops the garbage collector from
        /// running.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Enabled;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;
        /// <summary>True while more work remains in the cycle.</summary>
        public static bool CollectIncremental(ulong nanoseconds = 0)
        {
            // Runs one blocking collection of a single generation and ignores the nanoseconds
            // argument, unlike Unity, which does incremental work within the given time slice.
            GC.Collect(generation);
            generation = (generation + 1) % 3;
            return generation != 0;
        }
    }
}
