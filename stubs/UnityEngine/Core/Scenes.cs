// Stand-in for Unity: SceneManager and Scene (one build scene, rebuilt by the stand-in's host on LoadScene).
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public partial struct Scene
    {
        internal string m_Name;
        internal int m_Handle;
        public string name => m_Name;
        public int buildIndex => IsValid() ? 0 : -1;
        public bool IsValid() => m_Handle != 0;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public partial class SceneManager
    {
        const string FirstScene = "Main";
        static Scene active;
        static string pending;
        static int handles;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Single) { Debug.LogError("Only single scene loads are supported."); return; }
            pending = string.IsNullOrEmpty(sceneName) ? active.m_Name : sceneName;
        }
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex != 0)
            {
                Debug.LogError("Scene with build index: " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            LoadScene(active.m_Name, mode);
        }

        internal static void Reset()
        {
            active = new Scene { m_Name = FirstScene, m_Handle = ++handles };
            pending = null;
        }
        internal static bool TakePending()
        {
            if (pending == null) return false;
            active = new Scene { m_Name = pending, m_Handle = ++handles };
            pending = null;
            return true;
        }
        internal static void RaiseLoaded()
        {
            var handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList())
                try { h(active, LoadSceneMode.Single); }
                catch (System.Exception e) { Debug.LogException(e); }
        }
    }
}
