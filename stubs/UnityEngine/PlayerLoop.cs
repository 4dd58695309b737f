// Stand-in for Unity: the player loop. One frame is 1/60 s of game time (not wall time). Order:
// input, Start, FixedUpdate steps (with physics), Update, coroutines, LateUpdate, OnGUI
// events, end-of-frame coroutines, destruction, then a pending scene load.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    /// <summary>What the host program (the player, the tests) uses to run the scripts.</summary>
    public static partial class PlayerLoop
    {
        public const float FrameStep = 1f / 60f;
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Messages = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly List<(Object obj, float at)> s_DelayedDestroy = new List<(Object, float)>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>The message that threw last, for a host that wants to show it.</summary>
        public static Exception LastException { get; private set; }

        /// <summary>Runs n frames.</summary>
        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            Time.BeginFrame();
            InputBeginFrame();
            foreach (var c in Live())
                if (c is MonoBehaviour mb && !mb.m_Started && mb.m_Awakened && mb.isActiveAndEnabled && !mb.IsAssetObject())
                {
                    mb.m_Started = true;
                    SendMessage(mb, "Start");
                }

            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-6f)
            {
                Time.BeginFixedStep();
                var fixedLive = Live();
                foreach (var c in fixedLive) if (c.IsOn && c is IEngineFixedTick ft) Guard(ft.EngineFixedUpdate);
                Broadcast(fixedLive, "FixedUpdate");
                PhysicsStep(Time.fixedDeltaTime);
                Coroutines.Resume(Coroutines.Phase.FixedUpdate);
                Time.EndFixedStep();
            }

            var live = Live();
            foreach (var c in live) if (c.IsOn && c is IEngineTick t) Guard(t.EngineUpdate);
            Broadcast(live, "Update");
            Coroutines.Resume(Coroutines.Phase.Update);
            NetworkTick();
            Broadcast(Live(), "LateUpdate");

            var guis = Live().OfType<MonoBehaviour>().Where(mb => mb.isActiveAndEnabled && mb.m_Started && FindMessage(mb.GetType(), "OnGUI", 0) != null).ToList();
            GuiFrame(guis);

            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            ProcessDestroys();
            SceneManagement.SceneManager.ProcessPendingLoad();
            Sweep();
        }

        /// <summary>Sends a message to the started, enabled behaviours of a snapshot (each checked as it comes).</summary>
        static void Broadcast(List<Component> live, string message)
        {
            foreach (var c in live)
                if (c is MonoBehaviour mb && mb.m_Started && mb.isActiveAndEnabled && !c.m_Destroyed)
                    SendMessage(mb, message);
        }

        /// <summary>The live, awakened scene components at this moment (a snapshot).</summary>
        internal static List<Component> Live()
        {
            var list = new List<Component>(Lifecycle.All.Count);
            foreach (var c in Lifecycle.All)
                if (!c.m_Destroyed && c.m_Awakened && c.m_GameObject != null && c.m_GameObject.activeInHierarchy) list.Add(c);
            return list;
        }

        static void Sweep()
        {
            Lifecycle.All.RemoveAll(c => c.m_Destroyed);
            Registry.AllGameObjects.RemoveAll(g => g.m_Destroyed);
        }

        internal static void QueueDestroy(Object o) => s_DestroyQueue.Add(o);
        internal static void ScheduleDestroy(Object o, float at) => s_DelayedDestroy.Add((o, at));

        static void ProcessDestroys()
        {
            for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
                if (s_DelayedDestroy[i].at <= Time.time + 1e-6f)
                {
                    var o = s_DelayedDestroy[i].obj;
                    s_DelayedDestroy.RemoveAt(i);
                    Object.Destroy(o);
                }
            while (s_DestroyQueue.Count > 0)
            {
                var batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (var o in batch) if (!o.m_Destroyed) Guard(o.DestroyNow);
            }
        }

        /// <summary>Destroys every object at once (between tests and on a scene load).</summary>
        internal static void DestroyNow(IEnumerable<Object> objects)
        {
            foreach (var o in objects.ToArray()) if (!o.m_Destroyed) Guard(o.DestroyNow);
        }

        // ---- messages ----
        internal static MethodInfo FindMessage(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (s_Messages.TryGetValue(key, out var found)) return found;
            MethodInfo m = null;
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == argCount && !mi.IsAbstract);
                if (m != null) break;
            }
            s_Messages[key] = m;
            return m;
        }

        /// <summary>Calls a message by name if the object's type has it (any access); a throw is logged, as Unity does.</summary>
        public static bool SendMessage(object target, string name, params object[] args)
        {
            var m = FindMessage(target.GetType(), name, args.Length);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(target, args.Length == 0 ? null : args);
                if (r is System.Collections.IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Report(ex.InnerException ?? ex); }
            return true;
        }

        internal static void Guard(Action a)
        {
            try { a(); }
            catch (Exception ex) { Report(ex); }
        }

        internal static void Report(Exception ex)
        {
            LastException = ex;
            Debug.LogException(ex);
        }

        static partial void InputBeginFrame();
        static partial void PhysicsStep(float dt);
        static partial void NetworkTick();
        static partial void GuiFrame(List<MonoBehaviour> guiBehaviours);
    }

    /// <summary>A stand-in component that works each frame (audio timing, agents …).</summary>
    internal interface IEngineTick { void EngineUpdate(); }
    /// <summary>A stand-in component that works each fixed step (bodies …).</summary>
    internal interface IEngineFixedTick { void EngineFixedUpdate(); }
    /// <summary>A stand-in component told first when its GameObject is destroyed (a spawned NetworkObject despawns).</summary>
    internal interface IEngineDestroy { void EngineBeforeDestroy(); }

    internal static class ObjectExtensions
    {
        internal static bool IsAssetObject(this Component c) => c.m_GameObject == null || c.m_GameObject.IsAsset;
    }
}

