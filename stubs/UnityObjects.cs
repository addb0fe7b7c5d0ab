// A stand-in for the Unity engine's object model (the game can't be had here): objects and components, the
// destroyed-equals-null rule, active state with OnEnable / OnDisable, and the transform hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        internal bool destroyed;

        // Destroy is deferred to the end of the frame, as in the engine.
        public static void Destroy(Object target)
        {
            if ((object)target != null) StandIn.QueueDestroy(target);
        }

        // A destroyed object compares equal to null; src/ relies on it.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.destroyed;
            bool bGone = (object)b == null || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Equals here is plain reference equality, so a destroyed object's Equals(null) is false,
        /// unlike Unity, whose Equals treats a destroyed object as null just as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            StandIn.Register(this);
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy =>
            active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Only OnEnable is sent here, while Unity calls Awake on the new component before
            // OnEnable.
            if (component is Behaviour behaviour && behaviour.enabled && activeInHierarchy)
                StandIn.Send(component, "OnEnable");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            StandIn.Register(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T match) return match;
            return default(T);
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            // Behaviours whose live state changes with this object hear OnEnable or OnDisable.
            var before = LiveBehaviours();
            active = value;
            var after = LiveBehaviours();
            foreach (Behaviour behaviour in before)
                if (!after.Contains(behaviour)) StandIn.Send(behaviour, "OnDisable");
            foreach (Behaviour behaviour in after)
                if (!before.Contains(behaviour)) StandIn.Send(behaviour, "OnEnable");
        }

        private HashSet<Behaviour> LiveBehaviours()
        {
            var live = new HashSet<Behaviour>();
            foreach (Behaviour behaviour in transform.GetComponentsInChildren<Behaviour>(true))
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) live.Add(behaviour);
            return live;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = Mesh.Sphere(24, 16, 0.5f);
            // The renderer gets no material here, unlike Unity, which gives a primitive the
            // default material.
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<SphereCollider>().radius = 0.5f;
            return primitive;
        }
    }

    public enum PrimitiveType
    {
        Sphere,
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            foreach (Component component in node.gameObject.components)
                if (component is T match) found.Add(match);
            foreach (Transform child in node.children) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T match = node.gameObject.GetComponent<T>();
                if (match != null) return match;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy)
                    StandIn.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.children.Add(this);
            // Only world position and rotation are kept, not world scale as in Unity. No OnEnable
            // or OnDisable is sent when the new parent changes activeInHierarchy, which Unity does
            // send.
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }

        public Transform Find(string childName)
        {
            // Only a direct child's exact name matches, while Unity also accepts a slash-separated
            // path to a deeper child.
            foreach (Transform child in children)
                if (child.gameObject.name == childName) return child;
            return null;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }
}
