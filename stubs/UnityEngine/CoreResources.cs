// Stand-in for UnityEngine.Resources (Load/LoadAll return what Resources.Register put there, the
// stand-in's own addition) and PlayerPrefs (kept in memory).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly List<KeyValuePair<string, Object>> s_Assets = new List<KeyValuePair<string, Object>>();
        private static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();

        public static void Register(string path, Object asset)
        {
            s_Assets.RemoveAll(e => string.Equals(e.Key, path, StringComparison.OrdinalIgnoreCase));
            s_Assets.Add(new KeyValuePair<string, Object>(path, asset));
            if (asset is GameObject go)
            {
                World.MoveToScene(go.transform.root.gameObject, null);
            }
            else if (!(asset is Component) && !World.LooseObjects.Contains(asset))
            {
                World.LooseObjects.Add(asset);
            }
        }

        internal static void Clear()
        {
            s_Assets.Clear();
            s_Builtin.Clear();
        }

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (KeyValuePair<string, Object> e in s_Assets)
            {
                if (!string.Equals(e.Key, path, StringComparison.OrdinalIgnoreCase)) continue;
                Object asset = As(e.Value, systemTypeInstance);
                if (asset != null) return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<Object> result = new List<Object>();
            string prefix = path.Length == 0 ? "" : path.TrimEnd('/') + "/";
            foreach (KeyValuePair<string, Object> e in s_Assets)
            {
                if (path.Length > 0 && !string.Equals(e.Key, path, StringComparison.OrdinalIgnoreCase)
                    && !e.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                Object asset = As(e.Value, typeof(T));
                if (asset != null) result.Add(asset);
            }
            return Object.ToArray<T>(result);
        }

        private static Object As(Object asset, Type type)
        {
            if (!asset) return null;
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.ToArray<T>(World.FindObjects(typeof(T), true, false, true));
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return World.FindObjects(type, true, false, true).ToArray();
        }

        /// <summary>
        /// Unlike Unity, which only knows a fixed set of built-in assets, this stub never fails. An
        /// unknown path gives a fresh, empty instance of T named after the file part of the path,
        /// and the same instance is reused for that type and path while it stays alive.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (!s_Builtin.TryGetValue(key, out Object asset) || !asset)
            {
                asset = (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = System.IO.Path.GetFileNameWithoutExtension(path);
                s_Builtin[key] = asset;
            }
            return (T)asset;
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static string GetString(string key, string defaultValue) => s_Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static float GetFloat(string key, float defaultValue) => s_Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void DeleteKey(string key) => s_Values.Remove(key);
        public static void DeleteAll() => s_Values.Clear();

        public static void Save()
        {
        }
    }
}
