/*
 * Supplies recording sample rates and intervals: skeleton, item and scene-item census values load
 * once, on first read, from RecordSettings, clamped to fixed ranges, with defaults kept if loading
 * throws; the sync interval follows Photon's serialization rate.
 */
using System;

namespace PeakRecord;

/// <summary>运行时采样频率（独立档位）。</summary>
public static class RecordTuning
{
    // 与游戏自身的"同步速率/传输速率"脱钩，录制有自己的频率档位：
    //   骨骼 ~20Hz —— 玩家最上镜，20Hz 已足够平滑；
    //   物品 ~30Hz —— 投掷的弧线需要这个密度。
    private static bool _loaded;
    private static int _skeletonHz = 20;
    private static int _itemHz = 30;
    private static float _sceneItemSeconds = 2f;

    public static int SkeletonHz { get { EnsureLoaded(); return _skeletonHz; } }
    public static int ItemHz { get { EnsureLoaded(); return _itemHz; } }

    /// <summary>
    /// Skips loading, so a value set before ItemHz is first read gets replaced by the configured
    /// rate.
    /// </summary>
    public static void SetItemHz(int hz) => _itemHz = Math.Clamp(hz, 2, 60);
    public static float SkeletonInterval => 1f / Math.Max(1, SkeletonHz);
    public static float ItemInterval => 1f / Math.Max(1, ItemHz);
    public static float SceneItemInterval { get { EnsureLoaded(); return Math.Max(0.5f, _sceneItemSeconds); } }

    /// <summary>同步数据采样节拍 = 1 / PhotonNetwork.SerializationRate。跟随游戏官方设置（默认 15Hz）。</summary>
    public static float SyncCaptureInterval
    {
        get
        {
            float hz = 15f;
            try { hz = Photon.Pun.PhotonNetwork.SerializationRate; } catch { }
            // Zero, negative or out-of-range rates fall back to 15Hz, giving an interval of about
            // 0.067s.
            if (hz < 1f || hz > 120f) hz = 15f;
            return 1f / hz;
        }
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before the try so a failed read is not retried; fields assigned before the failure
        // keep their new values.
        _loaded = true;
        try
        {
            _skeletonHz = Math.Clamp(RecordSettings.SkeletonSampleHz, 5, 60);
            _itemHz = Math.Clamp(RecordSettings.ItemSampleHz, 2, 60);
            _sceneItemSeconds = Math.Clamp(RecordSettings.SceneItemSeconds, 1f, 30f);
            Plugin.Log?.LogInfo($"采样配置已载入: 骨骼 {_skeletonHz}Hz / 物品 {_itemHz}Hz / 世界物品普查 {_sceneItemSeconds:0.#}s。");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("读取采样配置失败: " + ex.Message);
        }
    }
}
