/*
 * Scrolls a menu's ScrollRect from the mouse wheel and keys, acting only while the needed
 * references are set. HorizontalScrollWheel turns wheel movement into horizontal movement while
 * the pointer is over its area. RecordMenuScroller drives vertical position from the wheel,
 * PageUp/PageDown, Home and End. It applies a pending reset or restore one frame after it is
 * requested, after forcing a layout rebuild.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PeakRecord
{
    // 记录菜单专用滚轮。只作用于当前菜单的 ScrollRect；不要让全局输入逻辑接管滚轮。
    public sealed class HorizontalScrollWheel : MonoBehaviour
    {
        public ScrollRect scroll;
        public RectTransform area;

        /// <summary>
        /// Wheel up moves right: delta 1 with sensitivity 0.1 adds 0.1 × 4 = 0.4, clamped to 0..1.
        /// </summary>
        private void Update()
        {
            if (scroll == null || area == null)
                return;
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) < 0.01f)
                return;
            try
            {
                // A null camera means the area is treated as being on a screen-space overlay
                // canvas.
                if (!RectTransformUtility.RectangleContainsScreenPoint(area, Input.mousePosition, null))
                    return;
            }
            catch
            {
                return;
            }
            try
            {
                scroll.horizontalNormalizedPosition = Mathf.Clamp01(
                    scroll.horizontalNormalizedPosition
                    + wheel * Mathf.Clamp(RecordSettings.MenuScrollSensitivity, 0.01f, 0.5f) * 4f);
            }
            catch
            {
            }
        }
    }

    public sealed class RecordMenuScroller : MonoBehaviour
    {
        public ScrollRect scroll;
        public RectTransform hoverArea;
        public Canvas canvas;
        /// <summary>
        /// Normalized vertical position to restore, where 1 is the top and 0 the bottom.
        /// </summary>
        public float restorePosition = 1f;
        // Menu construction defers consequent scroll state by one frame so layout
        // rebuilding can run before normalized position is applied.
        public bool resetOnNextUpdate;
        public bool restoreOnNextUpdate;

        private void Update()
        {
            if (scroll == null)
                return;
            // A reset wins over a restore and clears both; no input is handled in that frame.
            if (resetOnNextUpdate)
            {
                resetOnNextUpdate = false;
                restoreOnNextUpdate = false;
                RebuildScrollLayout();
                SetTop(1f);
                return;
            }
            if (restoreOnNextUpdate)
            {
                restoreOnNextUpdate = false;
                float desired = Mathf.Clamp01(restorePosition);
                RebuildScrollLayout();
                SetTop(desired);
                return;
            }
            bool hover = IsPointerOver();
            float wheel = Input.mouseScrollDelta.y;
            // Wheel up raises the position toward the top: delta 1 with sensitivity 0.1 adds 0.1.
            if (hover && Mathf.Abs(wheel) > 0.01f)
                Scroll(wheel * Mathf.Clamp(RecordSettings.MenuScrollSensitivity, 0.01f, 0.5f));
            // PageUp and PageDown each move 35% of the scroll range; Home and End jump to the top
            // and bottom.
            if (Input.GetKeyDown(KeyCode.PageUp))
                Scroll(0.35f);
            if (Input.GetKeyDown(KeyCode.PageDown))
                Scroll(-0.35f);
            if (Input.GetKeyDown(KeyCode.Home))
                SetTop(1f);
            if (Input.GetKeyDown(KeyCode.End))
                SetTop(0f);
        }

        public void Scroll(float amount)
        {
            if (scroll == null)
                return;
            try
            {
                scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + amount);
            }
            catch
            {
            }
        }
        public void SetTop(float value)
        {
            if (scroll != null)
                try { scroll.verticalNormalizedPosition = Mathf.Clamp01(value); } catch { }
        }

        private void RebuildScrollLayout()
        {
            try
            {
                if (scroll.content != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
                Canvas.ForceUpdateCanvases();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Without a hover area, or when the test throws, the pointer counts as over the menu, so
        /// the wheel still scrolls. A camera is passed only for canvases that are not screen-space
        /// overlay.
        /// </summary>
        private bool IsPointerOver()
        {
            if (hoverArea == null)
                return true;
            try
            {
                Camera camera = null;
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    camera = canvas.worldCamera;
                return RectTransformUtility.RectangleContainsScreenPoint(hoverArea, Input.mousePosition, camera);
            }
            catch
            {
                return true;
            }
        }
    }
}
