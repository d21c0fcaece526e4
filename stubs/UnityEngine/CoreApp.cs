// Stand-in for UnityEngine.Time (simulated, advanced by StandInLoop.Step), Debug (writes to the
// console), Application (paths below Application.StandInRoot), Screen, Cursor, QualitySettings and
// the script attributes.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        // Kept in double and handed out as float, as the engine does, so long runs don't drift.
        private static double _time;
        private static double _unscaledTime;

        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time => (float)_time;
        public static float unscaledTime => (float)_unscaledTime;
        /// <summary>
        /// Same value as unscaledTime here, so it moves only as frames are stepped; in Unity it
        /// follows the real clock, also between frames.
        /// </summary>
        public static float realtimeSinceStartup => (float)_unscaledTime;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            _time += deltaTime;
            _unscaledTime += dt;
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum StackTraceLogType
    {
        None,
        ScriptOnly,
        Full
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here; Unity uses it to highlight the object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            Console.Error.WriteLine(exception);
        }

        private static void Write(LogType type, object message)
        {
            // Text is written without a stack trace, whatever SetStackTraceLogType holds, and
            // warnings go to standard output; Unity adds stack traces as that setting asks.
            string text = message == null ? "Null" : message.ToString();
            if (type == LogType.Error) Console.Error.WriteLine(text);
            else Console.WriteLine(text);
        }
    }

    public static class Application
    {
        private static readonly StackTraceLogType[] s_StackTraceLogTypes = { StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly,
            StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly };

        public static string StandInRoot { get; set; } = Directory.GetCurrentDirectory();
        /// <summary>
        /// Always true here; Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static string version { get; set; } = "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath => Path.Combine(StandInRoot, "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath => Path.Combine(StandInRoot, "PersistentData");

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => s_StackTraceLogTypes[(int)logType];

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType)
        {
            s_StackTraceLogTypes[(int)logType] = stackTraceType;
        }

        /// <summary>
        /// Any non-empty name counts as loadable here; Unity checks that the scene is in the build.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => !string.IsNullOrEmpty(levelName);
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => 0;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        private static readonly System.Collections.Generic.Dictionary<Type, Type[]> s_Cache = new System.Collections.Generic.Dictionary<Type, Type[]>();

        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
            m_Type2 = requiredComponent3;
        }

        internal static Type[] Of(Type type)
        {
            if (s_Cache.TryGetValue(type, out Type[] types)) return types;
            System.Collections.Generic.List<Type> list = new System.Collections.Generic.List<Type>();
            foreach (RequireComponent a in GetCustomAttributes(type, typeof(RequireComponent), true))
            {
                if (a.m_Type0 != null) list.Add(a.m_Type0);
                if (a.m_Type1 != null) list.Add(a.m_Type1);
                if (a.m_Type2 != null) list.Add(a.m_Type2);
            }
            types = list.ToArray();
            s_Cache[type] = types;
            return types;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

}
