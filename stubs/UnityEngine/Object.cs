// Stand-in for the Unity engine: the object model (objects, game objects, components, transforms) the scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS0660, CS0661 // == follows the engine (a destroyed object equals null); Equals stays by reference.

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj, float t = 0f)
        {
            // The delay t is ignored in this stub: the object is destroyed at the end of the
            // frame. Unity destroys it only after t seconds.
            PlayerLoop.DestroyAtFrameEnd(obj);
        }

        /// <summary>
        /// This stub does nothing here. Unity marks the object so that it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return PlayerLoop.components.OfType<T>().FirstOrDefault(c => c);
        }

        public static implicit operator bool(Object obj)
        {
            return !(obj is null) && !obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = a, aliveB = b;
            return aliveA && aliveB ? ReferenceEquals(a, b) : aliveA == aliveB;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public int layer { get; set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            foreach (var type in components)
            {
                AddComponent(type);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            PlayerLoop.Register(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool awake;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (awake && !destroyed) PlayerLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return PlayerLoop.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        Transform m_Parent;
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;

        public bool hasChanged { get; set; } = true;

        public Transform parent { get => m_Parent; set => SetParent(value); }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            // An index out of range throws ArgumentOutOfRangeException from the list here. Unity
            // throws its own exception for a child index out of bounds.
            return children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            m_Parent?.children.Remove(this);
            m_Parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(worldPosition, worldRotation);
            }
            hasChanged = true;
        }

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; hasChanged = true; }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = value; hasChanged = true; }
        }

        public Vector3 position
        {
            get => m_Parent ? m_Parent.position + m_Parent.rotation * m_LocalPosition : m_LocalPosition;
            set => localPosition = m_Parent ? Quaternion.Inverse(m_Parent.rotation) * (value - m_Parent.position) : value;
        }

        public Quaternion rotation
        {
            get => m_Parent ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => localRotation = m_Parent ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        internal IEnumerable<Transform> Children => children.ToArray();

        internal void Detach()
        {
            m_Parent?.children.Remove(this);
            m_Parent = null;
        }
    }
}
