// Stand-in for the Unity engine's scene: objects with components in a transform hierarchy, the
// members this project calls, behaving as the engine does. There is no renderer: a renderer only
// holds what it would draw, and the graphics device is a name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        bool destroyed;

        public virtual string name { get; set; }

        // Gone at once, where the engine waits for the end of the frame

        public static void Destroy(Object obj)
        {
            obj.Gone();
        }

        internal virtual void Gone()
        {
            destroyed = true;
        }

        // The components of the live objects that are active in the hierarchy

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.live.Where(obj => obj.activeInHierarchy).SelectMany(obj => obj.components).OfType<T>().ToArray();

        // A destroyed object compares equal to null, as in the engine

        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            live.Add(this);
        }

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Components added while the object was inactive wake when it turns active

        public void SetActive(bool value)
        {
            active = value;
            foreach (var component in GetComponentsInChildren<Component>(false))
                component.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.Wake();
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // This object and those below it, depth first

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !active)
                return new T[0];
            return components.OfType<T>().Concat(transform.Cast<Transform>()
                .SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        // Its children and components go with it, and it leaves its parent

        internal override void Gone()
        {
            foreach (var child in transform.Cast<Transform>().ToList())
                child.gameObject.Gone();
            foreach (var component in components)
                component.Gone();
            transform.SetParent(null, false);
            live.Remove(this);
            base.Gone();
        }
    }

    public class Component : Object
    {
        bool woken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // The engine calls a component's Awake once, when its object is first active

        internal void Wake()
        {
            if (woken || !gameObject.activeInHierarchy)
                return;
            woken = true;
            GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        // Every caller keeps the local values (worldPositionStays false), and so does the stand-in

        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent != null ? parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
        public Vector3 lossyScale => parent != null ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public bool IsChildOf(Transform other) => this == other || parent != null && parent.IsChildOf(other);

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
    }

    public class MeshRenderer : Renderer
    {
    }

    // The engine works the bounds out of the texture and the pivot; the stand-in is handed them

    public class Sprite : Object
    {
        public Bounds bounds { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public static class SystemInfo
    {
        // Started with -nographics, as a dedicated server is, the engine has no graphics device

        public static GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }
}
