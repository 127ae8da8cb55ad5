// Stand-in for Unity's scenes: a level's scene, the one kept across level loads, and moving an
// object's root between them. LoadScene is the host's: it unloads the active scene, destroying its
// objects, and makes a new one active.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        internal Scene(int handle, string name)
        {
            Handle = handle;
            this.name = name;
        }

        internal int Handle { get; }

        public string name { get; }

        public bool isLoaded => IsValid() && (Handle == SceneManager.Kept.Handle || Handle == SceneManager.GetActiveScene().Handle);

        public bool IsValid() => Handle != 0;
    }

    public static class SceneManager
    {
        private static int _lastHandle = 1;
        private static Scene _active = new(++_lastHandle, "Start");

        internal static readonly Scene Kept = new(1, "DontDestroyOnLoad");

        public static Scene GetActiveScene() => _active;

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;

        public static Scene LoadScene(string name)
        {
            Scene old = _active;
            _active = new Scene(++_lastHandle, name);
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToList())
                if (go.transform.parent == null && go.scene.Handle == old.Handle) Object.Destroy(go);
            return _active;
        }
    }
}
