// Stand-in for the Unity engine, written from the plug-in's calls: a plain scene of GameObjects
// whose behaviours are run one frame at a time by Engine.Frame. It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        public static int Coroutines => coroutines.Count;

        internal static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                coroutines.Add(routine);
            }
        }

        // One frame: Start once, then Update, on every behaviour in the scene; then each coroutine
        // whose yield instruction no longer holds it runs to its next yield.
        public static void Frame()
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    // Start's return value is dropped, so an IEnumerator Start does not run as a
                    // coroutine here, unlike Unity, which runs it as one.
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (IEnumerator routine in coroutines.ToArray())
            {
                if (!(routine.Current is CustomYieldInstruction wait && wait.keepWaiting) && !routine.MoveNext())
                {
                    coroutines.Remove(routine);
                }
            }
        }
    }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags;

        /// <summary>
        /// Destruction takes effect at once and calls no OnDestroy, unlike Unity, which delays it
        /// until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                GameObject.scene.Remove(gameObject);
                gameObject.transform.parent = null;
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
        }

        // The stand-in never loads another scene, so every object already outlives scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.scene.ToArray().SelectMany(gameObject => gameObject.components).OfType<T>().ToArray();
        }

        // Puts a copy of a prefab, its components and its children in the scene, and wakes them.
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            // The copy keeps the original's name, unlike Unity, which appends "(Clone)".
            GameObject copy = new GameObject(original.name) { layer = original.layer };
            copy.transform.parent = parent;
            // With a parent, the copy sits at the parent's position and drops the original's own
            // offset, unlike Unity, which keeps that offset relative to the parent.
            copy.transform.position = parent != null ? parent.position : original.transform.position;
            foreach (Component component in original.components.Where(component => !(component is Transform)))
            {
                // A shallow copy: fields that point to the original's components or children still
                // point there, unlike Unity, which points them at the copies.
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                Engine.Call(clone, "Awake");
            }
            foreach (Transform child in original.transform.children)
            {
                Instantiate(child.gameObject, copy.transform);
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        // The root and child objects of the scene; a prefab asset is left out of it.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;

        public GameObject(string name = "GameObject", bool asset = false)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            if (!asset)
            {
                scene.Add(this);
            }
        }

        public Transform transform => (Transform)components[0];

        internal bool InScene => scene.Contains(this);

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (InScene)
            {
                Engine.Call(component, "Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.GetComponentsInChildren<T>())).ToArray();
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// A plain field: children don't follow when a parent moves, unlike Unity's
        /// Transform.position.
        /// </summary>
        public Vector3 position;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform root => parent == null ? this : parent.root;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void StartCoroutine(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // These coroutines keep running after their object is destroyed, unlike Unity, which
            // stops them.
            Engine.StartCoroutine((IEnumerator)method.Invoke(this, null));
        }
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> loaded = new List<ScriptableObject>();

        public ScriptableObject()
        {
            loaded.Add(this);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only ScriptableObjects created so far are found, unlike Unity, which returns every
            // loaded object of the type, GameObjects and components included.
            return ScriptableObject.loaded.OfType<T>().ToArray();
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public class Collider : Component
    {
    }

    public static class Physics
    {
        // Fills results with the scene's colliders within radius of position, no more than it holds.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            int count = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                // Only a collider's transform position is measured, not its shape, unlike Unity.
                if (count < results.Length && Vector3.Distance(position, collider.transform.position) <= radius)
                {
                    results[count++] = collider;
                }
            }
            return count;
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static float value => (float)random.NextDouble();

        public static float Range(float min, float max)
        {
            // NextDouble stays below 1, so max is never returned, unlike Unity's float Range,
            // which includes max.
            return min + value * (max - min);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum HideFlags
    {
        None = 0,
        DontSave = 52
    }

    public class Texture2D : Object
    {
        private Color[] pixels;
        public FilterMode filterMode = FilterMode.Bilinear;

        public Texture2D(int width, int height)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            return pixels[y * width + x];
        }

        // Pixels are kept in memory only; there is no graphics card to upload them to.
        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG or JPEG into the texture, which takes the image's size; as in Unity, row 0
        // is the bottom of the image.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            tex.Resize(image.Width, image.Height);
            for (int i = 0; i < image.Width * image.Height; i++)
            {
                byte[] p = image.Data;
                tex.SetPixel(i % image.Width, image.Height - 1 - i / image.Width,
                    new Color(p[4 * i] / 255f, p[4 * i + 1] / 255f, p[4 * i + 2] / 255f, p[4 * i + 3] / 255f));
            }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly DateTime end;

        public WaitForSecondsRealtime(float time)
        {
            end = DateTime.UtcNow.AddSeconds(time);
        }

        public override bool keepWaiting => DateTime.UtcNow < end;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        // Nothing in the stand-in listens to a unit's events.
        public void Invoke()
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // The plug-in only names this namespace; the stand-in loads no scenes.
    internal static class SceneManager
    {
    }
}
