// Stand-in for the Unity engine (UnityEngine): objects and a registry of the live ones that the
// searches go through, game objects with a parent chain, a camera with a plain pinhole
// projection, the math types with real arithmetic, and the clock, screen and cursor, which the
// host sets as the engine would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        // Every object not yet destroyed, in creation order.
        private static readonly List<Object> Live = new();

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public static void Destroy(Object o)
        {
            if (o is null) return;
            o.WasCollected = true;
            Live.Remove(o);
        }

        /// <summary>Live scene objects (components and game objects) of the type.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            Find(type, o => o is Component || o is GameObject);

        internal static Il2CppReferenceArray<Object> Find(Il2CppSystem.Type type, Func<Object, bool> which) =>
            new(Live.Where(o => type.Managed.IsInstanceOfType(o) && which(o)).ToList());

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            var aGone = a is null || a.WasCollected;
            var bGone = b is null || b.WasCollected;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets included.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.Find(type, _ => true);
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            return c;
        }

        /// <summary>The first T on this object or on a parent.</summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject._components)
                    if (c is T found) return found;
            return default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            void Collect(Transform t)
            {
                found.AddRange(t.gameObject._components.OfType<T>());
                foreach (var child in t.Children) Collect(child);
            }
            Collect(transform);
            return new Il2CppArrayBase<T>(found);
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();

        /// <summary>World position; a child does not follow its parent here.</summary>
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new(0f, 0f, 1f);
        public Vector3 up { get; set; } = new(0f, 1f, 0f);

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }

        public Transform root => _parent == null ? this : _parent.root;

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }
    }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;

        /// <summary>x and y from 0 to 1 across the view, z the depth in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var f = transform.forward;
            f.Normalize();
            var right = Vector3.Cross(transform.up, f);
            right.Normalize();
            var up = Vector3.Cross(f, right);
            var d = p - transform.position;
            var z = Vector3.Dot(d, f);
            var halfH = orthographic ? orthographicSize : Math.Max(z, 1e-4f) * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            var halfW = halfH * Screen.width / Screen.height;
            return new Vector3(0.5f + Vector3.Dot(d, right) / (2f * halfW), 0.5f + Vector3.Dot(d, up) / (2f * halfH), z);
        }

        /// <summary>Pixels, with y counted up from the bottom of the screen.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }

    public struct RaycastHit
    {
        public Transform transform { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>The world has no colliders here, so nothing is ever hit.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            return false;
        }
    }

    /// <summary>Set by the host as the engine's clock moves.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        /// <summary>Every URL asked for, in order; no browser is opened.</summary>
        public static readonly List<string> OpenedUrls = new();

        public static void OpenURL(string url) => OpenedUrls.Add(url);
    }

    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public void SetPixel(int x, int y, Color c) => _pixels[y * _width + x] = c;

        /// <summary>Nothing is uploaded anywhere: there is no graphics device.</summary>
        public void Apply() { }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Escape = 27,
        Plus = 43,
        Minus = 45,
        Equals = 61,
        R = 114,
        T = 116,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadMinus = 269,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
    }
}
