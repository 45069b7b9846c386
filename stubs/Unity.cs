// Stand-in for the Unity engine: the members that src calls, plain. Debug writes to the console,
// scenes are lists of root objects that the host loads, and the pool keeps cleared collections.
namespace UnityEngine {

    public class Object { }
    public static class Random { }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine($"ERROR: {message}");
    }

    public static class Application {
        public static string version = "0.1.0";
        public static Action quitting;

        public static void Quit() {
            Debug.Log("Application.Quit");
            quitting?.Invoke();
        }
    }

    public class CloudBuildInfo { public string gitHash; public string gitBranch; }
    public static class SystemInfo { public static CloudBuildInfo CloudBuildInfo; }

    public class GameObject : Object {
        private readonly object[] _components;

        public GameObject(params object[] components) => _components = components;

        public T GetComponentInChildren<T>() => _components.OfType<T>().FirstOrDefault();
    }

}

namespace UnityEngine.SceneManagement {

    public enum LoadSceneMode { Single, Additive }

    public record Scene(string name, params GameObject[] roots) {
        public GameObject[] GetRootGameObjects() => roots;
    }

    public static class SceneManager {
        private static readonly List<Scene> _scenes = new();
        public static Action<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => _scenes.Count;
        public static Scene GetSceneAt(int index) => _scenes[index];

        public static void LoadScene(Scene scene, LoadSceneMode mode) {
            if (mode == LoadSceneMode.Single) _scenes.Clear();
            _scenes.Add(scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        public static void Reset() {
            _scenes.Clear();
            sceneLoaded = null;
        }
    }

}

namespace UnityEngine.Pool {

    public static class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new() {
        private static readonly Stack<TCollection> _pool = new();

        public static PooledObject Get(out TCollection value) {
            value = _pool.Count > 0 ? _pool.Pop() : new TCollection();
            return new PooledObject(value);
        }

        public readonly struct PooledObject : IDisposable {
            private readonly TCollection _collection;

            public PooledObject(TCollection collection) => _collection = collection;

            public void Dispose() {
                _collection.Clear();
                _pool.Push(_collection);
            }
        }
    }

}
