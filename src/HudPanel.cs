using UnityEngine;

namespace PeakRecord
{
    /// <summary>HUD 面板。</summary>
    public enum HudPanel { Info = 0, Players = 1, Feed = 2, Timeline = 3 }
}
