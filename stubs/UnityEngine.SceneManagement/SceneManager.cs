// Stand-in for Unity: SceneManagement. A scene is a builder that the host registers by index; loading
// one (at the end of the frame, as Unity does) destroys what is not DontDestroyOnLoad, runs the builder
// and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal int m_Index;
        public int buildIndex => m_Index;
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, (string name, Action build)> s_Scenes = new Dictionary<int, (string, Action)>();
        static Scene s_Active;
        static int? s_Pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { s_Pending = sceneBuildIndex; }
        public static void LoadScene(string sceneName) => LoadScene(IndexOf(sceneName));

        static int IndexOf(string sceneName)
        {
            foreach (var pair in s_Scenes) if (pair.Value.name == sceneName) return pair.Key;
            // An unregistered name throws ArgumentException in this stub; Unity logs an error that
            // the scene is not in the build settings and does not throw.
            throw new ArgumentException($"Scene '{sceneName}' is not registered.");
        }

        internal static void Register(int index, string name, Action build) => s_Scenes[index] = (name, build);

        internal static void ProcessPendingLoad()
        {
            if (s_Pending == null) return;
            int index = s_Pending.Value;
            s_Pending = null;
            LoadNow(index);
        }

        internal static void LoadNow(int index)
        {
            // An unknown index is reported only here, when the deferred load runs; Unity reports
            // it at the LoadScene call.
            if (!s_Scenes.TryGetValue(index, out var scene)) { Debug.LogError($"Scene {index} is not registered."); return; }
            PlayerLoop.DestroyNow(Registry.AllGameObjects.Where(g => !g.m_Destroyed && g.transform.parent == null && !g.m_AssetRoot && !g.m_DontDestroyOnLoad).Cast<Object>());
            s_Active = new Scene { m_Index = index };
            Lifecycle.BeginDefer();
            try { scene.build(); }
            finally { Lifecycle.EndDefer(); }
            sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
        }

        internal static void Reset() { s_Pending = null; s_Active = default; sceneLoaded = null; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
