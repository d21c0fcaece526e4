/*
 * Holds the mod's recording, replay, HUD and hotkey options as static properties with defaults,
 * saves them to a JSON file under the BepInEx config folder, and loads them back at startup. Load
 * first migrates old PlayerPrefs entries, then reads settings.json and, only when that applied
 * nothing, the older key=value settings.txt. Values from either file go through Apply, which
 * parses with invariant culture and clamps numbers into fixed ranges; the setters that clamp use
 * the same ranges. Each public setter changes its value and immediately rewrites the whole file
 * through Save, and a few also notify live subsystems. Replay hotkeys live in an array indexed by
 * the action's integer value and are saved under "key." plus a fixed id per action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace PeakRecord;

public static class RecordSettings
{
    private const string FileName = "settings.json";
    /// <summary>
    /// Plain-text file read only when no JSON was applied; after a successful read it is rewritten
    /// as JSON and renamed to settings.txt.bak.
    /// </summary>
    private const string LegacyFileName = "settings.txt";
    /// <summary>
    /// Written as the "schema" entry on every Save; Apply has no case for that key, so loading
    /// ignores it.
    /// </summary>
    private const int SchemaVersion = 2;

    /// <summary>
    /// Current binding per replay action, indexed by (int)ReplayKeyAction; its 22 slots match the
    /// 22 entries of ReplayKeyActions. The static constructor fills the defaults, and Save and
    /// ApplyReplayKey index it by each listed action's integer value.
    /// </summary>
    private static readonly KeyCode[] ReplayKeys = new KeyCode[22];

    /// <summary>
    /// Ordered list of bindable actions: Save writes one "key.&lt;id&gt;" entry per element and
    /// ApplyReplayKey recognizes only ids of actions in this list, so an action left out here is
    /// neither saved nor loaded.
    /// </summary>
    public static readonly ReplayKeyAction[] ReplayKeyActions =
    {
        ReplayKeyAction.TogglePlay,
        ReplayKeyAction.SeekBackward,
        ReplayKeyAction.SeekForward,
        ReplayKeyAction.SpeedDown,
        ReplayKeyAction.SpeedUp,
        ReplayKeyAction.SpeedReset,
        ReplayKeyAction.ReloadState,
        ReplayKeyAction.ToggleTrajectory,
        ReplayKeyAction.ToggleHud,
        ReplayKeyAction.CycleView,
        ReplayKeyAction.PrevPlayer,
        ReplayKeyAction.NextPlayer,
        ReplayKeyAction.JumpStart,
        ReplayKeyAction.MoveForward,
        ReplayKeyAction.MoveBack,
        ReplayKeyAction.MoveLeft,
        ReplayKeyAction.MoveRight,
        ReplayKeyAction.MoveUp,
        ReplayKeyAction.MoveDown,
        ReplayKeyAction.FlyUp,
        ReplayKeyAction.FlyDown,
        ReplayKeyAction.Sprint
    };

    /// <summary>
    /// PlayerPrefs names probed by MigratePlayerPrefs; migration runs only if at least one exists,
    /// and every name here is deleted afterwards so the next launch skips it.
    /// </summary>
    private static readonly string[] LegacyKeys =
    {
        "PeakRecord.RecordEnabledSetting",
        "PeakRecord.RecordModeSetting",
        "PeakRecord.RecordFrameRateSetting",
        "PeakRecord.VoiceRecordSetting",
        "PeakRecord.PackPasswordSetting",
        "PeakRecord.CompressionModeSetting",
        "PeakRecord.CompressionAlgorithmSetting",
        "PeakRecord.FreeCamSpeedSetting",
        "PeakRecord.FreeCamShiftMultiplierSetting",
        "PeakRecord.ReplaySpeedSetting",
        "PeakRecord.HudMaxPlayersSetting",
        "PeakRecord.HudMaxDistanceSetting",
        "PeakRecord.ShowTrajectorySetting",
        "PeakRecord.RecordMenuKeySetting",
        "PeakRecord.AutoExportSetting",
        "PeakRecord.HudEnabledSetting"
    };

    /// <summary>
    /// Display labels for the voice modes; Apply clamps the stored voice index to 0..2, one value
    /// per entry here.
    /// </summary>
    public static readonly List<string> VoiceChoices = new()
    {
        "不录制",
        "只记录说话区间",
        "完整音频 (16kHz)"
    };

    /// <summary>
    /// Four labels; Apply clamps compressionMode to 0..3, one index per entry.
    /// </summary>
    public static readonly List<string> CompressionModeChoices = new()
    {
        "Balanced (Optimal)",
        "Fastest",
        "No Compression",
        "Smallest Size"
    };

    /// <summary>
    /// Three labels; Apply clamps compressionAlgorithm to 0..2, one index per entry.
    /// </summary>
    public static readonly List<string> CompressionAlgorithmChoices = new()
    {
        "Deflate",
        "GZip",
        "None"
    };

    /// <summary>
    /// Apply clamps menuKey to 0..Count-1, so with these eight labels index 7 is the highest
    /// accepted; MenuKeyValue turns the stored option into a KeyCode.
    /// </summary>
    public static readonly List<string> MenuKeyChoices = new()
    {
        "L",
        "K",
        "J",
        "M",
        "F8",
        "F9",
        "F10",
        "Disable Hotkey"
    };

    /// <summary>
    /// Apply clamps markerKey to 0..Count-1, so six labels give 0..5; MarkerKeyValue turns the
    /// stored option into a KeyCode.
    /// </summary>
    public static readonly List<string> MarkerKeyChoices = new()
    {
        "I",
        "G",
        "B",
        "N",
        "F7",
        "Disabled"
    };

    /// <summary>
    /// LogLevelValue is clamped to 0..Count-1 both in Apply and SetLogLevel, so adding a label
    /// widens the accepted range; the default 3 is the last entry.
    /// </summary>
    public static readonly List<string> LogLevelChoices = new()
    {
        "Disabled",
        "Errors Only",
        "Errors + Warnings",
        "All Info"
    };

    /// <summary>
    /// SetLanguageMode clamps to this list's bounds, while Apply uses a fixed 0..2, which equals
    /// Count-1 for these three entries.
    /// </summary>
    public static readonly List<string> LanguageChoices = new()
    {
        "Auto (Game)",
        "English",
        "Chinese"
    };

    /// <summary>
    /// Every property here has a private setter, so values change only through Apply, the
    /// PlayerPrefs migration and the Set* methods; the initializers are what remains when a key is
    /// absent from every source.
    /// </summary>
    public static bool RecordingEnabled { get; private set; } = true;
    /// <summary>
    /// Index into LogLevelChoices; 3 is its last entry.
    /// </summary>
    public static int LogLevelValue { get; private set; } = 3;
    /// <summary>
    /// Clamped to 5..60 on load, on migration and in SetFrameRate; a file value of 100 becomes 60.
    /// </summary>
    public static int FrameRateValue { get; private set; } = 20;
    public static VoiceRecordMode VoiceMode { get; private set; } = VoiceRecordMode.Full;
    /// <summary>
    /// Saved as plain text in settings.json; a null from any source is stored as an empty string.
    /// </summary>
    public static string PackPassword { get; private set; } = "";
    public static PackCompressionMode CompressionModeValue { get; private set; } = PackCompressionMode.Optimal;
    public static PackCompressionAlgorithm CompressionAlgorithmValue { get; private set; } = PackCompressionAlgorithm.Deflate;
    /// <summary>
    /// Clamped to 0.5..200 wherever it is set, and FreeCamShiftMultiplier below to 1..40.
    /// </summary>
    public static float FreeCamBaseSpeed { get; private set; } = 8f;
    public static float FreeCamShiftMultiplier { get; private set; } = 5f;
    public static float ReplaySpeedValue { get; private set; } = 1f;
    public static int HudMaxPlayersValue { get; private set; } = 4;
    public static float HudMaxDistanceValue { get; private set; } = 60f;
    public static bool TrajectoryEnabled { get; private set; } = true;

    /// <summary>Seconds of remote trail retained/drawn and exported.</summary>
    public static float TrajectoryRetentionSeconds { get; private set; } = 30f;
    public static bool HudVisible { get; private set; } = true;
    public static bool HudAdjustEnabled { get; private set; } = true;
    /// <summary>
    /// HudOffsetX/Y are set only by the "hudX"/"hudY" keys and ResetHudLayout and are not written
    /// by Save; the per-panel offsets that follow are what GetHudPanelOffset returns and what is
    /// saved.
    /// </summary>
    public static float HudOffsetX { get; private set; } = 0f;
    public static float HudOffsetY { get; private set; } = 0f;
    public static float HudInfoOffsetX { get; private set; } = 0f;
    public static float HudInfoOffsetY { get; private set; } = 0f;
    public static float HudPlayersOffsetX { get; private set; } = 0f;
    public static float HudPlayersOffsetY { get; private set; } = 0f;
    public static float HudFeedOffsetX { get; private set; } = 0f;
    public static float HudFeedOffsetY { get; private set; } = 0f;
    public static float HudTimelineOffsetX { get; private set; } = 0f;
    public static float HudTimelineOffsetY { get; private set; } = 0f;
    public static bool HudShowInfo { get; private set; } = true;
    public static bool HudShowPlayers { get; private set; } = true;
    public static bool HudShowItems { get; private set; } = true;
    public static bool HudShowStatusBars { get; private set; } = true;
    public static bool HudShowNumbers { get; private set; } = true;
    public static bool HudShowFeed { get; private set; } = true;
    public static bool HudShowToasts { get; private set; } = true;
    public static bool HudShowTimeline { get; private set; } = true;
    /// <summary>
    /// Clamped to 4..48; HudExtraBarThickness to 2..16 and HudLiveRefreshHz to 1..30.
    /// </summary>
    public static float HudStatusBarThickness { get; private set; } = 22f;
    public static float HudExtraBarThickness { get; private set; } = 4f;
    public static float HudLiveRefreshHz { get; private set; } = 10f;
    /// <summary>
    /// Index into LanguageChoices; changing it through SetLanguageMode also calls Loc.Reload.
    /// </summary>
    public static int LanguageMode { get; private set; } = 0;
    public static float MenuScrollSensitivity { get; private set; } = 0.06f;
    public static bool AutoExportEnabled { get; private set; } = false;
    /// <summary>
    /// Stored as an option rather than a KeyCode; MenuKeyValue performs the mapping, and
    /// MarkerKeyOptionValue below works the same way through MarkerKeyValue.
    /// </summary>
    public static MenuKeyOption MenuKeyOptionValue { get; private set; } = MenuKeyOption.L;
    public static MarkerKeyOption MarkerKeyOptionValue { get; private set; } = MarkerKeyOption.I;
    /// <summary>
    /// Clamped to 2..120 on load and in SetAutoSaveInterval.
    /// </summary>
    public static float AutoSaveInterval { get; private set; } = 10f;
    /// <summary>Per-channel realtime sampling rate.</summary>
    public static int ItemSampleHz { get; private set; } = 30;

    // ---- 性能调优 ----
    // 旧文件缺这些键时取下列默认值。
    /// <summary>骨骼采样 FPS。</summary>
    public static int SkeletonSampleHz { get; private set; } = 20;
    /// <summary>场景物品全量同步的最短间隔(秒)。</summary>
    public static float SceneItemSeconds { get; private set; } = 2f;
    /// <summary>启用单调的 syncStreamTick（回避每小局重置的 syncTick），便于严格按序对齐与丢包检测。</summary>
    public static bool SyncStreamEnabled { get; private set; } = true;
    /// <summary>开启原地重放：本端复用真实角色模型、真机步法动画与动态骨骼回放，与真实场景一致（关闭则走幽灵壳体回放）。</summary>
    public static bool NativeReplayEnabled { get; private set; } = true;
    /// <summary>录一份关键游戏事件（掉落/割绳/落水/药水等）入包；关掉就是只录连续数据。</summary>
    public static bool NetEventsEnabled { get; private set; } = true;

    /// <summary>观察端性能面板（显示录制/回放耗时）。默认开。</summary>
    public static bool ObservationPerfEnabled { get; private set; } = true;
    /// <summary>录制侧视角采样强度："off" 关 / "auto" 按人数自动 / "on" 全量。</summary>
    public static string ViewSamplingMode { get; private set; } = "off";
    /// <summary>视角采样的间隔 N。</summary>
    public static int ViewSamplingEvery { get; private set; } = 5;
    /// <summary>回放 A/D <b>普通短快进</b>的基础步长（秒）；按住会加速。</summary>
    public static int SeekStepSeconds { get; private set; } = 5;
    /// <summary>回放 A/D <b>长快进</b>的基础步长（秒）；按住会加速。</summary>
    public static int SeekStepFastSeconds { get; private set; } = 30;
    /// <summary>
    /// 回放期间 UI/HUD 显示世界状态不一致（不一致物品数）超过此阈值时弹出手动复原按钮。
    /// 0 = 从不自动警告，但手动复原按钮/快捷键仍可用（不一致数始终显示）。
    /// </summary>
    public static int StateMismatchThreshold { get; private set; } = 30;
    /// <summary>开启后沙滩篝火不再计入诊断/警告的不一致计数。</summary>
    public static bool IgnoreBeachCampfire { get; private set; } = true;

    /// <summary>
    /// 导出 json 时是否内嵌玩家昵称 + steam64/peerId id（带出去可对得上谁是谁）。
    /// 默认开；关闭就是可公开的去标识化文件（nickname 为空、id 留 peerId）。
    /// </summary>
    public static bool IdentifyEnabled { get; private set; } = true;
    /// <summary>作为在线回放对照时是否接管宿主角色以便全员可见（默认不接管）。</summary>
    public static bool ReplayAsHost { get; private set; } = false;
    /// <summary>接管时是否保留真实物理（触发炸弹/绿脑虫等；不保留则炸弹不会爆）。</summary>
    public static bool HeldFuse { get; private set; } = false;
    /// <summary>在线看包的玩家语音播放。</summary>
    public static bool VoicePlaybackEnabled { get; private set; } = true;
    /// <summary>语音按录制者头位做空间化定位。</summary>
    public static bool VoiceSpatialEnabled { get; private set; } = true;
    /// <summary>
    /// Apply and SetVoiceGain clamp to 1..3, so the stored gain never drops below 1.
    /// </summary>
    public static float VoiceGain { get; private set; } = 1f;
    /// <summary>
    /// Clamped with Mathf.Clamp01 to 0..1, like ReplaySfxVolume below.
    /// </summary>
    public static float VoiceMasterVolume { get; private set; } = 1f;
    public static float ReplaySfxVolume { get; private set; } = 1f;
    /// <summary>置 true：自动/手动复原一律走遍历销毁 + 原地重建的路径，不走复用/多级回退；
    /// 用于与默认路径对比、定位问题。默认关。</summary>
    public static bool ForceReloadSeek { get; private set; } = false;

    // ---- 回放原生表现调优 ----
    public static bool ReplayQuietLog { get; private set; } = true;
    /// <summary>远处的重放角色暂停动态骨骼摆动。</summary>
    public static bool DynamicBoneCull { get; private set; } = true;
    /// <summary>
    /// Only a floor of 5 is applied on load, and no setter exists, so this value changes only
    /// through the settings file.
    /// </summary>
    public static float DynamicBoneDistance { get; private set; } = 30f;

    // ---- 布娃娃：按距离的 LOD ----
    public static bool ReplayRagdollLod { get; private set; } = true;
    /// <summary>
    /// Near and far distances get floors of 1 and 2 on load; no upper bound and no setter.
    /// </summary>
    public static float ReplayRagdollNearDistance { get; private set; } = 20f;
    public static float ReplayRagdollFarDistance { get; private set; } = 60f;
    /// <summary>
    /// Both rates are clamped to 0.5..60 on load.
    /// </summary>
    public static float ReplayRagdollMidHz { get; private set; } = 5f;
    public static float ReplayRagdollFarHz { get; private set; } = 2f;
    /// <summary>把替换模型的刚体改 isKinematic；默认关。</summary>
    public static bool RagdollKinematic { get; private set; } = false;
    /// <summary>每秒输出 PERF 日志行用于对比；默认关。</summary>
    public static bool PerfSweep { get; private set; } = false;

    /// <summary>
    /// Set at the very start of Load, before any file is read, so it is true even when every load
    /// step fails.
    /// </summary>
    public static bool Loaded { get; private set; }

    /// <summary>
    /// Runs after the field initializers, so ReplayKeys already exists; gives every action in
    /// ReplayKeyActions its default key. A "key.*" file entry replaces one of these only when it
    /// names a defined KeyCode.
    /// </summary>
    static RecordSettings()
    {
        ReplayKeys[(int)ReplayKeyAction.TogglePlay] = KeyCode.P;
        ReplayKeys[(int)ReplayKeyAction.SeekBackward] = KeyCode.LeftArrow;
        ReplayKeys[(int)ReplayKeyAction.SeekForward] = KeyCode.RightArrow;
        ReplayKeys[(int)ReplayKeyAction.SpeedDown] = KeyCode.DownArrow;
        ReplayKeys[(int)ReplayKeyAction.SpeedUp] = KeyCode.UpArrow;
        ReplayKeys[(int)ReplayKeyAction.SpeedReset] = KeyCode.Backspace;
        ReplayKeys[(int)ReplayKeyAction.ReloadState] = KeyCode.F5;
        ReplayKeys[(int)ReplayKeyAction.ToggleTrajectory] = KeyCode.T;
        ReplayKeys[(int)ReplayKeyAction.ToggleHud] = KeyCode.H;
        ReplayKeys[(int)ReplayKeyAction.CycleView] = KeyCode.V;
        ReplayKeys[(int)ReplayKeyAction.PrevPlayer] = KeyCode.LeftBracket;
        ReplayKeys[(int)ReplayKeyAction.NextPlayer] = KeyCode.RightBracket;
        ReplayKeys[(int)ReplayKeyAction.JumpStart] = KeyCode.Home;
        ReplayKeys[(int)ReplayKeyAction.MoveForward] = KeyCode.W;
        ReplayKeys[(int)ReplayKeyAction.MoveBack] = KeyCode.S;
        ReplayKeys[(int)ReplayKeyAction.MoveLeft] = KeyCode.A;
        ReplayKeys[(int)ReplayKeyAction.MoveRight] = KeyCode.D;
        ReplayKeys[(int)ReplayKeyAction.MoveUp] = KeyCode.E;
        ReplayKeys[(int)ReplayKeyAction.MoveDown] = KeyCode.Q;
        ReplayKeys[(int)ReplayKeyAction.FlyUp] = KeyCode.Space;
        ReplayKeys[(int)ReplayKeyAction.FlyDown] = KeyCode.LeftControl;
        ReplayKeys[(int)ReplayKeyAction.Sprint] = KeyCode.LeftShift;
    }

    public static string SettingsPath
    {
        get
        {
            // Falls back to a file in the game root when building the config path throws; that
            // fallback name differs from FileName, so a file saved in one location is not seen
            // from the other.
            try
            {
                return Path.Combine(Paths.ConfigPath, "PeakRecord", FileName);
            }
            catch
            {
                return Path.Combine(Paths.GameRootPath, "PeakRecord_settings.json");
            }
        }
    }

    internal static string LegacySettingsPath
    {
        get
        {
            // Returns an empty string when the path cannot be built, which LoadLegacyText treats
            // as no legacy file.
            try
            {
                return Path.Combine(Paths.ConfigPath, "PeakRecord", LegacyFileName);
            }
            catch
            {
                return "";
            }
        }
    }

    public static KeyCode MenuKeyValue
    {
        get
        {
            // MenuKeyOption.None yields KeyCode.None, which disables the hotkey; L and any option
            // without its own case fall to the default branch and yield L.
            switch (MenuKeyOptionValue)
            {
                case MenuKeyOption.K:
                    return KeyCode.K;
                case MenuKeyOption.J:
                    return KeyCode.J;
                case MenuKeyOption.M:
                    return KeyCode.M;
                case MenuKeyOption.F8:
                    return KeyCode.F8;
                case MenuKeyOption.F9:
                    return KeyCode.F9;
                case MenuKeyOption.F10:
                    return KeyCode.F10;
                case MenuKeyOption.None:
                    return KeyCode.None;
                default:
                    return KeyCode.L;
            }
        }
    }

    public static KeyCode MarkerKeyValue
    {
        get
        {
            switch (MarkerKeyOptionValue)
            {
                case MarkerKeyOption.G:
                    return KeyCode.G;
                case MarkerKeyOption.B:
                    return KeyCode.B;
                case MarkerKeyOption.N:
                    return KeyCode.N;
                case MarkerKeyOption.F7:
                    return KeyCode.F7;
                case MarkerKeyOption.None:
                    return KeyCode.None;
                default:
                    return KeyCode.I;
            }
        }
    }

    public static Vector2 GetHudPanelOffset(HudPanel panel)
    {
        // Info and any panel without its own case read the Info offsets through the default
        // branch.
        switch (panel)
        {
            case HudPanel.Players:
                return new Vector2(HudPlayersOffsetX, HudPlayersOffsetY);
            case HudPanel.Feed:
                return new Vector2(HudFeedOffsetX, HudFeedOffsetY);
            case HudPanel.Timeline:
                return new Vector2(HudTimelineOffsetX, HudTimelineOffsetY);
            default:
                return new Vector2(HudInfoOffsetX, HudInfoOffsetY);
        }
    }

    /// <summary>
    /// Order matters: PlayerPrefs migration runs first so that values from settings.json, applied
    /// next, override migrated ones; the text file is read only when no JSON was applied; the item
    /// rate is then pushed to RecordTuning; and finally the file is written if it is still missing.
    /// </summary>
    public static void Load()
    {
        Loaded = true;
        try
        {
            // Failures are logged and ignored so a broken PlayerPrefs entry cannot stop the rest
            // of the load.
            MigratePlayerPrefs();
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("迁移旧设置失败: " + e.Message);
        }

        var path = SettingsPath;
        var loadedJson = false;
        try
        {
            if (File.Exists(path))
            {
                // UTF8Encoding(false) matches the encoding Save writes with.
                var text = File.ReadAllText(path, new UTF8Encoding(false));
                // JObject.Parse throws on malformed text; the catch below then leaves loadedJson
                // false, so the text file is tried and, if it exists, its Save rewrites this path.
                var root = JObject.Parse(text);
                foreach (var prop in root)
                {
                    // Only scalar values reach Apply; nested objects and arrays are skipped.
                    // Properties are applied in file order, which matters for hudX/hudY versus the
                    // per-panel offsets.
                    if (prop.Value == null || prop.Value.Type is JTokenType.Object or JTokenType.Array)
                        continue;
                    // Scalars are converted with invariant culture: JSON true becomes "True",
                    // which ToBool matches case-insensitively; 8.5 becomes "8.5"; JSON null
                    // becomes an empty string, so the key takes its fallback.
                    Apply(prop.Key, prop.Value is JValue jv
                        ? Convert.ToString(jv.Value, CultureInfo.InvariantCulture)
                        : prop.Value.ToString());
                }

                // Set only after every property was applied; an exception midway keeps the values
                // applied so far but still leads to the legacy fallback.
                loadedJson = true;
                Plugin.Log?.LogInfo("PeakRecord 设置已载入: " + path);
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("载入 PeakRecord 设置失败: " + e.Message);
        }

        if (!loadedJson)
            LoadLegacyText();

        try
        {
            // Runs even when no file set the rate, so RecordTuning also receives the default 30;
            // any exception here is swallowed.
            RecordTuning.SetItemHz(ItemSampleHz);
        }
        catch
        {
        }

        // 首次运行（文件不存在）也写出，而不是留空等玩家改了才落盘。
        if (!File.Exists(path))
            Save();
    }

    /// <summary>旧版 settings.txt 解析后立即迁成 JSON，并把旧文本保留为 .bak。</summary>
    private static void LoadLegacyText()
    {
        var legacyPath = LegacySettingsPath;
        if (string.IsNullOrEmpty(legacyPath) || !File.Exists(legacyPath))
            return;

        try
        {
            // One key=value pair per line; blank lines and lines starting with '#' are skipped.
            var lines = File.ReadAllLines(legacyPath, new UTF8Encoding(false));
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrEmpty(line) || line[0] == '#')
                    continue;
                var eq = line.IndexOf('=');
                // eq <= 0 drops lines without '=' and lines whose key would be empty, such as
                // "=5".
                if (eq <= 0)
                    continue;
                // Only the key is trimmed; the value keeps its spaces, which ToBool, ToInt and
                // ToFloat tolerate while the password keeps them verbatim. Example: "frameRate =
                // 30" gives key "frameRate" and value " 30", parsed as 30.
                Apply(line.Substring(0, eq).Trim(), line.Substring(eq + 1));
            }

            // Writes settings.json before touching the old file, so a failed rename still leaves
            // the data in JSON and the next Load reads the JSON.
            Save();
            try
            {
                var bak = legacyPath + ".bak";
                // File.Move throws when the destination exists, so an existing .bak is removed
                // first.
                if (File.Exists(bak))
                    File.Delete(bak);
                File.Move(legacyPath, bak);
                Plugin.Log?.LogInfo("旧版 settings.txt 已迁移为 settings.json，原文件保留为 settings.txt.bak。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("旧版 settings.txt 迁移后改名失败(数据已写入 JSON): " + e.Message);
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("迁移旧版 settings.txt 失败: " + e.Message);
        }
    }

    /// <summary>
    /// Shared parser for the JSON and text loaders: replay-key entries are handled first, then each
    /// known key is parsed with its own fallback and clamp; unknown keys, including "schema", are
    /// ignored. Example: frameRate "100" clamps to 60, while "abc" falls back to 20.
    /// </summary>
    private static void Apply(string key, string value)
    {
        if (ApplyReplayKey(key, value))
            return;
        switch (key)
        {
            case "enabled":
                RecordingEnabled = ToBool(value, true);
                break;
            case "logLevel":
                LogLevelValue = Mathf.Clamp(ToInt(value, 3), 0, LogLevelChoices.Count - 1);
                break;
            case "frameRate":
                FrameRateValue = Mathf.Clamp(ToInt(value, 20), 5, 60);
                break;
            case "voice":
                // Clamped to 0..2 and cast through byte to the enum, one value per VoiceChoices
                // entry; the compression keys below follow the same pattern.
                VoiceMode = (VoiceRecordMode)(byte)Mathf.Clamp(ToInt(value, 2), 0, 2);
                break;
            case "password":
                // Taken as-is, without trimming.
                PackPassword = value ?? "";
                break;
            case "compressionMode":
                CompressionModeValue = (PackCompressionMode)(byte)Mathf.Clamp(ToInt(value, 0), 0, 3);
                break;
            case "compressionAlgorithm":
                CompressionAlgorithmValue = (PackCompressionAlgorithm)(byte)Mathf.Clamp(ToInt(value, 0), 0, 2);
                break;
            case "freeCamSpeed":
                FreeCamBaseSpeed = Mathf.Clamp(ToFloat(value, 8f), 0.5f, 200f);
                break;
            case "freeCamShift":
                FreeCamShiftMultiplier = Mathf.Clamp(ToFloat(value, 5f), 1f, 40f);
                break;
            case "replaySpeed":
                ReplaySpeedValue = Mathf.Clamp(ToFloat(value, 1f), 0.05f, 16f);
                break;
            case "hudMaxPlayers":
                HudMaxPlayersValue = Mathf.Clamp(ToInt(value, 4), 1, 8);
                break;
            case "hudMaxDistance":
                HudMaxDistanceValue = Mathf.Clamp(ToFloat(value, 60f), 5f, 2000f);
                break;
            case "trajectory":
                TrajectoryEnabled = ToBool(value, true);
                break;
            case "trailSeconds":
                TrajectoryRetentionSeconds = Mathf.Clamp(ToFloat(value, 30f), 2f, 600f);
                break;
            case "hud":
                HudVisible = ToBool(value, true);
                break;
            case "hudAdjust":
                HudAdjustEnabled = ToBool(value, true);
                break;
            // Shared X offset: the clamped value is copied into every panel's X. Because JSON
            // properties apply in file order, a hudInfoX that appears after hudX overrides it for
            // that panel.
            case "hudX":
                HudOffsetX = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                HudInfoOffsetX = HudOffsetX;
                HudPlayersOffsetX = HudOffsetX;
                HudFeedOffsetX = HudOffsetX;
                HudTimelineOffsetX = HudOffsetX;
                break;
            // Same broadcast for Y as hudX does for X.
            case "hudY":
                HudOffsetY = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                HudInfoOffsetY = HudOffsetY;
                HudPlayersOffsetY = HudOffsetY;
                HudFeedOffsetY = HudOffsetY;
                HudTimelineOffsetY = HudOffsetY;
                break;
            case "hudInfoX":
                HudInfoOffsetX = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                break;
            case "hudInfoY":
                HudInfoOffsetY = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                break;
            case "hudPlayersX":
                HudPlayersOffsetX = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                break;
            case "hudPlayersY":
                HudPlayersOffsetY = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                break;
            case "hudFeedX":
                HudFeedOffsetX = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                break;
            case "hudFeedY":
                HudFeedOffsetY = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                break;
            case "hudTimelineX":
                HudTimelineOffsetX = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                break;
            case "hudTimelineY":
                HudTimelineOffsetY = Mathf.Clamp(ToFloat(value, 0f), -4000f, 4000f);
                break;
            case "hudShowInfo":
                HudShowInfo = ToBool(value, true);
                break;
            case "hudShowPlayers":
                HudShowPlayers = ToBool(value, true);
                break;
            case "hudShowItems":
                HudShowItems = ToBool(value, true);
                break;
            case "hudShowStatus":
                HudShowStatusBars = ToBool(value, true);
                break;
            case "hudShowNumbers":
                HudShowNumbers = ToBool(value, true);
                break;
            case "hudShowFeed":
                HudShowFeed = ToBool(value, true);
                break;
            case "hudShowToasts":
                HudShowToasts = ToBool(value, true);
                break;
            case "hudShowTimeline":
                HudShowTimeline = ToBool(value, true);
                break;
            case "hudStatusThickness":
                HudStatusBarThickness = Mathf.Clamp(ToFloat(value, 22f), 4f, 48f);
                break;
            case "hudExtraThickness":
                HudExtraBarThickness = Mathf.Clamp(ToFloat(value, 4f), 2f, 16f);
                break;
            case "hudLiveHz":
                HudLiveRefreshHz = Mathf.Clamp(ToFloat(value, 10f), 1f, 30f);
                break;
            case "language":
                LanguageMode = Mathf.Clamp(ToInt(value, 0), 0, 2);
                break;
            case "menuScrollSensitivity":
                MenuScrollSensitivity = Mathf.Clamp(ToFloat(value, 0.06f), 0.01f, 0.5f);
                break;
            case "autoExport":
                AutoExportEnabled = ToBool(value, false);
                break;
            case "menuKey":
                // Clamped by the size of MenuKeyChoices rather than a fixed bound, then cast to
                // the option enum.
                MenuKeyOptionValue = (MenuKeyOption)Mathf.Clamp(ToInt(value, 0), 0, MenuKeyChoices.Count - 1);
                break;
            case "markerKey":
                MarkerKeyOptionValue = (MarkerKeyOption)Mathf.Clamp(ToInt(value, 0), 0, MarkerKeyChoices.Count - 1);
                break;
            case "autoSaveInterval":
                AutoSaveInterval = Mathf.Clamp(ToFloat(value, 10f), 2f, 120f);
                break;
            // Besides storing the clamped rate, forwards it to RecordTuning at once; Load forwards
            // it again after all keys are applied.
            case "record.itemhz":
                ItemSampleHz = Mathf.Clamp(ToInt(value, 30), 10, 60);
                RecordTuning.SetItemHz(ItemSampleHz);
                break;
            case "record.skeletonhz":
                SkeletonSampleHz = Mathf.Clamp(ToInt(value, 20), 5, 60);
                break;
            case "record.sceneitemseconds":
                SceneItemSeconds = Mathf.Clamp(ToFloat(value, 2f), 1f, 30f);
                break;
            case "syncStream":
                SyncStreamEnabled = ToBool(value, true);
                break;
            case "nativeReplay":
                NativeReplayEnabled = ToBool(value, true);
                break;
            case "netEvents":
                NetEventsEnabled = ToBool(value, true);
                break;
            case "record.obsPerf":
                ObservationPerfEnabled = ToBool(value, true);
                break;
            case "record.viewSampling":
                // Free text reduced to exactly "on", "off" or "auto" by NormalizeViewSampling.
                ViewSamplingMode = NormalizeViewSampling(value);
                break;
            case "record.viewSamplingEvery":
                // Clamped to 2..200, the same range SetViewSamplingEvery uses.
                ViewSamplingEvery = Mathf.Clamp(ToInt(value, 10), 2, 200);
                break;
            case "seekStepSeconds":
                SeekStepSeconds = Mathf.Clamp(ToInt(value, 5), 1, 600);
                break;
            case "seekStepFastSeconds":
                SeekStepFastSeconds = Mathf.Clamp(ToInt(value, 30), 1, 3600);
                break;
            case "stateMismatchThreshold":
                // Accepts 0 and caps at 100000, matching SetStateMismatchThreshold.
                StateMismatchThreshold = Mathf.Clamp(ToInt(value, 30), 0, 100000);
                break;
            case "ignoreBeachCampfire":
                IgnoreBeachCampfire = ToBool(value, true);
                break;
            case "identify":
                IdentifyEnabled = ToBool(value, true);
                break;
            case "replayAsHost":
                ReplayAsHost = ToBool(value, false);
                break;
            case "heldFuse":
                HeldFuse = ToBool(value, false);
                break;
            case "voicePlayback":
                VoicePlaybackEnabled = ToBool(value, true);
                break;
            case "voiceSpatial":
                VoiceSpatialEnabled = ToBool(value, true);
                break;
            case "voiceGain":
                // Floor of 1, so a stored gain of 0.5 is raised to 1.
                VoiceGain = Mathf.Clamp(ToFloat(value, 1f), 1f, 3f);
                break;
            case "voiceMaster":
                VoiceMasterVolume = Mathf.Clamp01(ToFloat(value, 1f));
                break;
            case "replaySfxVolume":
                ReplaySfxVolume = Mathf.Clamp01(ToFloat(value, 1f));
                break;
            case "forceReloadSeek":
                ForceReloadSeek = ToBool(value, false);
                break;
            case "replayQuietLog":
                ReplayQuietLog = ToBool(value, true);
                break;
            case "dynamicBoneCull":
                DynamicBoneCull = ToBool(value, true);
                break;
            case "dynamicBoneDistance":
                // Only a floor is applied; large distances pass unchanged.
                DynamicBoneDistance = Mathf.Max(5f, ToFloat(value, 30f));
                break;
            case "replayRagdollLod":
                ReplayRagdollLod = ToBool(value, true);
                break;
            case "replayRagdollNear":
                ReplayRagdollNearDistance = Mathf.Max(1f, ToFloat(value, 20f));
                break;
            case "replayRagdollFar":
                ReplayRagdollFarDistance = Mathf.Max(2f, ToFloat(value, 60f));
                break;
            case "replayRagdollMidHz":
                ReplayRagdollMidHz = Mathf.Clamp(ToFloat(value, 5f), 0.5f, 60f);
                break;
            case "replayRagdollFarHz":
                ReplayRagdollFarHz = Mathf.Clamp(ToFloat(value, 2f), 0.5f, 60f);
                break;
            case "ragdollKinematic":
                RagdollKinematic = ToBool(value, false);
                break;
            case "perfSweep":
                PerfSweep = ToBool(value, false);
                break;
        }
    }

    /// <summary>写出 JSON 设置文件。</summary>
    public static void Save()
    {
        try
        {
            var path = SettingsPath;
            var dir = Path.GetDirectoryName(path);
            // Creates the PeakRecord folder on first save; an empty directory name from
            // GetDirectoryName skips creation.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var root = new JObject();
            root["schema"] = SchemaVersion;
            root["enabled"] = RecordingEnabled;
            root["logLevel"] = LogLevelValue;
            root["frameRate"] = FrameRateValue;
            // Enums are written as integers, which Apply reads back through ToInt and clamps.
            root["voice"] = (int)VoiceMode;
            root["password"] = PackPassword ?? "";
            root["compressionMode"] = (int)CompressionModeValue;
            root["compressionAlgorithm"] = (int)CompressionAlgorithmValue;
            // Floats go through Number to trim stray digits; integers and bools are written
            // directly.
            root["freeCamSpeed"] = Number(FreeCamBaseSpeed);
            root["freeCamShift"] = Number(FreeCamShiftMultiplier);
            root["replaySpeed"] = Number(ReplaySpeedValue);
            root["hudMaxPlayers"] = HudMaxPlayersValue;
            root["hudMaxDistance"] = Number(HudMaxDistanceValue);
            root["trajectory"] = TrajectoryEnabled;
            root["trailSeconds"] = Number(TrajectoryRetentionSeconds);
            root["hud"] = HudVisible;
            root["hudAdjust"] = HudAdjustEnabled;
            root["hudInfoX"] = Number(HudInfoOffsetX);
            root["hudInfoY"] = Number(HudInfoOffsetY);
            root["hudPlayersX"] = Number(HudPlayersOffsetX);
            root["hudPlayersY"] = Number(HudPlayersOffsetY);
            root["hudFeedX"] = Number(HudFeedOffsetX);
            root["hudFeedY"] = Number(HudFeedOffsetY);
            root["hudTimelineX"] = Number(HudTimelineOffsetX);
            root["hudTimelineY"] = Number(HudTimelineOffsetY);
            root["hudShowInfo"] = HudShowInfo;
            root["hudShowPlayers"] = HudShowPlayers;
            root["hudShowItems"] = HudShowItems;
            root["hudShowStatus"] = HudShowStatusBars;
            root["hudShowNumbers"] = HudShowNumbers;
            root["hudShowFeed"] = HudShowFeed;
            root["hudShowToasts"] = HudShowToasts;
            root["hudShowTimeline"] = HudShowTimeline;
            root["hudStatusThickness"] = Number(HudStatusBarThickness);
            root["hudExtraThickness"] = Number(HudExtraBarThickness);
            root["hudLiveHz"] = Number(HudLiveRefreshHz);
            root["language"] = LanguageMode;
            root["menuScrollSensitivity"] = Number(MenuScrollSensitivity);
            root["autoExport"] = AutoExportEnabled;
            root["menuKey"] = (int)MenuKeyOptionValue;
            root["markerKey"] = (int)MarkerKeyOptionValue;
            root["autoSaveInterval"] = Number(AutoSaveInterval);
            root["record.itemhz"] = ItemSampleHz;
            root["record.skeletonhz"] = SkeletonSampleHz;
            root["record.sceneitemseconds"] = Number(SceneItemSeconds);
            root["syncStream"] = SyncStreamEnabled;
            root["nativeReplay"] = NativeReplayEnabled;
            root["netEvents"] = NetEventsEnabled;
            root["record.obsPerf"] = ObservationPerfEnabled;
            root["record.viewSampling"] = ViewSamplingMode;
            root["record.viewSamplingEvery"] = ViewSamplingEvery;
            root["seekStepSeconds"] = SeekStepSeconds;
            root["seekStepFastSeconds"] = SeekStepFastSeconds;
            root["stateMismatchThreshold"] = StateMismatchThreshold;
            root["ignoreBeachCampfire"] = IgnoreBeachCampfire;
            root["identify"] = IdentifyEnabled;
            root["replayAsHost"] = ReplayAsHost;
            root["heldFuse"] = HeldFuse;
            root["voicePlayback"] = VoicePlaybackEnabled;
            root["voiceSpatial"] = VoiceSpatialEnabled;
            root["voiceGain"] = Number(VoiceGain);
            root["voiceMaster"] = Number(VoiceMasterVolume);
            root["replaySfxVolume"] = Number(ReplaySfxVolume);
            root["forceReloadSeek"] = ForceReloadSeek;
            root["replayQuietLog"] = ReplayQuietLog;
            root["dynamicBoneCull"] = DynamicBoneCull;
            root["dynamicBoneDistance"] = Number(DynamicBoneDistance);
            root["replayRagdollLod"] = ReplayRagdollLod;
            root["replayRagdollNear"] = Number(ReplayRagdollNearDistance);
            root["replayRagdollFar"] = Number(ReplayRagdollFarDistance);
            root["replayRagdollMidHz"] = Number(ReplayRagdollMidHz);
            root["replayRagdollFarHz"] = Number(ReplayRagdollFarHz);
            root["ragdollKinematic"] = RagdollKinematic;
            root["perfSweep"] = PerfSweep;
            // One entry per listed action, such as "key.play" holding the integer KeyCode value of
            // P for the default binding.
            for (var i = 0; i < ReplayKeyActions.Length; i++)
            {
                var action = ReplayKeyActions[i];
                root["key." + ReplayKeyId(action)] = (int)ReplayKeys[(int)action];
            }

            // Indented UTF-8 without a byte-order mark, the same encoding Load reads with.
            File.WriteAllText(path, root.ToString(Formatting.Indented), new UTF8Encoding(false));
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("保存 PeakRecord 设置失败: " + e.Message);
        }
    }

    /// <summary>
    /// Rounds to at most six decimals through an invariant-culture string round trip, so 8.1234567
    /// is stored as 8.123457 instead of carrying every float digit.
    /// </summary>
    private static JToken Number(float value)
    {
        return new JValue(float.Parse(value.ToString("0.######", CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// One-time import from PlayerPrefs: runs only when at least one legacy key exists, copies the
    /// readable values into the properties, then deletes all legacy keys and saves PlayerPrefs.
    /// </summary>
    private static void MigratePlayerPrefs()
    {
        var found = false;
        for (var i = 0; i < LegacyKeys.Length; i++)
        {
            if (PlayerPrefs.HasKey(LegacyKeys[i]))
            {
                found = true;
                break;
            }
        }
        if (!found)
            return;

        // Each legacy value falls back to the current property when missing or unreadable, and
        // numeric ones get the same clamps as Apply.
        RecordingEnabled = LegacyOn("PeakRecord.RecordEnabledSetting", RecordingEnabled);
        FrameRateValue = Mathf.Clamp(LegacyInt("PeakRecord.RecordFrameRateSetting", FrameRateValue), 5, 60);
        // Enum values are read as strings and parsed by LegacyEnum.
        VoiceMode = LegacyEnum("PeakRecord.VoiceRecordSetting", VoiceMode);
        PackPassword = LegacyString("PeakRecord.PackPasswordSetting", PackPassword);
        CompressionModeValue = LegacyEnum("PeakRecord.CompressionModeSetting", CompressionModeValue);
        CompressionAlgorithmValue = LegacyEnum("PeakRecord.CompressionAlgorithmSetting", CompressionAlgorithmValue);
        FreeCamBaseSpeed = Mathf.Clamp(LegacyFloat("PeakRecord.FreeCamSpeedSetting", FreeCamBaseSpeed), 0.5f, 200f);
        FreeCamShiftMultiplier = Mathf.Clamp(LegacyFloat("PeakRecord.FreeCamShiftMultiplierSetting", FreeCamShiftMultiplier), 1f, 40f);
        ReplaySpeedValue = Mathf.Clamp(LegacyFloat("PeakRecord.ReplaySpeedSetting", ReplaySpeedValue), 0.05f, 16f);
        HudMaxPlayersValue = Mathf.Clamp(LegacyInt("PeakRecord.HudMaxPlayersSetting", HudMaxPlayersValue), 1, 8);
        HudMaxDistanceValue = Mathf.Clamp(LegacyFloat("PeakRecord.HudMaxDistanceSetting", HudMaxDistanceValue), 5f, 2000f);
        TrajectoryEnabled = LegacyOn("PeakRecord.ShowTrajectorySetting", TrajectoryEnabled);
        HudVisible = LegacyOn("PeakRecord.HudEnabledSetting", HudVisible);
        AutoExportEnabled = LegacyOn("PeakRecord.AutoExportSetting", AutoExportEnabled);
        MenuKeyOptionValue = LegacyEnum("PeakRecord.RecordMenuKeySetting", MenuKeyOptionValue);

        // Deleting every listed key means the next Load finds none and returns early from
        // migration.
        for (var i = 0; i < LegacyKeys.Length; i++)
            PlayerPrefs.DeleteKey(LegacyKeys[i]);
        PlayerPrefs.Save();
        Plugin.Log?.LogInfo("已从游戏设置数据中移除旧版 PeakRecord 条目, 并把设置迁移到 BepInEx/config/PeakRecord。");
    }

    private static string LegacyString(string key, string fallback)
    {
        try
        {
            // HasKey is checked first so a missing key yields fallback; an exception from
            // PlayerPrefs yields fallback too.
            return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetString(key, fallback) : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Accepts ON/OFF and true/false in any case, or 1/0, after trimming; anything else, or a
    /// missing key, keeps fallback.
    /// </summary>
    private static bool LegacyOn(string key, bool fallback)
    {
        var value = LegacyString(key, null);
        if (string.IsNullOrEmpty(value))
            return fallback;
        value = value.Trim();
        if (value.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1")
            return true;
        if (value.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0")
            return false;
        return fallback;
    }

    /// <summary>
    /// Enum.TryParse with ignoreCase accepts member names in any case as well as numeric strings; a
    /// failed parse or an exception returns fallback.
    /// </summary>
    private static T LegacyEnum<T>(string key, T fallback) where T : struct
    {
        var value = LegacyString(key, null);
        if (string.IsNullOrEmpty(value))
            return fallback;
        try
        {
            if (Enum.TryParse(typeof(T), value, true, out var parsed) && parsed != null)
                return (T)parsed;
        }
        catch
        {
        }
        return fallback;
    }

    /// <summary>
    /// Read with GetFloat and rounded, so a stored 19.6 becomes 20.
    /// </summary>
    private static int LegacyInt(string key, int fallback)
    {
        try
        {
            return PlayerPrefs.HasKey(key) ? Mathf.RoundToInt(PlayerPrefs.GetFloat(key, fallback)) : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static float LegacyFloat(string key, float fallback)
    {
        try
        {
            return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetFloat(key, fallback) : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Accepts 1/true/on and 0/false/off after trimming, case-insensitively; empty or other text
    /// returns fallback, so "yes" keeps the default.
    /// </summary>
    private static bool ToBool(string value, bool fallback)
    {
        if (string.IsNullOrEmpty(value))
            return fallback;
        value = value.Trim();
        if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("on", StringComparison.OrdinalIgnoreCase))
            return true;
        if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("off", StringComparison.OrdinalIgnoreCase))
            return false;
        return fallback;
    }

    /// <summary>
    /// Maps any input to exactly "on", "off" or "auto"; empty and unrecognized text becomes "auto".
    /// Example: " TRUE " is trimmed and lowercased to "true" and returns "on".
    /// </summary>
    private static string NormalizeViewSampling(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "auto";
        value = value.Trim().ToLowerInvariant();
        if (value == "on" || value == "true" || value == "1")
            return "on";
        if (value == "off" || value == "false" || value == "0")
            return "off";
        return "auto";
    }

    /// <summary>
    /// Like the other Set* methods, stores the value and persists the whole file through Save at
    /// once.
    /// </summary>
    public static void SetViewSamplingMode(string mode)
    {
        ViewSamplingMode = NormalizeViewSampling(mode);
        Save();
    }

    /// <summary>
    /// Clamped to 2..200 before saving, the same range Apply uses for record.viewSamplingEvery.
    /// </summary>
    public static void SetViewSamplingEvery(int every)
    {
        ViewSamplingEvery = Mathf.Clamp(every, 2, 200);
        Save();
    }

    public static void SetDynamicBoneCull(bool value)
    {
        DynamicBoneCull = value;
        Save();
    }

    public static void SetReplayRagdollLod(bool value)
    {
        ReplayRagdollLod = value;
        Save();
    }

    public static void SetRagdollKinematic(bool value)
    {
        RagdollKinematic = value;
        Save();
    }

    /// <summary>
    /// Short and long seek steps are clamped to 1..600 and 1..3600 seconds, as on load.
    /// </summary>
    public static void SetSeekStepSeconds(int value)
    {
        SeekStepSeconds = Mathf.Clamp(value, 1, 600);
        Save();
    }

    public static void SetSeekStepFastSeconds(int value)
    {
        SeekStepFastSeconds = Mathf.Clamp(value, 1, 3600);
        Save();
    }

    public static void SetStateMismatchThreshold(int value)
    {
        // Accepts 0 and caps at 100000, matching Apply.
        StateMismatchThreshold = Mathf.Clamp(value, 0, 100000);
        Save();
    }

    public static void SetIgnoreBeachCampfire(bool value)
    {
        IgnoreBeachCampfire = value;
        Save();
    }

    public static void SetIdentifyEnabled(bool value)
    {
        IdentifyEnabled = value;
        Save();
    }

    /// <summary>
    /// Integer style with invariant culture allows surrounding spaces and a sign but no decimal
    /// point, so "2.0" returns fallback.
    /// </summary>
    private static int ToInt(string value, int fallback)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : fallback;
    }

    /// <summary>
    /// Float style accepts a decimal point and exponents with '.' as separator in every culture, so
    /// "0,5" fails and returns fallback.
    /// </summary>
    private static float ToFloat(string value, float fallback)
    {
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : fallback;
    }

    public static void SetRecordingEnabled(bool value)
    {
        RecordingEnabled = value;
        Save();
    }

    public static void SetLogLevel(int value)
    {
        // Clamped to the LogLevelChoices bounds, the same range Apply uses.
        LogLevelValue = Mathf.Clamp(value, 0, LogLevelChoices.Count - 1);
        Save();
    }

    public static void SetFrameRate(int value)
    {
        FrameRateValue = Mathf.Clamp(value, 5, 60);
        Save();
    }

    public static void SetVoice(VoiceRecordMode value)
    {
        // Stored as given, without the 0..2 clamp Apply uses; Save writes its integer value.
        VoiceMode = value;
        Save();
    }

    public static void SetPassword(string value)
    {
        PackPassword = value ?? "";
        Save();
    }

    public static void SetCompressionMode(PackCompressionMode value)
    {
        // Stored as given; on the next Load, Apply clamps the saved integer to 0..3.
        CompressionModeValue = value;
        Save();
    }

    public static void SetCompressionAlgorithm(PackCompressionAlgorithm value)
    {
        CompressionAlgorithmValue = value;
        Save();
    }

    public static void SetFreeCamBaseSpeed(float value)
    {
        FreeCamBaseSpeed = Mathf.Clamp(value, 0.5f, 200f);
        Save();
    }

    public static void SetFreeCamShiftMultiplier(float value)
    {
        FreeCamShiftMultiplier = Mathf.Clamp(value, 1f, 40f);
        Save();
    }

    public static void SetReplaySpeed(float value)
    {
        // Clamped to 0.05..16, the same range used on load and on migration.
        ReplaySpeedValue = Mathf.Clamp(value, 0.05f, 16f);
        Save();
    }

    public static void SetHudMaxPlayers(int value)
    {
        HudMaxPlayersValue = Mathf.Clamp(value, 1, 8);
        Save();
    }

    public static void SetHudMaxDistance(float value)
    {
        HudMaxDistanceValue = Mathf.Clamp(value, 5f, 2000f);
        Save();
    }

    public static void SetTrajectory(bool value)
    {
        TrajectoryEnabled = value;
        Save();
    }

    public static void SetTrajectoryRetentionSeconds(float value)
    {
        // Clamped to 2..600 seconds, as on load.
        TrajectoryRetentionSeconds = Mathf.Clamp(value, 2f, 600f);
        Save();
    }

    public static void SetHudVisible(bool value)
    {
        HudVisible = value;
        Save();
    }

    public static void SetHudAdjustEnabled(bool value)
    {
        HudAdjustEnabled = value;
        Save();
    }

    /// <summary>
    /// Both coordinates are clamped to ±4000 and written to one panel; Info and any panel without
    /// its own case take the default branch.
    /// </summary>
    public static void SetHudPanelOffset(HudPanel panel, float x, float y)
    {
        x = Mathf.Clamp(x, -4000f, 4000f);
        y = Mathf.Clamp(y, -4000f, 4000f);
        switch (panel)
        {
            case HudPanel.Players:
                HudPlayersOffsetX = x;
                HudPlayersOffsetY = y;
                break;
            case HudPanel.Feed:
                HudFeedOffsetX = x;
                HudFeedOffsetY = y;
                break;
            case HudPanel.Timeline:
                HudTimelineOffsetX = x;
                HudTimelineOffsetY = y;
                break;
            default:
                HudInfoOffsetX = x;
                HudInfoOffsetY = y;
                break;
        }
        Save();
    }

    /// <summary>
    /// Zeroes the shared offset and every panel offset, then saves; Save writes only the per-panel
    /// values.
    /// </summary>
    public static void ResetHudLayout()
    {
        HudOffsetX = 0f;
        HudOffsetY = 0f;
        HudInfoOffsetX = 0f;
        HudInfoOffsetY = 0f;
        HudPlayersOffsetX = 0f;
        HudPlayersOffsetY = 0f;
        HudFeedOffsetX = 0f;
        HudFeedOffsetY = 0f;
        HudTimelineOffsetX = 0f;
        HudTimelineOffsetY = 0f;
        Save();
    }

    public static void SetHudShowInfo(bool value)
    {
        HudShowInfo = value;
        Save();
    }

    public static void SetHudShowPlayers(bool value)
    {
        HudShowPlayers = value;
        Save();
    }

    public static void SetHudShowItems(bool value)
    {
        HudShowItems = value;
        Save();
    }

    public static void SetHudShowStatusBars(bool value)
    {
        HudShowStatusBars = value;
        Save();
    }

    public static void SetHudShowNumbers(bool value)
    {
        HudShowNumbers = value;
        Save();
    }

    public static void SetHudShowFeed(bool value)
    {
        HudShowFeed = value;
        Save();
    }

    public static void SetHudShowToasts(bool value)
    {
        HudShowToasts = value;
        Save();
    }

    public static void SetHudShowTimeline(bool value)
    {
        HudShowTimeline = value;
        Save();
    }

    public static void SetHudStatusBarThickness(float value)
    {
        HudStatusBarThickness = Mathf.Clamp(value, 4f, 48f);
        Save();
    }

    public static void SetHudExtraBarThickness(float value)
    {
        HudExtraBarThickness = Mathf.Clamp(value, 2f, 16f);
        Save();
    }

    public static void SetHudLiveRefreshHz(float value)
    {
        HudLiveRefreshHz = Mathf.Clamp(value, 1f, 30f);
        Save();
    }

    public static void SetLanguageMode(int mode)
    {
        // Clamped to the LanguageChoices bounds and saved before Loc.Reload is called.
        LanguageMode = Mathf.Clamp(mode, 0, LanguageChoices.Count - 1);
        Save();
        Loc.Reload();
    }

    public static void SetMenuScrollSensitivity(float value)
    {
        MenuScrollSensitivity = Mathf.Clamp(value, 0.01f, 0.5f);
        Save();
    }

    public static KeyCode GetReplayKey(ReplayKeyAction action)
    {
        // Action values outside the array return KeyCode.None instead of throwing.
        var index = (int)action;
        return index >= 0 && index < ReplayKeys.Length ? ReplayKeys[index] : KeyCode.None;
    }

    public static void SetReplayKey(ReplayKeyAction action, KeyCode key)
    {
        var index = (int)action;
        // Action values outside the array are ignored and nothing is saved.
        if (index < 0 || index >= ReplayKeys.Length)
            return;
        ReplayKeys[index] = key;
        Save();
    }

    public static string ReplayKeyName(ReplayKeyAction action)
    {
        // Display labels for the binding menu; an action without a case shows its enum name.
        switch (action)
        {
            case ReplayKeyAction.TogglePlay: return "播放 / 暂停";
            case ReplayKeyAction.SeekBackward: return "回退 5 秒 (Shift: 30 秒)";
            case ReplayKeyAction.SeekForward: return "快进 5 秒 (Shift: 30 秒)";
            case ReplayKeyAction.SpeedDown: return "降低回放倍速";
            case ReplayKeyAction.SpeedUp: return "提高回放倍速";
            case ReplayKeyAction.SpeedReset: return "倍速恢复到 1.0x";
            case ReplayKeyAction.ReloadState: return "重载复原（世界状态不一致时）";
            case ReplayKeyAction.ToggleTrajectory: return "显示 / 隐藏轨迹";
            case ReplayKeyAction.ToggleHud: return "显示 / 隐藏 HUD";
            case ReplayKeyAction.CycleView: return "切换视角";
            case ReplayKeyAction.PrevPlayer: return "上一个观察玩家";
            case ReplayKeyAction.NextPlayer: return "下一个观察玩家";
            case ReplayKeyAction.JumpStart: return "回到开头";
            case ReplayKeyAction.MoveForward: return "自由相机 前进";
            case ReplayKeyAction.MoveBack: return "自由相机 后退";
            case ReplayKeyAction.MoveLeft: return "自由相机 左移";
            case ReplayKeyAction.MoveRight: return "自由相机 右移";
            case ReplayKeyAction.MoveUp: return "自由相机 上升 (E)";
            case ReplayKeyAction.MoveDown: return "自由相机 下降 (Q)";
            case ReplayKeyAction.FlyUp: return "自由相机 上升 (空格)";
            case ReplayKeyAction.FlyDown: return "自由相机 下降 (Ctrl)";
            case ReplayKeyAction.Sprint: return "加速 (按住)";
            default: return action.ToString();
        }
    }

    private static string ReplayKeyId(ReplayKeyAction action)
    {
        // These ids form the "key." JSON names, so renaming one leaves a binding saved under the
        // old name unmatched and the default in place. An action without a case uses its integer
        // value as id.
        switch (action)
        {
            case ReplayKeyAction.TogglePlay: return "play";
            case ReplayKeyAction.SeekBackward: return "seekBack";
            case ReplayKeyAction.SeekForward: return "seekForward";
            case ReplayKeyAction.SpeedDown: return "speedDown";
            case ReplayKeyAction.SpeedUp: return "speedUp";
            case ReplayKeyAction.SpeedReset: return "speedReset";
            case ReplayKeyAction.ReloadState: return "reloadState";
            case ReplayKeyAction.ToggleTrajectory: return "trajectory";
            case ReplayKeyAction.ToggleHud: return "hud";
            case ReplayKeyAction.CycleView: return "view";
            case ReplayKeyAction.PrevPlayer: return "prevPlayer";
            case ReplayKeyAction.NextPlayer: return "nextPlayer";
            case ReplayKeyAction.JumpStart: return "jumpStart";
            case ReplayKeyAction.MoveForward: return "moveForward";
            case ReplayKeyAction.MoveBack: return "moveBack";
            case ReplayKeyAction.MoveLeft: return "moveLeft";
            case ReplayKeyAction.MoveRight: return "moveRight";
            case ReplayKeyAction.MoveUp: return "moveUp";
            case ReplayKeyAction.MoveDown: return "moveDown";
            case ReplayKeyAction.FlyUp: return "flyUp";
            case ReplayKeyAction.FlyDown: return "flyDown";
            case ReplayKeyAction.Sprint: return "sprint";
            default: return ((int)action).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Returns true for any "key." entry naming a listed action, even when its value is rejected,
    /// so Apply stops there; a "key." entry with an unknown id returns false and matches no case in
    /// Apply's switch.
    /// </summary>
    private static bool ApplyReplayKey(string key, string value)
    {
        if (string.IsNullOrEmpty(key) || !key.StartsWith("key.", StringComparison.OrdinalIgnoreCase))
            return false;
        var id = key.Substring(4);
        for (var i = 0; i < ReplayKeyActions.Length; i++)
        {
            var action = ReplayKeyActions[i];
            if (!string.Equals(ReplayKeyId(action), id, StringComparison.OrdinalIgnoreCase))
                continue;
            // An unparsable value falls back to the current binding, and a number outside the
            // KeyCode enum is ignored, so the binding stays unchanged in both cases.
            var code = ToInt(value, (int)ReplayKeys[(int)action]);
            if (Enum.IsDefined(typeof(KeyCode), code))
                ReplayKeys[(int)action] = (KeyCode)code;
            return true;
        }
        return false;
    }

    public static string KeyDisplayName(KeyCode key)
    {
        // KeyCode.None gets a fixed "not set" label; every other key shows its enum name.
        if (key == KeyCode.None)
            return "未设置";
        return key.ToString();
    }

    public static void SetReplayAsHost(bool value)
    {
        ReplayAsHost = value;
        Save();
    }

    public static void SetHeldFuse(bool value)
    {
        HeldFuse = value;
        Save();
    }

    /// <summary>
    /// After saving, refreshes the voice mix on the running replay engine if there is one; with
    /// none, only the stored value changes. The other voice setters below follow the same pattern.
    /// </summary>
    public static void SetVoicePlayback(bool value)
    {
        VoicePlaybackEnabled = value;
        Save();
        ReplayEngine.Instance?.RefreshVoiceMix();
    }

    public static void SetVoiceSpatial(bool value)
    {
        VoiceSpatialEnabled = value;
        Save();
        ReplayEngine.Instance?.RefreshVoiceMix();
    }

    public static void SetVoiceGain(float value)
    {
        // Clamped to 1..3 before saving, as on load.
        VoiceGain = Mathf.Clamp(value, 1f, 3f);
        Save();
        ReplayEngine.Instance?.RefreshVoiceMix();
    }

    public static void SetVoiceMasterVolume(float value)
    {
        VoiceMasterVolume = Mathf.Clamp01(value);
        Save();
        ReplayEngine.Instance?.RefreshVoiceMix();
    }

    /// <summary>
    /// Clamped to 0..1, saved, then pushed to a running replay engine through ApplyReplaySfxVolume.
    /// </summary>
    public static void SetReplaySfxVolume(float value)
    {
        ReplaySfxVolume = Mathf.Clamp01(value);
        Save();
        ReplayEngine.Instance?.ApplyReplaySfxVolume();
    }

    /// <summary>
    /// Runtime-only flag set through MarkReplaySfxOverridden; Save never writes it, so it starts
    /// false on each launch.
    /// </summary>
    public static bool ReplaySfxOverridden { get; private set; }

    internal static void MarkReplaySfxOverridden(bool overridden) => ReplaySfxOverridden = overridden;

    public static void SetObservationPerf(bool value)
    {
        ObservationPerfEnabled = value;
        Save();
    }

    public static void SetAutoExport(bool value)
    {
        AutoExportEnabled = value;
        Save();
    }

    /// <summary>
    /// Stored without a range check; MenuKeyValue maps it, and Apply clamps the saved integer on
    /// the next Load.
    /// </summary>
    public static void SetMenuKey(MenuKeyOption value)
    {
        MenuKeyOptionValue = value;
        Save();
    }

    public static void SetMarkerKey(MarkerKeyOption value)
    {
        MarkerKeyOptionValue = value;
        Save();
    }

    public static void SetAutoSaveInterval(float value)
    {
        // Clamped to 2..120, the same range Apply uses.
        AutoSaveInterval = Mathf.Clamp(value, 2f, 120f);
        Save();
    }

    /// <summary>
    /// Clamps to 10..60 and forwards to RecordTuning before saving, the same path Apply takes for
    /// "record.itemhz".
    /// </summary>
    public static void SetItemSampleHz(int value)
    {
        ItemSampleHz = Mathf.Clamp(value, 10, 60);
        RecordTuning.SetItemHz(ItemSampleHz);
        Save();
    }
}
