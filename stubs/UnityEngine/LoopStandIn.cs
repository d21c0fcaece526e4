// The stand-in's own frame loop (no engine counterpart): StandInLoop.Step runs one frame the way the
// engine's player loop does; Press/Hold/Release feed Input; Quit and Reset end or clear the world.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInLoop
    {
        private static readonly List<MonoBehaviour> s_Buffer = new List<MonoBehaviour>();

        public static event Action Resetting;

        public static bool HasQuit { get; private set; }
        internal static bool InStep { get; private set; }

        public static Vector3 MousePosition
        {
            get => InputState.MousePosition;
            set => InputState.MousePosition = value;
        }

        public static void Press(KeyCode key) => InputState.Press(key);
        public static void Hold(KeyCode key) => InputState.Hold(key, true);
        public static void Release(KeyCode key) => InputState.Hold(key, false);
        public static void HoldMouse(int button) => InputState.Hold(KeyCode.Mouse0 + button, true);
        public static void ReleaseMouse(int button) => InputState.Hold(KeyCode.Mouse0 + button, false);
        public static void SetAxis(string name, float value) => InputState.Axes[name] = value;
        public static void Type(string text) => InputState.PendingText += text;

        public static void Step(float dt)
        {
            InStep = true;
            try
            {
                Time.Advance(dt);
                InputState.BeginFrame();
                SceneManager.UpdateAsyncLoads();
                RunStarts();
                // FixedUpdate runs exactly once per Step, ahead of Update, whatever dt is. Unity
                // instead runs it zero or more times per frame on a fixed timestep, so fixed-rate
                // logic here follows the caller's step size.
                Run(MessageKind.FixedUpdate);
                Run(MessageKind.Update);
                Coroutines.Run(false);
                Run(MessageKind.LateUpdate);
                AudioSource.RunFrame(Time.unscaledDeltaTime);
                Rendering.RenderPipelineManager.RenderFrame();
                RunOnGUI();
                Coroutines.Run(true);
                World.ProcessDestroys(false);
                SceneManager.ProcessPendingLoads();
            }
            finally
            {
                InStep = false;
            }
        }

        public static void Quit()
        {
            if (HasQuit) return;
            HasQuit = true;
            foreach (MonoBehaviour mb in World.Behaviours.ToArray())
            {
                if (!mb.m_Destroyed && mb.m_Messages.OnApplicationQuit != null) World.Invoke(mb, mb.m_Messages.OnApplicationQuit, null);
            }
            World.DestroyAll();
        }

        public static void Reset()
        {
            World.DestroyAll();
            Coroutines.Clear();
            SceneManager.ResetScenes();
            InputState.Reset();
            AudioSource.Reset();
            Microphone.Reset();
            AssetBundle.Reset();
            Resources.Clear();
            PlayerPrefs.DeleteAll();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Time.timeScale = 1f;
            HasQuit = false;
            Resetting?.Invoke();
        }

        private enum MessageKind
        {
            FixedUpdate,
            Update,
            LateUpdate,
            OnGUI
        }

        private static void Snapshot()
        {
            s_Buffer.Clear();
            s_Buffer.AddRange(World.Behaviours);
        }

        private static void RunStarts()
        {
            Snapshot();
            foreach (MonoBehaviour mb in s_Buffer)
            {
                if (mb.m_Started || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                if (mb.m_Messages.Start != null) World.Invoke(mb, mb.m_Messages.Start, null);
            }
        }

        private static void Run(MessageKind kind)
        {
            Snapshot();
            foreach (MonoBehaviour mb in s_Buffer)
            {
                if (!mb.m_Started || mb.m_Destroyed || !mb.m_EnableCalled) continue;
                MessageTable m = mb.m_Messages;
                System.Reflection.MethodInfo method = kind == MessageKind.Update ? m.Update
                    : kind == MessageKind.LateUpdate ? m.LateUpdate
                    : kind == MessageKind.FixedUpdate ? m.FixedUpdate
                    : m.OnGUI;
                if (method != null) World.Invoke(mb, method, null);
            }
        }

        private static void RunOnGUI()
        {
            GUIUtility.StandInOnGUI(() => Run(MessageKind.OnGUI));
        }
    }
}
