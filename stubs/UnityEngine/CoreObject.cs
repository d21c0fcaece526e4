// Stand-in for UnityEngine.Object (destroyed objects compare equal to null, Instantiate clones,
// Destroy is deferred to the end of the frame, Find* search the loaded scenes) and ScriptableObject.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        [NonSerialized] private static int s_NextInstanceId;
        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal string m_Name = "";

        public Object()
        {
            m_InstanceID = ++s_NextInstanceId;
        }

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get
            {
                if (this is Component c) return c.gameObject.m_Name;
                return m_Name;
            }
            set
            {
                if (this is Component c) c.gameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public int GetInstanceID() => m_InstanceID;

        internal Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextInstanceId;
            copy.m_Destroyed = false;
            return copy;
        }

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = a is null || a.m_Destroyed;
            bool bNull = b is null || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_Destroyed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Clone(original, null, false, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Clone(original, parent, true, true, position, rotation);
        }

        public static Object Instantiate(Object original)
        {
            return Cloner.Clone(original, null, true, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Cloner.Clone(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            World.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// Unlike Unity, this stub ignores allowDestroyingAssets: Unity refuses to destroy an asset
        /// unless that flag is true, but here every live object goes to World.DestroyNow either
        /// way.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            World.DestroyNow(obj);
        }

        /// <summary>
        /// Unity's DontDestroyOnLoad only works on a root GameObject, or on a component of one, and
        /// only warns when given anything else. This stub instead walks up to the root and moves
        /// the whole hierarchy.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go is null && target is Component c) go = c.gameObject;
            if (!go) return;
            World.MoveToDontDestroyOnLoad(go.transform.root.gameObject);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> found = World.FindObjects(typeof(T), includeInactive, true);
            return found.Count > 0 ? (T)found[0] : null;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return ToArray<T>(World.FindObjects(typeof(T), includeInactive, false));
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<Object> found = World.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return ToArray<T>(found);
        }

        internal static T[] ToArray<T>(List<Object> list) where T : Object
        {
            T[] result = new T[list.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)list[i];
            return result;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity warns when a ScriptableObject is made with new rather than CreateInstance. This
        /// stub accepts both silently, and both routes register the object in World.LooseObjects.
        /// </summary>
        public ScriptableObject()
        {
            World.LooseObjects.Add(this);
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}
