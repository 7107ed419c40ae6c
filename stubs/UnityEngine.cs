// Stand-in for the Unity engine: objects and components with their messages, coroutines, a simulated
// clock, scenes, asset bundles read from zip files, JSON and screenshots, as the plug-in and the
// stand-in game call them. There is no renderer and no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        // Like the engine's objects, a destroyed object counts as null.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        // Destroy takes effect at the end of the frame.
        public static void Destroy(Object o) => Engine.destroyQueue.Add(o);
        public static void DontDestroyOnLoad(GameObject o) => o.ownScene = SceneManager.dontDestroyOnLoad;
        public static T[] FindObjectsOfType<T>() where T : Object
            => Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object
        {
            // Anything but a GameObject is copied shallowly here, so its arrays and lists stay
            // shared with the original, whereas Unity copies the serialized fields.
            if (!(original is GameObject source)) return (T)original.MemberwiseClone();
            var copy = new GameObject(source.name + "(Clone)");
            copy.SetActive(false);
            copy.transform.position = source.transform.position;
            // Only the object's own components are copied, each shallowly, and its children are
            // not; Unity's Instantiate clones the whole hierarchy below the object.
            foreach (var component in source.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            copy.SetActive(true);
            return copy as T;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene ownScene = SceneManager.active;
        internal bool activeSelf = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Engine.objects.Add(this);
        }

        public Scene scene => transform.parent ? transform.parent.gameObject.scene : ownScene;
        internal bool activeInHierarchy => activeSelf && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            component.Refresh();
            return component;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            Refresh();
        }

        internal void Refresh()
        {
            foreach (var component in components.ToList()) component.Refresh();
            foreach (var child in transform.children.ToList()) child.gameObject.Refresh();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal virtual void Refresh() { }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored: positions here are world positions only, so a child keeps
        /// its place whichever value is passed, whereas Unity keeps the local position when it is
        /// false.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            gameObject.Refresh();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled { get => isEnabled; set { isEnabled = value; Refresh(); } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;

        // Awake runs once the object is active; OnEnable and OnDisable follow enabled and active.
        internal override void Refresh()
        {
            if (gameObject.activeInHierarchy && !awoken)
            {
                awoken = true;
                Engine.Send(this, "Awake");
            }
            var wanted = enabled && gameObject.activeInHierarchy && !destroyed;
            if (wanted == live) return;
            live = wanted;
            Engine.Send(this, live ? "OnEnable" : "OnDisable");
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool atEndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public bool MoveNext() => keepWaiting;
        public object Current => null;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) => until = Time.realtimeSinceStartup + time;
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitForEndOfFrame { }

    // Loads in this stand-in complete at once.
    public class AsyncOperation : CustomYieldInstruction
    {
        public override bool keepWaiting => false;
    }

    public static class Time
    {
        /// <summary>
        /// The clock advances by a fixed sixtieth of a second per frame here, so
        /// realtimeSinceStartup counts frames rather than the wall-clock time Unity measures.
        /// </summary>
        public static float unscaledDeltaTime => 1f / 60;
        public static float realtimeSinceStartup => Engine.frameCount / 60f;
    }

    // The frame loop: Start, Update, coroutines, end of frame, then the deferred Destroys.
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<string> screenshots = new List<string>();
        internal static readonly ManualLogSource log = new ManualLogSource("Unity Log");
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly byte[] blankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR42mP4//8/AAX+Av4zEpUUAAAAAElFTkSuQmCC");
        internal static int frameCount;

        internal static void Frame()
        {
            frameCount++;
            var running = coroutines.ToList();
            var behaviours = objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.live).ToList();
            foreach (var behaviour in behaviours.Where(b => b.live && !b.started))
            {
                behaviour.started = true;
                if (Send(behaviour, "Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            foreach (var behaviour in behaviours.Where(b => b.live)) Send(behaviour, "Update");
            foreach (var coroutine in running.Where(coroutines.Contains)) Step(coroutine);
            foreach (var path in screenshots) File.WriteAllBytes(path, blankPng);
            screenshots.Clear();
            foreach (var coroutine in coroutines.Where(c => c.atEndOfFrame).ToList()) Step(coroutine);
            foreach (var o in destroyQueue.ToList()) DestroyNow(o);
            destroyQueue.Clear();
        }

        // An exception in a message is logged, as the engine does, and the frame goes on.
        internal static object Send(Object target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
                messages[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { return method?.Invoke(target, null); }
            catch (TargetInvocationException exception) { log.LogError(exception.InnerException); return null; }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        // Runs a coroutine to its next yield: nested enumerators run inside it, null waits a frame.
        static void Step(Coroutine coroutine)
        {
            coroutine.atEndOfFrame = false;
            try
            {
                while (coroutine.stack.Count > 0 && coroutine.owner && coroutine.owner.gameObject.activeInHierarchy)
                {
                    var top = coroutine.stack.Peek();
                    if (!top.MoveNext()) coroutine.stack.Pop();
                    else if (top.Current is IEnumerator inner) coroutine.stack.Push(inner);
                    else
                    {
                        coroutine.atEndOfFrame = top.Current is WaitForEndOfFrame;
                        return;
                    }
                }
            }
            catch (Exception exception) { log.LogError(exception); }
            coroutines.Remove(coroutine);
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.components.ToList()) DestroyNow(component);
                gameObject.transform.parent?.children.Remove(gameObject.transform);
                objects.Remove(gameObject);
            }
            o.destroyed = true;
            if (o is MonoBehaviour behaviour)
            {
                behaviour.Refresh();
                if (behaviour.awoken) Send(behaviour, "OnDestroy");
            }
            if (o is Component c) c.gameObject.components.Remove(c);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public sealed class Texture2D : Object { }

    public sealed class Material : Object
    {
        public Texture2D mainTexture;
    }

    public sealed class BoxCollider : Component
    {
        public bool isTrigger;
        public Vector3 center, size;
    }

    // A bundle is a zip file: scenes are its .unity entries, assets are found by file name.
    public sealed class AssetBundle : Object
    {
        ZipArchive archive;

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            try { request.assetBundle = new AssetBundle { name = Path.GetFileName(path), archive = ZipFile.OpenRead(path) }; }
            catch (Exception exception) { Engine.log.LogError($"Unable to read the asset bundle {path}: {exception.Message}"); }
            return request;
        }

        public string[] GetAllScenePaths() => archive.Entries.Select(e => e.FullName).Where(p => p.EndsWith(".unity")).ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            var entry = archive.Entries.FirstOrDefault(e => Path.GetFileNameWithoutExtension(e.FullName) == name);
            if (entry == null) return null;
            using var reader = new StreamReader(entry.Open());
            // A .png entry gives an empty Texture2D with no pixels read, and any other kind of
            // entry gives null, whereas Unity loads the asset's data.
            var asset = entry.Name.EndsWith(".png") ? new Texture2D() : entry.Name.EndsWith(".json") ? new TextAsset { text = reader.ReadToEnd() } : (Object)null;
            if (asset) asset.name = name;
            return asset as T;
        }
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Json.NET here also fills public properties and dictionaries, which Unity's JsonUtility
        /// leaves untouched.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    // Written as a blank PNG at the end of the frame.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => Engine.screenshots.Add(filename);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) => (this.r, this.g, this.b, a) = (r, g, b, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        // Yaw about y, then pitch about x; a positive pitch looks down.
        public static Quaternion LookRotation(Vector3 forward)
        {
            // A zero forward vector gives NaN components here, while Unity returns the identity
            // rotation.
            double yaw = Math.Atan2(forward.x, forward.z) / 2, pitch = -Math.Asin(forward.y / forward.magnitude) / 2;
            return new Quaternion { x = (float)(Math.Cos(yaw) * Math.Sin(pitch)), y = (float)(Math.Sin(yaw) * Math.Cos(pitch)),
                z = (float)(-Math.Sin(yaw) * Math.Sin(pitch)), w = (float)(Math.Cos(yaw) * Math.Cos(pitch)) };
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public GameObject[] GetRootGameObjects() { var self = name; return Engine.objects.Where(o => !o.transform.parent && o.scene.name == self).ToArray(); }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static readonly Scene dontDestroyOnLoad = new Scene { name = "DontDestroyOnLoad" };
        internal static Scene active = new Scene { name = "title" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.ownScene = scene;

        // The previous scene's objects go; those kept across loads stay.
        internal static Scene LoadScene(string name)
        {
            // Everything happens at once here: the old scene's objects are destroyed and
            // sceneLoaded runs before LoadScene returns, whereas Unity finishes a single-mode load
            // in the next frame.
            foreach (var root in active.GetRootGameObjects()) Engine.DestroyNow(root);
            active = new Scene { name = name };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            return active;
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    // Looks keys up in the game's asset catalog; an unknown key gives a failed handle.
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
            => new AsyncOperationHandle<T>(RoR2.AssetCatalog.assets.TryGetValue((string)key, out var asset) && asset is T result ? result : default);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly bool valid;
        public TObject Result { get; }
        public AsyncOperationStatus Status => Result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        internal AsyncOperationHandle(TObject result) => (valid, Result) = (true, result);
        public bool IsValid() => valid;
        public TObject WaitForCompletion() => Result;
        bool IEnumerator.MoveNext() => false;
        object IEnumerator.Current => null;
        void IEnumerator.Reset() { }
    }
}
