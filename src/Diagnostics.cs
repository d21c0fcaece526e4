using UnityEngine;

namespace PeakRecord
{
    /// <summary>
    /// Order -10000 makes this Update run before default-order scripts, so it marks the start of
    /// the frame's update phase.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class ReplayFrameProbeEarly : MonoBehaviour
    {
        private void Update() => ReplayEngine.ProbeUpdatePhaseStart();
    }

    /// <summary>
    /// Order 10000 makes this LateUpdate run after default-order scripts, closing the span the
    /// early probe opened.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class ReplayFrameProbeLate : MonoBehaviour
    {
        private void LateUpdate() => ReplayEngine.ProbeLatePhaseEnd();
    }

    internal static class FrameProbeClock
    {
        public static long Now() => System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. With Frequency 10,000,000, a gap of 330,000
        /// ticks is 33 ms.
        /// </summary>
        public static double MsSince(long from) => (Now() - from) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }

    /// <summary>
    /// LateUpdate runs after every Update, so a cursor lock set by game scripts in Update is undone
    /// within the same frame.
    /// </summary>
    public sealed class CursorKeeper : MonoBehaviour
    {
        // Re-assert an unlocked, visible cursor every frame while any of our UIs is
        // open (the window, the native-pause replacement or the HUD adjust mode).
        private void LateUpdate()
        {
            // Only touch the cursor while one of our own UIs is open; otherwise the
            // game's own cursor handling (e.g. its pause menu) must be left alone.
            if (!RecordUI.WindowOpen && !ReplayView.IsNativePauseOpen && !ReplayHud.IsAdjustModeActive)
                return;

            try
            {
                // Free (not Confined): a confined cursor stays at the window edge,
                // so dragging the camera loses the direction it was pushed into.
                if (Cursor.lockState != CursorLockMode.None)
                    Cursor.lockState = CursorLockMode.None;
                // Writes only on a mismatch and leaves an already correct cursor alone.
                if (!Cursor.visible)
                    Cursor.visible = true;
            }
            catch
            {
            }
        }
    }

    public static class Diagnostics
    {
        // Compile-time switch for the per-step [TRACE] instrumentation.
        public const bool Verbose = false;
        // [WARN-SLOW] thresholds: only log windows/spikes slower than these against ~33 Hz real frames.
        public const float SlowWindowMs = 33f;
        public const float SlowSingleFrameMs = 50f;
        // Periodic status line with per-phase span totals.
        public const bool StatusLine = true;
        public const float StatusIntervalSec = 15f;
        // The perf sweep follows the runtime setting rather than a rebuild.
        public static bool PerfSweep => RecordSettings.PerfSweep;
    }
}