namespace UnityEngine
{
    public static class Time
    {
        static float s_Time, s_Unscaled, s_FixedTime, s_SavedDelta;
        static bool s_InFixed;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float fixedTime => s_FixedTime;
        public static float unscaledTime => s_Unscaled;
        /// <summary>
        /// This follows the summed frame steps rather than wall-clock time as in Unity, so 60
        /// frames always read as one second.
        /// </summary>
        public static float realtimeSinceStartup => s_Unscaled;
        public static int frameCount { get; private set; }

        internal static void BeginFrame()
        {
            frameCount++;
            // Every frame moves on by the fixed 1/60 s step, whatever time has really passed,
            // unlike Unity, where deltaTime is measured from the clock.
            unscaledDeltaTime = StandIn.PlayerLoop.FrameStep;
            deltaTime = unscaledDeltaTime * timeScale;
            s_Time += deltaTime;
            s_Unscaled += unscaledDeltaTime;
        }
        internal static void BeginFixedStep() { s_InFixed = true; s_SavedDelta = deltaTime; s_FixedTime += fixedDeltaTime; deltaTime = fixedDeltaTime; }
        internal static void EndFixedStep() { s_InFixed = false; deltaTime = s_SavedDelta; }
    }

    public static class Application
    {
        /// <summary>
        /// Only held here: frames never wait on it, unlike Unity, which paces the player to this
        /// rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false in edit mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string persistentDataPath
        {
            get
            {
                // An environment variable, or else a fixed folder under the home directory, sets
                // the path here, and the folder is created on each read; Unity instead derives it
                // from the platform and the company and product names.
                string p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                    p = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "unity-standin");
                System.IO.Directory.CreateDirectory(p);
                return p;
            }
        }
        /// <summary>
        /// Only sets a flag for the host to act on, unlike Unity, which closes the player.
        /// </summary>
        public static void Quit() { StandIn.PlayerLoop.QuitRequested = true; }
    }

    public static class Debug
    {
        /// <summary>Where log lines go: standard error unless the host points it elsewhere.</summary>
        public static System.IO.TextWriter Output = Console.Error;
        static void Write(string kind, object message) => Output.WriteLine(kind + message);
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }
}
