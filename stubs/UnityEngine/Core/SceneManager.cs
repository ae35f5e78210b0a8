// Stand-in for Unity's engine: scenes are built by the host's registered builders (see Engine.RegisterScene).
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        private readonly int index;
        private readonly string sceneName;

        internal Scene(int index, string name) { this.index = index; sceneName = name; }

        public string name { get { return sceneName; } }
        public int buildIndex { get { return index; } }
        /// <summary>
        /// Any Scene with a non-null name counts as loaded in this stub, while Unity reports
        /// whether that scene is actually loaded right now.
        /// </summary>
        public bool isLoaded { get { return sceneName != null; } }

        public GameObject[] GetRootGameObjects()
        {
            Scene self = this;
            return Engine.LiveObjects().Where(g => g.transform.parentRef == null && g.sceneRef == self).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a.index == b.index && a.sceneName == b.sceneName; }
        public static bool operator !=(Scene a, Scene b) { return !(a == b); }
        public override bool Equals(object o) { return o is Scene s && s == this; }
        public override int GetHashCode() { return index; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() { return Engine.activeScene; }

        public static void LoadScene(string sceneName) { Engine.LoadScene(IndexOf(sceneName), null); }
        public static void LoadScene(int sceneBuildIndex) { Engine.LoadScene(sceneBuildIndex, null); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            var op = new AsyncOperation();
            Engine.LoadScene(sceneBuildIndex, op);
            return op;
        }

        private static int IndexOf(string sceneName)
        {
            int i = Engine.scenes.FindIndex(s => s.name == sceneName || s.name.EndsWith("/" + sceneName));
            if (i < 0) Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered.");
            return i;
        }

        internal static void RaiseLoaded(Scene s, LoadSceneMode mode)
        {
            sceneLoaded?.Invoke(s, mode);
        }

        internal static void RaiseUnloaded(Scene s) { sceneUnloaded?.Invoke(s); }

        internal static void ClearHandlers() { sceneLoaded = null; sceneUnloaded = null; }
    }
}
