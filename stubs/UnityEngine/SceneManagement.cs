// Stand-in for the game engine's scene loading (UnityEngine.SceneManagement) and its event
// delegates (UnityEngine.Events). A Single load destroys every object not kept with
// DontDestroyOnLoad; every load raises sceneLoaded.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new() { name = "" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene { name = sceneName };
            if (mode == LoadSceneMode.Single)
            {
                Engine.UnloadScene();
                active = scene;
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
