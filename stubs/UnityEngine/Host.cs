// Stand-in for Unity: what the host (in Unity, the editor and the engine) does and the player program
// asks for: scenes registered by index, prefabs kept out of the scene, a clean slate between runs.
using System;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static partial class PlayerLoop
    {
        /// <summary>The layers whose colliders' tops make the navigation mesh (a baked mesh's source objects); all by default.</summary>
        public static int WalkableLayers = ~0;

        /// <summary>Registers the builder of a scene, as the build settings list scenes.</summary>
        public static void RegisterScene(int index, string name, Action build) => SceneManager.Register(index, name, build);

        /// <summary>Loads a scene at once (the first scene at start-up).</summary>
        public static void LoadScene(int index) => SceneManager.LoadNow(index);

        /// <summary>A prefab: a GameObject kept out of the scene, with no messages, not found by Find.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true);

        /// <summary>A child of a GameObject or prefab, created under it (so a prefab's child stays in the prefab).</summary>
        public static GameObject CreateChild(GameObject parent, string name)
        {
            var go = new GameObject(name, true);
            go.transform.SetParent(parent.transform, false);
            go.m_AssetRoot = false;
            return go;
        }

        /// <summary>Destroys every object, asset and pending call, and starts time again (between tests).</summary>
        public static void Reset()
        {
            DestroyNow(Registry.AllGameObjects.Where(g => !g.m_Destroyed && g.transform.parent == null).Cast<Object>());
            DestroyNow(Registry.Assets.ToArray());
            Sweep();
            s_DestroyQueue.Clear();
            s_DelayedDestroy.Clear();
            Coroutines.Clear();
            SceneManager.Reset();
            QuitRequested = false;
            LastException = null;
            Random.InitState(1);
            ResetInput();
            ResetPhysics();
            ResetNetwork();
        }

        // Each part of the stand-in that keeps static state clears it in its own part of this class.
        static partial void ResetInput();
        static partial void ResetPhysics();
        static partial void ResetNetwork();
    }
}
