// Stand-in for the Zorro libraries the game ships (Zorro.Core singletons and Optionable,
// Zorro.Settings handler and settings, Zorro.UI.Modal), written from PeakRecord's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>Scene singleton: the live instance registers itself in Awake.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance => _instance != null ? _instance : null;

        public static bool Exists => _instance != null;

        protected virtual void Awake()
        {
            _instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        internal static void ClearInstance()
        {
            _instance = null;
        }
    }

    /// <summary>Asset singleton: a ScriptableObject loaded from Resources under its type name.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = Resources.Load<T>(typeof(T).Name);
                return _instance;
            }
        }

        internal static void ClearInstance()
        {
            _instance = null;
        }
    }

    /// <summary>Singleton that is created on first use and lives across scene loads.</summary>
    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : RetrievableResourceSingleton<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<T>();
                }
                return _instance;
            }
        }

        internal static void ClearInstance()
        {
            _instance = null;
        }
    }

    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value)
        {
            return new Optionable<T> { IsSome = true, Value = value };
        }
    }
}

namespace Zorro.Settings
{
    public abstract class Setting
    {
    }

    public abstract class FloatSetting : Setting
    {
        public float Value;

        protected FloatSetting(float value)
        {
            Value = value;
        }

        public void SetValue(float value, SettingsHandler handler, bool fromUI)
        {
            Value = value;
        }
    }

    public class SettingsHandler
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public void AddSetting(Setting setting)
        {
            _settings.Add(setting);
        }

        public T GetSetting<T>() where T : Setting
        {
            for (int i = 0; i < _settings.Count; i++)
            {
                if (_settings[i] is T found) return found;
            }
            return null;
        }
    }
}

namespace Zorro.UI.Modal
{
    /// <summary>The game's modal pop-up (offline notice and the like).</summary>
    public static class Modal
    {
        public static readonly List<string> Open = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OpenModal(string title, string body)
        {
            Open.Add(title + ": " + body);
            Debug.Log("Modal: " + title + ": " + body);
        }
    }
}
