// Stand-in for the Unity engine: only the members this plug-in uses.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        readonly int m_Handle;
        internal Scene(int handle, string name) { m_Handle = handle; this.name = name; }
        public string name { get; }
        public bool IsValid() => m_Handle != 0;
    }

    /// <summary>One scene is active from the start; <see cref="LoadScene"/> (called by the game stand-in when it loads a level) destroys the
    /// scene's root objects not marked DontDestroyOnLoad (prefab assets belong to no scene), makes a new scene active and raises <see cref="sceneLoaded"/>.</summary>
    public class SceneManager
    {
        static int s_Handles = 1;
        static Scene s_Active = new(1, "Main");
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => s_Active;
        public static void LoadScene(string sceneName)
        {
            foreach (var g in EngineLoop.s_objects.ToArray())
                if (!g.m_destroyed && !g.m_dontDestroy && g.transform.parent == null && !Resources.IsAsset(g)) EngineLoop.DestroyNow(g);
            s_Active = new Scene(++s_Handles, sceneName);
            sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
        }
    }
}
