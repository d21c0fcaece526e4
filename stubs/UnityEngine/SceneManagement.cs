// Stand-in for UnityEngine.SceneManagement: scenes load by name as new empty scenes; loading one
// (Single) destroys the objects of the loaded scenes except DontDestroyOnLoad ones, then raises
// sceneLoaded. LoadScene called during a frame takes effect at the end of that frame, outside a
// frame at once; LoadSceneAsync completes over the following frames.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData m_Data;

        internal Scene(SceneData data)
        {
            m_Data = data;
        }

        public int handle => m_Data?.handle ?? 0;
        public string name => m_Data?.name;
        public bool isLoaded => m_Data != null && m_Data.isLoaded;
        public bool IsValid() => m_Data != null;

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> s_Loaded = new List<SceneData>();
        private static readonly List<KeyValuePair<string, LoadSceneMode>> s_Pending = new List<KeyValuePair<string, LoadSceneMode>>();
        private static readonly List<SceneLoadOperation> s_Async = new List<SceneLoadOperation>();
        private static SceneData s_Active;
        private static SceneData s_DontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData ActiveData
        {
            get
            {
                if (s_Active == null)
                {
                    s_Active = new SceneData("");
                    s_Loaded.Add(s_Active);
                }
                return s_Active;
            }
        }

        internal static SceneData DontDestroyData => s_DontDestroy ?? (s_DontDestroy = new SceneData("DontDestroyOnLoad"));

        public static Scene GetActiveScene() => new Scene(ActiveData);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (StandInLoop.InStep) s_Pending.Add(new KeyValuePair<string, LoadSceneMode>(sceneName, mode));
            else Load(sceneName, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            SceneLoadOperation op = new SceneLoadOperation(sceneName, mode);
            s_Async.Add(op);
            return op;
        }

        internal static void ProcessPendingLoads()
        {
            while (s_Pending.Count > 0)
            {
                KeyValuePair<string, LoadSceneMode> next = s_Pending[0];
                s_Pending.RemoveAt(0);
                Load(next.Key, next.Value);
            }
        }

        internal static void UpdateAsyncLoads()
        {
            if (s_Async.Count == 0) return;
            SceneLoadOperation op = s_Async[0];
            op.m_Frames++;
            op.m_Progress = op.m_Frames < 2 ? 0.5f : 0.9f;
            if (op.m_Frames < 2 || !op.allowSceneActivation) return;
            s_Async.RemoveAt(0);
            Load(op.m_SceneName, op.m_Mode);
            op.Complete();
        }

        private static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData scene in s_Loaded.ToArray())
                {
                    foreach (Transform root in scene.roots.ToArray()) World.DestroyNow(root.m_GameObject);
                    scene.isLoaded = false;
                }
                s_Loaded.Clear();
                World.Compact();
            }
            // Any name loads here, as a new empty scene; Unity loads only scenes in the build and
            // logs an error for others.
            SceneData data = new SceneData(sceneName);
            s_Loaded.Add(data);
            if (mode == LoadSceneMode.Single || s_Active == null) s_Active = data;
            UnityAction<Scene, LoadSceneMode> handler = sceneLoaded;
            if (handler == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in handler.GetInvocationList())
            {
                try
                {
                    h(new Scene(data), mode);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void ResetScenes()
        {
            s_Loaded.Clear();
            s_Pending.Clear();
            s_Async.Clear();
            s_Active = null;
            s_DontDestroy = null;
        }
    }

    internal sealed class SceneLoadOperation : AsyncOperation
    {
        internal readonly string m_SceneName;
        internal readonly LoadSceneMode m_Mode;
        internal int m_Frames;

        internal SceneLoadOperation(string sceneName, LoadSceneMode mode)
        {
            m_SceneName = sceneName;
            m_Mode = mode;
        }
    }
}
