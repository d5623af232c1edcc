// Plain stand-in for UnityEngine.SceneManagement (not the real Unity engine): the build list is the host's registered scene builders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Every operation here finishes after a fixed number of UpdateOperations ticks: two for
        /// LoadSceneAsync, one for an unload, none for LoadScene. Progress rises by 0.45 per tick
        /// up to 0.9. In Unity, both the timing and the progress depend on the actual loading work.
        /// </summary>
        internal int framesLeft = 2;
        internal Action complete;
        bool _done;
        public bool allowSceneActivation { get; set; } = true;
        public float progress { get; private set; }
        public bool isDone => _done;
        internal void Tick()
        {
            if (_done) return;
            if (framesLeft > 0) { framesLeft--; progress = Math.Min(0.9f, progress + 0.45f); return; }
            if (!allowSceneActivation) { progress = 0.9f; return; }
            complete?.Invoke();
            progress = 1f; _done = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        internal int handle => _handle;
        SceneManager.Loaded Data => SceneManager.Get(_handle);
        public string name => Data?.name ?? (_handle == SceneManager.DontDestroyHandle ? "DontDestroyOnLoad" : null);
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.loaded;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() { int h = _handle; return Engine.LiveObjects().Where(g => g.transform.parent == null && g.sceneHandle == h).ToArray(); }
        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
    }

    public static class SceneManager
    {
        internal sealed class Loaded { public int handle, buildIndex; public string name; public bool loaded; }
        internal const int DontDestroyHandle = -1;
        static readonly List<(string name, Action build)> builds = new List<(string, Action)>();
        static readonly List<Loaded> scenes = new List<Loaded>();
        static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static int nextHandle = 1, activeHandle, loadingHandle;

        internal static void Register(string name, Action build) => builds.Add((name, build));
        internal static int BuildIndexOf(string name) => builds.FindIndex(b => b.name == name);
        internal static Loaded Get(int handle) => scenes.FirstOrDefault(s => s.handle == handle);
        internal static int HandleForNewObject()
        {
            if (loadingHandle != 0) return loadingHandle;
            if (Get(activeHandle) == null) activeHandle = Create("Untitled", -1).handle;
            return activeHandle;
        }
        static Loaded Create(string name, int buildIndex)
        {
            var s = new Loaded { handle = nextHandle++, name = name, buildIndex = buildIndex, loaded = true };
            scenes.Add(s);
            return s;
        }

        public static int sceneCountInBuildSettings => builds.Count;
        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.loaded && s.name == name)?.handle ?? 0);
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(scenes.FirstOrDefault(s => s.loaded && s.buildIndex == buildIndex)?.handle ?? 0);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            activeHandle = scene.handle;
            return true;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(Index(sceneName), mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            // as in Unity, the load itself happens at the start of the next frame
            var op = Queue(sceneBuildIndex, mode);
            if (op != null) op.framesLeft = 0;
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(Index(sceneName), mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneBuildIndex, mode);

        static int Index(string name)
        {
            int i = BuildIndexOf(name);
            if (i < 0) Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
            return i;
        }
        static AsyncOperation Queue(int index, LoadSceneMode mode)
        {
            // An out-of-range build index gives null here without any message, while Unity logs an
            // error for it. Only a name passed through Index is reported.
            if (index < 0 || index >= builds.Count) return null;
            var op = new AsyncOperation();
            op.complete = () => Load(index, mode);
            operations.Add(op);
            return op;
        }

        static void Load(int index, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in Engine.LiveObjects().Where(g => g.transform.parent == null && g.sceneHandle != DontDestroyHandle).ToList())
                    Object.DestroyImmediate(g);
                scenes.Clear();
                Time.levelLoadTime = Time.time;
            }
            var s = Create(builds[index].name, index);
            s.loaded = false;
            if (mode == LoadSceneMode.Single || Get(activeHandle) == null) activeHandle = s.handle;
            int previous = loadingHandle;
            loadingHandle = s.handle;
            try { Engine.Deferred(builds[index].build); }
            finally { loadingHandle = previous; }
            s.loaded = true;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var data = Get(scene.handle);
            // Unity refuses to unload the last loaded scene. This stub unloads it too, and with no
            // scene left it sets the active handle to 0.
            if (data == null || !data.loaded) return null;
            var op = new AsyncOperation { framesLeft = 1 };
            op.complete = () =>
            {
                foreach (var g in scene.GetRootGameObjects()) Object.DestroyImmediate(g);
                scenes.Remove(data);
                if (activeHandle == data.handle) activeHandle = scenes.FirstOrDefault()?.handle ?? 0;
            };
            operations.Add(op);
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        internal static void UpdateOperations()
        {
            foreach (var op in operations.ToList())
            {
                op.Tick();
                if (op.isDone) operations.Remove(op);
            }
        }

        internal static void Reset()
        {
            builds.Clear(); scenes.Clear(); operations.Clear();
            activeHandle = loadingHandle = 0;
        }
    }
}
