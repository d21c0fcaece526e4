// Stand-in for UnityEngine.GameObject: a real component list and hierarchy; AddComponent runs Awake
// and OnEnable at once when the object is active in a loaded scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_ActiveInHierarchy;
        [NonSerialized] internal SceneData m_Scene;
        [NonSerialized] internal bool m_Dying;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Init(name, rect);
            World.PlaceRoot(this, SceneManagement.SceneManager.ActiveData);
            m_ActiveInHierarchy = true;
            foreach (Type t in components)
            {
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
            }
        }

        internal GameObject(string name, bool rect)
        {
            Init(name, rect);
        }

        private void Init(string name, bool rect)
        {
            m_Name = name ?? "";
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            World.AllGameObjects.Add(this);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set as tag here; Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveInHierarchy;
        public SceneManagement.Scene scene => new SceneManagement.Scene(m_Scene);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            World.RefreshActivation(this);
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in World.AllGameObjects)
            {
                // Only the exact name is compared here; Unity's Find also accepts a
                // slash-separated hierarchy path.
                if (go.m_ActiveInHierarchy && go.m_Name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // The mesh is an empty Mesh named after the type, with no vertices; Unity gives its
            // built-in primitive mesh and a default material.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == typeof(Transform)) return null;
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform) return null;
                return World.ReplaceWithRectTransform(this);
            }
            foreach (Type required in RequireComponent.Of(componentType))
            {
                if (GetComponent(required) == null) AddComponent(required);
            }
            Component c = World.CreateComponent(componentType, this);
            if (c is MonoBehaviour mb && m_ActiveInHierarchy) World.AwakeAndEnable(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed) result.Add(t);
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            World.CollectInChildren(this, typeof(T), includeInactive, result, true);
            return result.Count > 0 ? result[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            World.CollectInChildren(this, typeof(T), includeInactive, result, false);
            return result.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> result = new List<Component>();
            World.CollectInChildren(this, type, includeInactive, result, false);
            return result.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.m_ActiveInHierarchy) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }
}
