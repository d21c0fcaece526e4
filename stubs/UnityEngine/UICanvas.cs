// Stand-in for UnityEngine's canvas types (Canvas, RenderMode, RectTransformUtility). Nothing is
// drawn. A root screen-space canvas sizes its RectTransform to the screen as Unity does, so rects
// have screen positions.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        private float _scaleFactor = 1f;

        public int sortingOrder;
        public Camera worldCamera;

        public RenderMode renderMode
        {
            get { return _renderMode; }
            set { _renderMode = value; FitToScreen(); }
        }

        public float scaleFactor
        {
            get { return _scaleFactor; }
            set { _scaleFactor = value; FitToScreen(); }
        }

        private bool IsRoot
        {
            get
            {
                Transform parent = transform.parent;
                return parent == null || parent.GetComponentInParent<Canvas>() == null;
            }
        }

        public static void ForceUpdateCanvases()
        {
            foreach (Canvas canvas in FindObjectsOfType<Canvas>())
            {
                canvas.FitToScreen();
            }
        }

        // A root screen-space canvas covers the screen: its size is the screen size divided by the
        // scale factor, and it is scaled back up by that factor around the screen centre.
        private void FitToScreen()
        {
            if (_renderMode == RenderMode.WorldSpace || !IsRoot)
            {
                return;
            }
            RectTransform rect = (RectTransform)transform;
            float scale = _scaleFactor > 0f ? _scaleFactor : 1f;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            rect.localScale = new Vector3(scale, scale, scale);
            rect.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public static class RectTransformUtility
    {
        // A screen-space overlay canvas (null camera) has world space equal to screen pixels.
        // With a camera the corners are projected through it first.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
            {
                return false;
            }
            Rect local = rect.rect;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3(i < 2 ? local.xMin : local.xMax, i == 0 || i == 3 ? local.yMin : local.yMax, 0f);
                Vector3 p = ToWorld(rect, corner);
                if (cam != null)
                {
                    p = cam.WorldToScreenPoint(p);
                }
                minX = Mathf.Min(minX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxX = Mathf.Max(maxX, p.x);
                maxY = Mathf.Max(maxY, p.y);
            }
            return screenPoint.x >= minX && screenPoint.x <= maxX && screenPoint.y >= minY && screenPoint.y <= maxY;
        }

        // Local to world, placing each RectTransform under a RectTransform parent by its anchors:
        // its pivot sits at the anchor reference point (anchors lerped by the pivot) of the
        // parent's rect, moved by anchoredPosition.
        private static Vector3 ToWorld(Transform t, Vector3 point)
        {
            while (t != null)
            {
                Vector3 origin = t.localPosition;
                if (t is RectTransform rt && t.parent is RectTransform parent)
                {
                    Rect pr = parent.rect;
                    Vector2 anchor = rt.anchorMin + Vector2.Scale(rt.anchorMax - rt.anchorMin, rt.pivot);
                    Vector2 at = pr.min + Vector2.Scale(pr.size, anchor) + rt.anchoredPosition;
                    origin = new Vector3(at.x, at.y, origin.z);
                }
                point = origin + t.localRotation * Vector3.Scale(t.localScale, point);
                t = t.parent;
            }
            return point;
        }
    }
}
