// Stand-in for the Unity engine API: objects, game objects, components, behaviours and the
// transform hierarchy, with the lifecycle that the client reads back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        /// <summary>Destruction happens at the end of the current frame (see EngineLoop).</summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is null)) EngineLoop.QueueDestroy(obj);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject gameObject in EngineLoop.GameObjects)
            {
                if (!gameObject.activeInHierarchy) continue;
                T found = gameObject.GetComponent<T>();
                if (!(found is null)) return found;
            }
            return null;
        }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = left is null || left.destroyed;
            bool rightNull = right is null || right.destroyed;
            if (leftNull || rightNull) return leftNull && rightNull;
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;

        /// <summary>
        /// Plain reference identity here, so a destroyed object's Equals(null) is false; in Unity,
        /// Equals compares the way == does, so it is true.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public enum HideFlags
    {
        /// <summary>
        /// DontSave is 0 here, the default value, so every object reads as DontSave; in Unity None
        /// is 0 and DontSave is a nonzero combination of flags.
        /// </summary>
        DontSave
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, unlike Unity, where
        /// CreateInstance calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        /// <summary>
        /// The name is empty here, while Unity names such an object "New Game Object".
        /// </summary>
        public GameObject() : this(string.Empty)
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            EngineLoop.GameObjects.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal List<Component> components => _components;

        public static GameObject Find(string name)
        {
            foreach (GameObject gameObject in EngineLoop.GameObjects)
            {
                // Only an exact name matches here; Unity's Find also reads a name containing '/'
                // as a path down the hierarchy.
                if (gameObject.name == name && gameObject.activeInHierarchy) return gameObject;
            }
            return null;
        }

        /// <summary>Unit-sized primitive with a renderer and its collider (cylinders get a capsule).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>();
            primitive.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) primitive.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) primitive.AddComponent<SphereCollider>();
            else primitive.AddComponent<CapsuleCollider>();
            return primitive;
        }

        /// <summary>Awake and OnEnable of a behaviour run here when the object is active.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            EngineLoop.Register(component);
            component.Added();
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Activate();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found && !component.destroyed) return found;
            }
            return default;
        }

        /// <summary>OnEnable/OnDisable run for every behaviour whose active state changes.</summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            if (wasActive != activeInHierarchy) PropagateActivation(activeInHierarchy);
        }

        internal void PropagateActivation(bool active)
        {
            foreach (Component component in _components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (active) behaviour.Activate();
                    else behaviour.Deactivate();
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) child.gameObject.PropagateActivation(active);
            }
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, unlike Unity's GetComponentInParent<T>(), which
            // skips inactive game objects by default.
            for (Transform current = transform; !(current is null); current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal virtual void Added()
        {
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                EnabledChanged();
            }
        }

        internal virtual void EnabledChanged()
        {
        }
    }

    /// <summary>
    /// Messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy,
    /// OnApplicationQuit) are found by name and called by the engine loop.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        internal bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                EngineLoop.Send(this, "Awake");
            }
            if (enabled) EngineLoop.Send(this, "OnEnable");
        }

        internal void Deactivate()
        {
            if (awoken && enabled) EngineLoop.Send(this, "OnDisable");
        }

        internal override void EnabledChanged()
        {
            if (!awoken || destroyed || !gameObject.activeInHierarchy) return;
            EngineLoop.Send(this, enabled ? "OnEnable" : "OnDisable");
        }
    }

    public sealed class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => parent is null ? _localPosition : parent.TransformPoint(_localPosition);
            set => _localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? _localRotation : parent.rotation * _localRotation;
            set => _localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        /// <summary>Scale in world space, as the product of the scales up the hierarchy.</summary>
        public Vector3 lossyScale => parent is null ? _localScale : Vector3.Scale(parent.lossyScale, _localScale);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return parent is null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent is null ? point : parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(_localRotation) * (inParent - _localPosition);
            return new Vector3(local.x / _localScale.x, local.y / _localScale.y, local.z / _localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent is null ? Vector3.one : parent.lossyScale;
                _localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
            if (wasActive != gameObject.activeInHierarchy) gameObject.PropagateActivation(!wasActive);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    /// <summary>
    /// Nothing reads this attribute here, so AddComponent adds a second copy, where Unity refuses
    /// to add one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The text is dropped here, while Unity's HeaderAttribute keeps it in its header field;
        /// the Min and Range stubs below likewise drop the bounds Unity keeps in min and max
        /// fields.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }
}
