// Stand-in for the engine's object world: registries of live objects, MonoBehaviour messages
// (found by reflection, cached per type), activation, deferred destruction and the scene roots.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal sealed class MessageTable
    {
        private static readonly Dictionary<Type, MessageTable> s_Cache = new Dictionary<Type, MessageTable>();

        /// <summary>
        /// Only these ten messages are looked up, each as a parameterless instance method. Unity
        /// also sends others, such as OnValidate, OnApplicationPause, OnApplicationFocus and the
        /// physics and rendering callbacks, which this stub never calls.
        /// </summary>
        public MethodInfo Awake, OnEnable, OnDisable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDestroy, OnApplicationQuit;
        public int Order;

        public static MessageTable For(Type type)
        {
            if (s_Cache.TryGetValue(type, out MessageTable table)) return table;
            table = new MessageTable
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                OnDisable = Find(type, "OnDisable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                FixedUpdate = Find(type, "FixedUpdate"),
                OnGUI = Find(type, "OnGUI"),
                OnDestroy = Find(type, "OnDestroy"),
                OnApplicationQuit = Find(type, "OnApplicationQuit")
            };
            DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            table.Order = order != null ? order.order : 0;
            s_Cache[type] = table;
            return table;
        }

        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }
    }

    internal sealed class SceneData
    {
        private static int s_NextHandle;
        public readonly int handle = ++s_NextHandle;
        public string name;
        public bool isLoaded = true;
        public readonly List<Transform> roots = new List<Transform>();

        public SceneData(string name)
        {
            this.name = name;
        }
    }

    internal sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    internal static class World
    {
        internal static readonly List<GameObject> AllGameObjects = new List<GameObject>();
        internal static readonly List<Object> LooseObjects = new List<Object>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static bool s_Dirty;

        internal static void Invoke(object target, MethodInfo method, object[] args)
        {
            try
            {
                object result = method.Invoke(target, args);
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb && method.Name == "Start")
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
            }
        }

        internal static Component CreateComponent(Type type, GameObject go)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new ArgumentException("AddComponent asking for invalid type " + type);
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            return c;
        }

        internal static RectTransform ReplaceWithRectTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            RectTransform rt = new RectTransform();
            rt.m_GameObject = go;
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rt.m_Children) child.m_Parent = rt;
            List<Transform> siblings = SiblingList(old);
            if (siblings != null)
            {
                int i = siblings.IndexOf(old);
                if (i >= 0) siblings[i] = rt;
            }
            go.m_Components[0] = rt;
            go.m_Transform = rt;
            old.m_Destroyed = true;
            return rt;
        }

        internal static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (mb.m_Messages == null) mb.m_Messages = MessageTable.For(mb.GetType());
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Register(mb);
                if (mb.m_Messages.Awake != null) Invoke(mb, mb.m_Messages.Awake, null);
            }
            if (mb.enabled && !mb.m_EnableCalled && !mb.m_Destroyed && mb.m_GameObject.m_ActiveInHierarchy)
            {
                mb.m_EnableCalled = true;
                if (mb.m_Messages.OnEnable != null) Invoke(mb, mb.m_Messages.OnEnable, null);
            }
        }

        private static void Register(MonoBehaviour mb)
        {
            int order = mb.m_Messages.Order;
            int lo = 0, hi = Behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Behaviours[mid].m_Messages.Order <= order) lo = mid + 1;
                else hi = mid;
            }
            Behaviours.Insert(lo, mb);
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_EnableCalled) return;
            mb.m_EnableCalled = false;
            if (mb.m_Messages.OnDisable != null) Invoke(mb, mb.m_Messages.OnDisable, null);
        }

        internal static void RefreshEnabled(MonoBehaviour mb)
        {
            if (!mb.m_Awoken || mb.m_Destroyed || !mb.m_GameObject.m_ActiveInHierarchy) return;
            if (mb.enabled) AwakeAndEnable(mb);
            else Disable(mb);
        }

        internal static void RefreshActivation(GameObject go)
        {
            Transform p = go.m_Transform.m_Parent;
            Apply(go, p == null || p.m_GameObject.m_ActiveInHierarchy);
        }

        private static void Apply(GameObject go, bool parentActive)
        {
            if (go.m_Destroyed) return;
            bool now = go.m_ActiveSelf && parentActive && go.m_Scene != null;
            if (now == go.m_ActiveInHierarchy) return;
            go.m_ActiveInHierarchy = now;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                if (now)
                {
                    if (!go.m_ActiveInHierarchy) break;
                    AwakeAndEnable(mb);
                }
                else
                {
                    Disable(mb);
                    Coroutines.StopAll(mb);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                Apply(child.m_GameObject, go.m_ActiveInHierarchy);
            }
        }

        internal static List<Transform> SiblingList(Transform t)
        {
            if (t.m_Parent != null) return t.m_Parent.m_Children;
            return t.m_GameObject.m_Scene?.roots;
        }

        internal static void PlaceRoot(GameObject go, SceneData scene)
        {
            SetScene(go, scene);
            scene?.roots.Add(go.m_Transform);
        }

        private static void SetScene(GameObject go, SceneData scene)
        {
            go.m_Scene = scene;
            foreach (Transform child in go.m_Transform.m_Children) SetScene(child.m_GameObject, scene);
        }

        internal static void Detach(Transform t)
        {
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else t.m_GameObject.m_Scene?.roots.Remove(t);
            t.m_Parent = null;
        }

        internal static void Reparent(Transform t, Transform parent)
        {
            SceneData scene = t.m_GameObject.m_Scene;
            Detach(t);
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
                SetScene(t.m_GameObject, parent.m_GameObject.m_Scene);
            }
            else
            {
                scene?.roots.Add(t);
            }
        }

        internal static void MoveToScene(GameObject root, SceneData scene)
        {
            if (root.m_Scene == scene) return;
            Detach(root.m_Transform);
            PlaceRoot(root, scene);
            RefreshActivation(root);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (root.m_Scene == null) return;
            MoveToScene(root, SceneManager.DontDestroyData);
        }

        internal static void CollectInChildren<T>(GameObject go, Type type, bool includeInactive, List<T> result, bool firstOnly)
        {
            if (!includeInactive && !go.m_ActiveInHierarchy) return;
            foreach (Component c in go.m_Components)
            {
                if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                result.Add((T)(object)c);
                if (firstOnly) return;
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                CollectInChildren(child.m_GameObject, type, includeInactive, result, firstOnly);
                if (firstOnly && result.Count > 0) return;
            }
        }

        internal static List<Object> FindObjects(Type type, bool includeInactive, bool firstOnly, bool includeAssets = false)
        {
            List<Object> result = new List<Object>();
            bool goType = type == typeof(GameObject) || type == typeof(Object);
            bool compType = type == typeof(Object) || type.IsInterface || typeof(Component).IsAssignableFrom(type);
            foreach (GameObject go in AllGameObjects)
            {
                if (go.m_Destroyed) continue;
                if (go.m_Scene == null ? !includeAssets : !includeInactive && !go.m_ActiveInHierarchy) continue;
                if (goType)
                {
                    result.Add(go);
                    if (firstOnly) return result;
                }
                if (!compType) continue;
                foreach (Component c in go.m_Components)
                {
                    if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                    result.Add(c);
                    if (firstOnly) return result;
                }
            }
            if (!goType && !compType || type == typeof(Object))
            {
                foreach (Object o in LooseObjects)
                {
                    if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                    result.Add(o);
                    if (firstOnly) return result;
                }
            }
            return result;
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        internal static void ProcessDestroys(bool all)
        {
            for (int i = 0; i < s_PendingDestroy.Count; i++)
            {
                KeyValuePair<Object, float> entry = s_PendingDestroy[i];
                if (!all && entry.Value > Time.time) continue;
                s_PendingDestroy.RemoveAt(i);
                i--;
                DestroyNow(entry.Key);
            }
            Compact();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                // Any other Object is only flagged and dropped from LooseObjects, and no message
                // is sent. Unity calls OnDestroy on a ScriptableObject when it is destroyed, which
                // this path does not.
                default:
                    obj.m_Destroyed = true;
                    LooseObjects.Remove(obj);
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.m_Destroying) return;
                mb.m_Destroying = true;
                Disable(mb);
                if (mb.m_Awoken && mb.m_Messages.OnDestroy != null) Invoke(mb, mb.m_Messages.OnDestroy, null);
                Coroutines.StopAll(mb);
            }
            c.m_GameObject.m_Components.Remove(c);
            c.m_Destroyed = true;
            s_Dirty = true;
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_Dying) return;
            List<GameObject> tree = new List<GameObject>();
            Collect(go, tree);
            foreach (GameObject g in tree) g.m_Dying = true;
            foreach (GameObject g in tree)
            {
                if (!g.m_ActiveInHierarchy) continue;
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb) Disable(mb);
                }
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroying)
                    {
                        mb.m_Destroying = true;
                        if (mb.m_Messages.OnDestroy != null) Invoke(mb, mb.m_Messages.OnDestroy, null);
                    }
                }
            }
            Detach(go.m_Transform);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components)
                {
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    c.m_Destroyed = true;
                }
                g.m_ActiveInHierarchy = false;
                g.m_Destroyed = true;
            }
            s_Dirty = true;
        }

        private static void Collect(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) Collect(child.m_GameObject, tree);
        }

        internal static void Compact()
        {
            if (!s_Dirty) return;
            s_Dirty = false;
            AllGameObjects.RemoveAll(g => g.m_Destroyed);
            Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        internal static void DestroyAll()
        {
            foreach (GameObject go in AllGameObjects.ToArray())
            {
                if (go.m_Transform.m_Parent == null) DestroyNow(go);
            }
            foreach (Object o in LooseObjects) o.m_Destroyed = true;
            AllGameObjects.Clear();
            LooseObjects.Clear();
            Behaviours.Clear();
            s_PendingDestroy.Clear();
            s_Dirty = false;
        }
    }
}
