// Stand-in for UnityEngine.Rendering's render pipeline hooks: StandInLoop.Step raises
// beginFrameRendering/endFrameRendering once a frame (after LateUpdate) with the active cameras.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;

        internal static void RenderFrame()
        {
            if (beginFrameRendering == null && endFrameRendering == null) return;
            Camera[] cameras = Camera.allCameras;
            Raise(beginFrameRendering, cameras);
            // End is raised right after begin, with nothing rendered between them, unlike Unity.
            Raise(endFrameRendering, cameras);
        }

        private static void Raise(Action<ScriptableRenderContext, Camera[]> handler, Camera[] cameras)
        {
            if (handler == null) return;
            try
            {
                handler(default, cameras);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
