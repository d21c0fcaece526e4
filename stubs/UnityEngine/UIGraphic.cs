// Stand-in for UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RectMask2D,
// CanvasScaler, GraphicRaycaster). Nothing is drawn; every component keeps its state.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>
        /// Empty here; Unity marks the layout, vertices and material for rebuild.
        /// </summary>
        public virtual void SetAllDirty()
        {
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight;

        private void OnEnable()
        {
            Handle();
        }

        private void Update()
        {
            Handle();
        }

        // The scale Unity's CanvasScaler gives its root canvas: with ScaleWithScreenSize, the width
        // and height ratios to the reference resolution blended in log2 space by
        // matchWidthOrHeight (or the smaller/larger of the two for Expand/Shrink); else 1.
        private void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // Any canvas is scaled here; Unity's scaler skips canvases that are not root.
            if (canvas == null)
            {
                return;
            }
            // Both other modes give 1 here; Unity uses the scaler's own scaleFactor or the
            // screen's DPI for them.
            float scale = 1f;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize && referenceResolution.x > 0f && referenceResolution.y > 0f)
            {
                float w = (float)System.Math.Log(Screen.width / referenceResolution.x, 2.0);
                float h = (float)System.Math.Log(Screen.height / referenceResolution.y, 2.0);
                float log;
                switch (screenMatchMode)
                {
                    case ScreenMatchMode.Expand:
                        log = Mathf.Min(w, h);
                        break;
                    case ScreenMatchMode.Shrink:
                        log = Mathf.Max(w, h);
                        break;
                    default:
                        log = Mathf.Lerp(w, h, matchWidthOrHeight);
                        break;
                }
                scale = Mathf.Pow(2f, log);
            }
            if (canvas.scaleFactor != scale)
            {
                canvas.scaleFactor = scale;
            }
        }
    }
}
