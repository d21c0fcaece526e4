/*
 * Plugin entry point that wires the rest of the mod into the game. Awake runs a fixed sequence,
 * each step guarded so that one failure does not stop the next: load settings, initialize
 * localization, log the build fingerprint, parse --peakrecord, apply each Harmony patch in
 * PatchRegistry, create a persistent GameObject holding PeakRecorder and CursorKeeper, subscribe
 * to scene loads, then start InitializeLater. Update ticks the other modules each frame and
 * toggles the menu with the configured key. Coroutines handle auto-replay from the command line
 * and self-tests that run only when marker files exist. Quit and destroy stop and export any
 * recording in progress.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakRecord;

/// <summary>
/// PeakRecord - 登山回放 UGC 录制/回放插件。
/// 内置回放模块可以读取这些录制文件。
/// </summary>
[BepInPlugin(Id, ModName, VersionString)]
[BepInProcess("PEAK.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id.
    /// </summary>
    public const string Id = "com.github.jallaria.peakrecord";
    public const string ModName = "PeakRecord";
    public const string VersionString = "0.3.2";

    /// <summary>
    /// Null until Awake runs, which is why the coroutines and other code use Log?.
    /// </summary>
    internal static PeakLog? Log { get; private set; }
    internal static Plugin? Instance { get; private set; }
    public static string Version => VersionString;

    private void Awake()
    {
        Instance = this;
        Log = new PeakLog(Logger);
        Log.LogInfo($"{ModName} {VersionString} 载入中...");

        // Settings load before localization because Loc reads the settings path and language mode.
        try { RecordSettings.Load(); }
        catch (Exception ex) { Log.LogWarning($"载入设置失败: {ex.Message}"); }

        try { Loc.Initialize(); }
        catch (Exception ex) { Log.LogWarning($"初始化本地化失败: {ex.Message}"); }

        // 记一份当前 build 指纹，方便收集环境信息。
        if (RecordSettings.LogLevelValue >= 3)
        {
            // Only written when the log level setting is 3 or higher.
            try { Log.LogInfo($"当前 build: {BuildFingerprint.Describe()}"); }
            catch (Exception ex) { Log.LogWarning($"读取当前 build 信息失败: {ex.Message}"); }
        }

        try
        {
            var argv = Environment.GetCommandLineArgs();
            // Requiring arg + 1 < Length guarantees a value follows the flag, so a trailing
            // --peakrecord is ignored. For example, with [game, "--peakrecord", "a.rec"], arg 1
            // matches and "a.rec" is taken.
            for (int arg = 0; arg + 1 < argv.Length; arg++)
            {
                if (string.Equals(argv[arg], "--peakrecord", StringComparison.OrdinalIgnoreCase))
                {
                    string wanted = argv[arg + 1];
                    try
                    {
                        if (!string.IsNullOrEmpty(wanted))
                        {
                            // A relative path resolves against the process working directory.
                            string full = Path.GetFullPath(wanted);
                            if (File.Exists(full)) { _pendingReplayPath = full; Log.LogInfo($"启动参数指定回放记录: {full}"); }
                            else Log.LogWarning($"启动参数指定的记录不存在: {wanted}");
                        }
                    }
                    catch (Exception ex) { Log.LogWarning($"解析 --peakrecord 参数失败: {ex.Message}"); }
                    // Only the first --peakrecord is considered, whether or not its file exists.
                    break;
                }
            }
        }
        catch (Exception ex) { Log.LogWarning($"读取启动参数失败: {ex.Message}"); }
        // The coroutine starts only if the file existed when Awake ran.
        if (!string.IsNullOrEmpty(_pendingReplayPath))
            StartCoroutine(AutoReplayFromCommandLine());

        try
        {
            var harmony = new Harmony(Id);
            int patched = 0;
            // Each type is patched on its own through CreateClassProcessor, so one broken patch
            // does not block the others. The log reports successes out of the total.
            foreach (Type patchType in PatchRegistry.PatchTypes)
            {
                try { harmony.CreateClassProcessor(patchType).Patch(); patched++; }
                catch (Exception ex) { Log.LogWarning($"补丁 {patchType.Name} 应用失败: {ex.Message}"); }
            }
            Log.LogInfo($"Harmony 补丁完成: {patched}/{PatchRegistry.PatchTypes.Length}");
        }
        catch (Exception ex)
        {
            Log.LogError("Harmony 补丁失败: " + ex);
        }

        try
        {
            var coreGo = new GameObject("PeakRecord_Core");
            // Keeps the recorder components alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(coreGo);
            coreGo.AddComponent<PeakRecorder>();
            coreGo.AddComponent<CursorKeeper>();
        }
        catch (Exception ex)
        {
            Log.LogError("初始化录制核心失败: " + ex);
        }

        try { SceneManager.sceneLoaded += OnSceneLoaded; } catch { }

        StartCoroutine(InitializeLater());
    }

    // 自动回放状态:启动参数 --peakrecord "<回放文件>" 指定, 进入游戏后自动打开并回放该文件。
    private static string? _pendingReplayPath;

    private IEnumerator AutoReplayFromCommandLine()
    {
        string? path = _pendingReplayPath;
        if (string.IsNullOrEmpty(path)) yield break;
        // 等到回到主菜单(Title)且没有在录制, 才打开并回放; 登山中直接回放会与游戏/录制互相打架
        float deadline = Time.realtimeSinceStartup + 120f;
        bool ready = false;
        // Polls every 0.5 seconds of real time for up to 120 seconds. Ready requires the "Title"
        // scene and an existing recorder that is not recording, so a missing recorder keeps it
        // waiting.
        while (Time.realtimeSinceStartup < deadline)
        {
            try
            {
                if (SceneManager.GetActiveScene().name == "Title")
                {
                    var recCheck = PeakRecorder.Instance;
                    if (recCheck != null && !recCheck.IsRecording) { ready = true; break; }
                }
            }
            catch { }
            yield return new WaitForSecondsRealtime(0.5f);
        }
        if (!ready) { Log?.LogWarning($"[自动回放] 等待标题界面超时，未自动回放: {path}"); yield break; }
        // Real-time waits keep working even if the game's time scale is 0.
        yield return new WaitForSecondsRealtime(2f); // 等主菜单 UI、输入系统稳定
        // Checked again because the file may have been removed during the wait.
        if (!System.IO.File.Exists(path)) { Log?.LogWarning($"[自动回放] 待回放的记录已不存在: {path}"); yield break; }
        try
        {
            RecordUI.StartReplayFromPath(path);
            Log?.LogInfo($"[自动回放] 已自动打开记录: {path}");
        }
        catch (Exception ex) { Log?.LogError($"[自动回放] 自动回放失败: {ex}"); }
    }

    private IEnumerator InitializeLater()
    {
        // Yields one frame so that other objects created in Awake have started.
        yield return null;
        try
        {
            string[] pending = RecordJournal.ListRecoverable();
            if (pending.Length > 0)
                Log?.LogInfo($"发现 {pending.Length} 个未完成的录制文件(可直接回放/导出)。");
        }
        catch (Exception ex)
        {
            Log?.LogWarning($"检查未完成录制失败: {ex.Message}");
        }
        yield return null;
        RecordUI.Tick();
        // 启动自检:只在存在标记文件时运行(批处理测试用)
        yield return SelfTest();
        // Runs after SelfTest has finished, because the enumerators are yielded in order.
        yield return ReplaySelfTest();
    }

    private IEnumerator SelfTest()
    {
        string flag = Path.Combine(Paths.GameRootPath, "PeakRecord_selftest.txt");
        // Without the marker file in the game root, the UI self-test does nothing.
        if (!File.Exists(flag)) yield break;
        yield return new WaitForSecondsRealtime(10f);
        Log?.LogInfo("[SELFTEST] 开始界面自检");
        yield return null;
        try { RecordUI.OpenWindow(); }
        catch (Exception ex) { Log?.LogError("[SELFTEST] 打开菜单异常: " + ex); }
        yield return null;
        // Waits two frames so that the menu content exists before its rows are counted.
        yield return null;
        try
        {
            Log?.LogInfo($"[SELFTEST] 菜单已打开={RecordUI.WindowOpen}, 内容行数={RecordUI.ContentChildCount}, 文件数={RecordUI.ListFiles().Length}");
            RecordUI.CloseWindow();
        }
        catch (Exception ex) { Log?.LogError("[SELFTEST] 关闭菜单异常: " + ex); }

        // The extra diagnostics use a second marker named after the first with "_diag" appended.
        string diagFlag = flag + "_diag";
        if (File.Exists(diagFlag))
        {
            try
            {
                bool ok = RecordDiagnostics.RunRoundTripTest(out string report);
                Log?.LogInfo($"[SELFTEST] 记录格式往返自检: {(ok ? "通过" : "失败")}\n{report}");
                Log?.LogInfo($"[SELFTEST] 预制件检查: {RecordDiagnostics.CheckPrefabs()}");
            }
            catch (Exception ex) { Log?.LogError($"[SELFTEST] 往返自检异常: {ex}"); }

            try
            {
                string[] files = RecordUI.ListFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    var data = RecordPack.LoadAny(files[i], RecordSettings.PackPassword, out string err);
                    // A file that fails to load is logged and skipped, and the loop continues with
                    // the next file.
                    if (data == null) { Log?.LogWarning($"[SELFTEST] 读取失败 {Path.GetFileName(files[i])}: {err}"); continue; }
                    string diag = RecordDiagnostics.WriteReport(files[i], data);
                    Log?.LogInfo($"[SELFTEST] {Path.GetFileName(files[i])}: 轨迹={data.Tracks.Count}, 采样={data.SampleCount}, 事件={data.Events.Count}, 生成物={data.Spawns.Count}, 快照={data.ItemSnapshots.Count}, 报告={Path.GetFileName(diag)}");
                }
            }
            catch (Exception ex) { Log?.LogError($"[SELFTEST] 诊断异常: {ex}"); }
        }
        Log?.LogInfo("[SELFTEST] 结束");
    }

    // 启动自检之后:若存在 ..._replay 标记,用 ListFiles() 第一个文件回放,约 45 秒后截诊断。
    private IEnumerator ReplaySelfTest()
    {
        string replayFlag = Path.Combine(Paths.GameRootPath, "PeakRecord_selftest.txt_replay");
        // This marker is checked on its own, so the replay test can run even when the main marker
        // is absent. It then takes roughly 20 + 45 + 3 seconds.
        if (!File.Exists(replayFlag)) yield break;
        yield return new WaitForSecondsRealtime(20f);
        RecordData? data = null;
        try
        {
            string[] files = RecordUI.ListFiles();
            if (files.Length > 0)
            {
                data = RecordPack.LoadAny(files[0], RecordSettings.PackPassword, out string err);
                Log?.LogInfo("[SELFTEST] 自动回放 " + Path.GetFileName(files[0]) + ": " + (data == null ? err : "已读取"));
            }
            else Log?.LogWarning("[SELFTEST] 没有可回放的记录文件。");
        }
        catch (Exception ex) { Log?.LogError("[SELFTEST] 读取记录失败: " + ex); }
        // Nothing to replay, so the test ends without touching the game state.
        if (data == null) yield break;
        try { ReplayEngine.StartFromMenu(data, 0f); }
        catch (Exception ex) { Log?.LogError("[SELFTEST] 启动回放失败: " + ex); }
        yield return new WaitForSecondsRealtime(45f);
        try { ReplayEngine.Instance?.LogDiagnostics(); } catch (Exception ex) { Log?.LogWarning("[SELFTEST] 回放诊断失败: " + ex.Message); }
        yield return new WaitForSecondsRealtime(3f);
        try { ReplayCameraController.ExitToTitle(); } catch { }
        Log?.LogInfo("[SELFTEST] 回放自检结束");
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        try { RecordUI.NotifySceneChanged(); }
        catch (Exception ex) { Log?.LogWarning($"场景切换处理失败: {ex.Message}"); }
    }

    private void Update()
    {
        try
        {
            // Runs first, so replay enter and exit handling for this frame happens before the
            // other ticks.
            ModIsolation.Tick();
            RecordPerfMonitor.Tick();
            ReplayEngine.EnsureTimeSettingsRestored();
            RecordUI.Tick();
            Identify.Tick();
            RecordUI.TickPendingExport();

            // While a text field is being edited, the ticks above still run but the menu key is
            // not read, so typing that key does not toggle the window.
            if (RecordUI.IsEditingText) return;

            KeyCode key = RecordSettings.MenuKeyValue;
            // KeyCode.None turns the hotkey off.
            if (key != KeyCode.None && Input.GetKeyDown(key))
                RecordUI.ToggleWindow();
        }
        catch (Exception ex)
        {
            // An exception here skips the remaining ticks for this frame only.
            Log?.LogWarning($"Update 异常: {ex.Message}");
        }
    }

    private static float _lastKeyCheck;

    private void OnApplicationQuit()
    {
        // Exceptions are swallowed so that quitting is not interrupted.
        try { PeakRecorder.FinalizeAndExport(); } catch { }
    }

    /// <summary>
    /// 插件销毁时的最后兜底: 取消场景事件订阅, 并对录制中的回合停止录制后导出, 避免丢回合。
    /// </summary>
    private void OnDestroy()
    {
        // Unsubscribes so the destroyed plugin is no longer called on scene loads.
        try { SceneManager.sceneLoaded -= OnSceneLoaded; } catch { }
        try
        {
            var recorder = PeakRecorder.Instance;
            if (recorder != null && recorder.IsRecording)
            {
                // Stopped before exporting so the exported data ends at this point.
                recorder.StopRecording();
                RecordUI.Export(recorder.Data);
            }
        }
        catch { }
    }
}
