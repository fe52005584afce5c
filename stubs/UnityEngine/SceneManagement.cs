// Stand-in for UnityEngine.SceneManagement: scenes are names with a handle; loading one by name
// raises sceneLoaded, unloading raises sceneUnloaded and destroys the scene's root objects. No
// scene file is read: the host program registers in Builders what builds a scene's objects, and
// loading runs it in the new scene before sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
        public bool isLoaded => SceneManager.loaded.Contains(this);
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            Scene self = this;
            return Object.Live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.scene == self).ToArray();
        }
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene other && Equals(other);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal static readonly List<Scene> loaded = new List<Scene> { new Scene(1, "SampleScene") };
        internal static readonly Scene dontDestroyOnLoad = new Scene(-1, "DontDestroyOnLoad");
        private static int lastHandle = 1;
        public static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static int sceneCount => loaded.Count;
        private static Scene active = loaded[0];
        public static Scene GetActiveScene() => active;
        public static bool SetActiveScene(Scene scene) { if (!scene.isLoaded) return false; active = scene; return true; }
        public static Scene GetSceneByName(string name) => loaded.LastOrDefault(s => s.name == name);

        // Single mode unloads every scene loaded before, and the new scene becomes the active one;
        // an additive load leaves the active scene as it is. The scene's objects are built in it.
        public static Scene LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single) foreach (Scene old in loaded.ToArray()) UnloadScene(old);
            Scene scene = new Scene(++lastHandle, sceneName);
            loaded.Add(scene);
            Scene previous = active;
            active = scene;
            if (Builders.TryGetValue(sceneName, out Action<Scene> build)) build(scene);
            if (mode == LoadSceneMode.Additive && previous.isLoaded) active = previous;
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        public static bool UnloadScene(string sceneName) => UnloadScene(GetSceneByName(sceneName));
        public static bool UnloadScene(Scene scene)
        {
            if (!loaded.Remove(scene)) return false;
            foreach (GameObject root in scene.GetRootGameObjects()) Object.Destroy(root);
            if (loaded.Count == 0) loaded.Add(new Scene(++lastHandle, "Untitled"));
            if (active == scene) active = loaded[0];
            sceneUnloaded?.Invoke(scene);
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Only root objects can be moved to another scene.");
            go.ownScene = scene;
        }
    }
}
