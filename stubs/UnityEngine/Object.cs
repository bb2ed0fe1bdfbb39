// Stand-in for Unity's engine (UnityEngine.CoreModule): objects, GameObjects, components and the
// transform tree, enough for the plugin to run outside the game. No rendering and no frame loop:
// whoever plays the host calls the game's methods, and Destroy takes effect at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        bool destroyed;
        string objectName;

        protected Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }

        // A null or destroyed object tests false, and equals null, as in Unity.
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            // Here any component can be torn down and removed, a Transform included, whereas Unity
            // refuses to destroy a Transform component.
            if (obj is GameObject gameObject) gameObject.DestroyTree();
            else if (obj is Component component) component.Detach();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            live.Remove(this);
        }

        // A deep copy: a new GameObject with member-wise copies of the original's components and
        // copies of all its children, put last under the parent.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // Unlike Unity's Instantiate, the copy here keeps the original's name without adding
            // "(Clone)", and its MonoBehaviours get no Awake or OnEnable. Also, component fields
            // that point into the original tree are not redirected to the copies; they still point
            // at the original objects.
            GameObject copy = original.Copy();
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        internal Object CopyMembers()
        {
            var copy = (Object)MemberwiseClone();
            live.Add(copy);
            return copy;
        }

        internal static T[] Live<T>() => live.OfType<T>().ToArray();
    }

    public static class Resources
    {
        // Every live object of that type, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
    }

    public sealed class GameObject : Object
    {
        List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Here only the flag changes; Unity would also send OnEnable or OnDisable to the object's
        /// behaviours when it becomes active or inactive.
        /// </summary>
        public void SetActive(bool value) => active = value;

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Transform attached) transform = attached;
        }

        internal void Remove(Component component) => components.Remove(component);

        // Awake, then OnEnable while the object is active, as Unity does for a MonoBehaviour.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                // Awake is sent here even when the object is inactive, whereas Unity holds it back
                // until the object first becomes active.
                behaviour.Send("Awake");
                if (activeInHierarchy && behaviour.enabled) behaviour.Send("OnEnable");
            }
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Its MonoBehaviours get OnDisable then OnDestroy, its children go with it, and it leaves
        // its parent.
        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyTree();
            bool wasActive = activeInHierarchy;
            transform.SetParent(null, false);
            foreach (Component component in components.ToArray())
                component.Teardown(wasActive);
            MarkDestroyed();
        }

        internal GameObject Copy()
        {
            var copy = (GameObject)CopyMembers();
            copy.components = new List<Component>();
            copy.transform = null;
            foreach (Component component in components)
                copy.Attach((Component)component.CopyMembers());
            copy.transform.ResetTree();
            foreach (Transform child in transform.children)
                child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void Detach()
        {
            Teardown(gameObject.activeInHierarchy);
            gameObject.Remove(this);
        }

        internal void Teardown(bool wasActive)
        {
            if (this is MonoBehaviour behaviour)
            {
                if (wasActive && behaviour.enabled) behaviour.Send("OnDisable");
                behaviour.Send("OnDestroy");
            }
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here sends no OnEnable or OnDisable, whereas a Unity MonoBehaviour gets
        /// them when enabled changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Unity calls its messages (Awake, OnEnable, OnDisable, OnDestroy) whether private or public.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    // A world position and scale without rotation; localRotation is only kept.
    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        internal Transform() { }

        public Transform parent { get; private set; }
        public Vector3 position => parent ? parent.position + Vector3.Scale(parent.lossyScale, localPosition) : localPosition;
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (parent) parent.children.Add(this);
            if (!worldPositionStays) return;
            localScale = Divide(worldScale, parent ? parent.lossyScale : Vector3.one);
            localPosition = parent ? parent.InverseTransformPoint(worldPosition) : worldPosition;
        }

        internal void ResetTree()
        {
            children = new List<Transform>();
            parent = null;
        }

        // Looks a path of child names ("a/b/c") up below this transform, inactive children included.
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(child => child.name == part);
                if (!at) return null;
            }
            return at;
        }

        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (!parent) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Max(0, Math.Min(index, parent.children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 InverseTransformPoint(Vector3 point) => Divide(point - position, lossyScale);
        public Vector3 InverseTransformVector(Vector3 vector) => Divide(vector, lossyScale);

        static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }

    // Its anchoredPosition is its local position in the parent (anchors at the parent's pivot); its
    // size is sizeDelta, as with anchors that do not stretch.
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size;
            else sizeDelta.y = size;
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 scale = lossyScale;
            Vector3 width = new Vector3(sizeDelta.x * scale.x, 0, 0), height = new Vector3(0, sizeDelta.y * scale.y, 0);
            corners[0] = position - width * pivot.x - height * pivot.y;
            corners[1] = corners[0] + height;
            corners[2] = corners[1] + width;
            corners[3] = corners[0] + width;
        }
    }

    public sealed class Canvas : Behaviour
    {
        // The outermost Canvas at or above this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform at = transform.parent; at; at = at.parent)
                    root = at.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }
}
