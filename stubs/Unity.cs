// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI) that the game runs on, with only what
// src/ and the other stand-ins call. Nothing is drawn: objects, transforms and textures hold their
// values, and Frame.Step is the engine's frame. Each object belongs to the machine that made it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using MelsaNex.ModCore;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Unity defers destruction until after the current update loop and also destroys
        /// components and assets; this stub detaches and removes a GameObject at once and ignores
        /// anything else.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.Remove();
            }
        }

        /// <summary>There is one scene here and it is never unloaded.</summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live object, roots and children.</summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal readonly MatchPlayer Machine = ModCore.Players.Local;

        /// <summary>Of the component types only RectTransform is asked for: it takes the place of the Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity calls OnEnable or OnDisable when this changes; here only the flag changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        /// <summary>A class of the plug-in's own is created through its IntPtr constructor, once registered.</summary>
        public T AddComponent<T>() where T : Component
        {
            Type type = typeof(T);
            bool injected = type.Assembly != typeof(GameObject).Assembly;
            if (injected && !ClassInjector.IsRegistered(type))
                throw new InvalidOperationException($"{type.Name} is not registered in IL2CPP");
            T component = (T)(injected ? Activator.CreateInstance(type, NewPointer()) : Activator.CreateInstance(type));
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        internal void Remove()
        {
            Scene.Remove(this);
            foreach (Transform child in transform.Children.ToArray())
                child.gameObject.Remove();
            foreach (Component component in Components)
                Frame.Call(component, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get; private set; }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored, since there are no positions here; Unity keeps the world
        /// position when it is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 sizeDelta { get; set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Degrees, turned about z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            float h = MathF.PI / 360f;
            float cx = MathF.Cos(x * h), sx = MathF.Sin(x * h), cy = MathF.Cos(y * h), sy = MathF.Sin(y * h);
            float cz = MathF.Cos(z * h), sz = MathF.Sin(z * h);
            return new Quaternion(cy * sx * cz + sy * cx * sz, sy * cx * cz - cy * sx * sz,
                cy * cx * sz - sy * sx * cz, cy * cx * cz + sy * sx * sz);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";

        private static int Byte(float v) => (int)MathF.Round(Mathf.Clamp01(v) * 255f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;

        public static float Pow(float f, float p) => MathF.Pow(f, p);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static int FloorToInt(float f) => (int)MathF.Floor(f);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }
    }

    public sealed class Texture2D : Object
    {
        private Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }

        public int height { get; }

        /// <summary>Rows from the bottom up.</summary>
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();

        /// <summary>
        /// Unity clamps or repeats out-of-range coordinates by wrap mode; here an x past the width
        /// reads from the next row, and other out-of-range coordinates throw.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        /// <summary>Sends the pixels to the graphics card; there is none here.</summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>A blank placeholder picture with a name.</summary>
        internal Sprite(string name) => this.name = name;
    }

    /// <summary>The engine's frame, for the example to run: what the game's main loop does once a frame.</summary>
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            ModCore.Lobby.PlayerValues.Deliver();
            MelsaNex.UiKit.UiKit.Ready();
            foreach (GameObject go in GameObject.Scene.ToArray())
                if (GameObject.Scene.Contains(go) && go.activeInHierarchy)
                    foreach (Component component in go.Components.ToArray())
                        if (component is MonoBehaviour { enabled: true })
                            Call(component, "Update");
        }

        /// <summary>The engine calls these by name, private or not, on the machine of the object.</summary>
        internal static void Call(Component component, string method)
        {
            MethodInfo m = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null)
                ModCore.Players.As(component.gameObject.Machine, () => m.Invoke(component, null));
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class LayoutElement : Component
    {
        public float preferredHeight { get; set; }
    }

    public sealed class Image : Component
    {
        public Sprite sprite { get; set; }
    }
}
