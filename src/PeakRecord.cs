/*
 * Harmony patches on game methods start and stop recording and feed voice audio, item use and
 * campfire events to the recorder. While PeakRecorder.ReplayActive is set, they keep playback from
 * acting like a live game: no saves or end screens, no local character spawns, no native pause
 * menu, modals or interaction checks, and muted procedural fall sounds. Prefixes return true to
 * run the original and false to skip it. Most wrap their work so that an exception either lets the
 * original run or is swallowed. Two patches temporarily swap the static Character.localCharacter
 * and restore it afterwards, so game code that reads it acts on the watched or recorded character.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Peak.Afflictions;
using Steamworks;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.UI;
using Zorro.UI.Modal;


namespace PeakRecord
{
    // 黑屏保险: 本机角色坐标非有限时跳过原版 Update, 不把非法坐标写入全局 PlayerPos。
    // 同时每帧驱动 mod 隔离与回放镜头的隐藏身体逻辑。
    [HarmonyPatch(typeof(PlayerShaderParams), nameof(PlayerShaderParams.Update))]
    internal static class Patch_PlayerShaderParamsUpdate
    {
        /// <summary>
        /// Makes the bad-position warning log only once per process; the check itself still runs
        /// every frame.
        /// </summary>
        private static bool _warned;

        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Enter and Leave bracket the whole prefix, including ModIsolation.Tick and the
            // hide-body update, and the finally block records the time on every return path.
            long probeStart = PerfProbe.Enter();
            try
            {
                ModIsolation.Tick();
                ReplayCameraController.UpdateHideTheBody();
                var character = Character.localCharacter;
                if (character == null) return true; // 没有本机角色时照常走原版路径
                Vector3 c = character.Center;
                // Rejects NaN, infinity, or a squared distance above 1e10 (about 100,000 units
                // from the origin); returning false skips the original Update for this frame only.
                if (float.IsNaN(c.x) || float.IsNaN(c.y) || float.IsNaN(c.z) ||
                    float.IsInfinity(c.x) || float.IsInfinity(c.y) || float.IsInfinity(c.z) || c.sqrMagnitude > 1e10f)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        Plugin.Log?.LogWarning(string.Format("黑屏保险: 本机角色坐标非有限({0:F1}), 已跳过写入全局 PlayerPos —— 避免整屏黑。", c));
                    }
                    return false;
                }
                return true;
            }
            catch
            {
                // 异常情况: 放行原版, 防止黑屏
                return true;
            }
            finally { PerfProbe.Leave(PerfProbe.OurFrameHook, probeStart); }
        }
    }
    // ---- 开始录制(兜底) ----
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRun))]
    internal static class Patch_RunManagerStartRun
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (!RecordSettings.RecordingEnabled) return;
                // 回放中观察用户可能开局/重启 run —— 那不应当成录制来开
                if (PeakRecorder.ReplayActive) { Plugin.Log?.LogInfo("回放中: 忽略 RunManager.StartRun 的开录请求。"); return; }
                var rec = PeakRecorder.Instance;
                if (rec == null) return;
                // InitializeMap normally starts recording first; here a second start is skipped
                // while one is running, so StartRun only starts a recording that is not already
                // active.
                if (rec.IsRecording) { Plugin.Log?.LogInfo("RunManager.StartRun: 录制已在运行(关卡初始化时已开录)。"); return; }
                rec.StartRecording();
            }
            catch (Exception e) { Plugin.Log?.LogWarning("StartRun 补丁异常: " + e.Message); }
        }
    }

    // ---- 关卡初始化时开录 ----
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
    internal static class Patch_MapHandlerInitializeMap
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // 作为主机回放时, 关卡载入后标记初始生成点已完成
                if (PeakRecorder.ReplayActive && RecordSettings.ReplayAsHost) ReplayGuards.MarkInitialSpawnersDone();
                // 把本局地图种子打进日志
                ReplayGuards.LogMapSeed(PeakRecorder.ReplayActive ? "回放" : "录制");
                // This call also runs during replay; this postfix does not check ReplayActive
                // before making it.
                PeakRecorder.Instance?.StartRecordingAtLevelInit();
            }
            catch (Exception e) { Plugin.Log?.LogWarning("InitializeMap 补丁异常: " + e.Message); }
        }
    }

    // ---- 回放中永远不保存/不删除游戏存档 ----
    // SaveNow / DestroySaveData 在回放期间拦截;
    // GUIManager.Quicksave 只是屏幕提示, 一并吞掉以免误导玩家。
    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.SaveNow))]
    internal static class Patch_ReplaySkipQuicksaveSave
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Returning !ReplayActive skips the original save only during replay; if reading the
            // flag throws, the save goes ahead.
            try { return !PeakRecorder.ReplayActive; } catch { return true; }
        }
    }
    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.DestroySaveData))]
    internal static class Patch_ReplaySkipQuicksaveDestroy
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // The same rule as the save patch: deleting save data is skipped only during replay.
            try { return !PeakRecorder.ReplayActive; } catch { return true; }
        }
    }
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.Quicksave))]
    internal static class Patch_ReplaySkipQuicksaveToast
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // The quicksave on-screen notice is suppressed under the same replay condition.
            try { return !PeakRecorder.ReplayActive; } catch { return true; }
        }
    }

    // ---- 回放中拦截录制里的结局: 不打开游戏结束界面, 不加载结束场景 ----
    [HarmonyPatch(typeof(Character), "RPCEndGame")]
    internal static class Patch_ReplaySkipCharacterEndGame
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            try
            {
                if (!PeakRecorder.ReplayActive) return true;
                // The engine is notified before the original is skipped, so playback learns the
                // recorded run ended even though no end screen or end scene appears.
                ReplayEngine.NotifyRecordedRunEnded();
                Plugin.Log?.LogInfo("[回放] 拦截录制中的 RPCEndGame(不打开游戏结束界面/不加载结束场景)。");
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.EndGame))]
    internal static class Patch_RunManagerEndGame
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                var rec = PeakRecorder.Instance;
                if (rec != null && rec.IsRecording)
                {
                    // A raw Stopwatch timestamp is used so ElapsedMs can time StopRecording
                    // without allocating a Stopwatch.
                    long sw = Stopwatch.GetTimestamp();
                    Plugin.Log?.LogInfo("[结束体检] 1/3 EndGame 进入。");
                    // The RunEnded event is added before StopRecording so it is still captured in
                    // the recording.
                    rec.AddSimpleEvent(RecordEventType.RunEnded, "本局结束");
                    rec.StopRecording();
                    Plugin.Log?.LogInfo(string.Format("[结束体检] 2/3 停止录制 + 实时落盘收尾完成, 耗时 {0}ms。", ElapsedMs(sw)));
                    RecordUI.QueueExport(rec.Data);  // 自动封包排到后续帧执行
                    Plugin.Log?.LogInfo("[结束体检] 3/3 自动封包已排到后续帧执行(不阻塞结束演出)。");
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("EndGame 补丁异常: " + e.Message); }
        }

        /// <summary>
        /// Converts a tick difference to milliseconds; with a Frequency of 10,000,000, a difference
        /// of 25,000,000 ticks gives 2,500 ms.
        /// </summary>
        internal static long ElapsedMs(long sinceTimestamp)
        {
            return (long)((Stopwatch.GetTimestamp() - sinceTimestamp) * 1000.0 / Stopwatch.Frequency);
        }
    }

    // ---- ESC 暂停菜单里点"退出": 录制中则自动封包 ----
    internal static class PauseMenuPatchUtil
    {
        /// <summary>
        /// Drops a pending pause press on the local character's input; a missing character or input
        /// is silently ignored.
        /// </summary>
        internal static void ClearPauseKey()
        {
            try
            {
                var character = Character.localCharacter;
                if (character != null && character.input != null)
                    character.input.pauseWasPressed = false;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdatePaused))]
    internal static class Patch_GuiManagerUpdatePaused
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // 回放中不走游戏自己的 UpdatePaused, 只清掉暂停键。
            if (PeakRecorder.ReplayActive)
            {
                try { PauseMenuPatchUtil.ClearPauseKey(); } catch { }
                return false;
            }

            try
            {
                // The original UpdatePaused runs when the record window is closed, or when
                // ReplayView reports that the native pause menu is already open.
                if (!RecordUI.WindowOpen || ReplayView.IsNativePauseOpen)
                    return true;

                // 录制窗口打开时按 ESC 不穿透到游戏暂停图层, 保持原生暂停菜单关闭。
                PauseMenuPatchUtil.ClearPauseKey();
                return false;
            }
            catch
            {
                // A failure here falls back to the game's own pause handling.
                return true;
            }
        }
    }

    // 回放中原生暂停菜单一启用就关掉。
    [HarmonyPatch(typeof(PauseMenuHandler), nameof(PauseMenuHandler.OnEnable))]
    internal static class Patch_PauseMenuHandlerOnEnable
    {
        private static bool _logged;

        [HarmonyPrefix]
        private static bool Prefix(PauseMenuHandler __instance)
        {
            // Without replay or an instance, OnEnable runs normally; during replay the object is
            // deactivated and the original is skipped.
            if (__instance == null || !PeakRecorder.ReplayActive) return true;
            try
            {
                if (__instance.gameObject.activeSelf)
                    __instance.gameObject.SetActive(false);
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log?.LogInfo("[ESC] 回放中已阻止原生暂停菜单激活(ESC 只用于两次退出回放)。");
                }
            }
            catch { }
            return false;
        }
    }

    [HarmonyPatch(typeof(PauseMenuMainPage), nameof(PauseMenuMainPage.Quit))]
    internal static class Patch_PauseMenuQuit
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            try
            {
                // 回放中的 EXIT TO MAIN: 不落游戏存档, 直接回主界面
                if (PeakRecorder.ReplayActive)
                {
                    Plugin.Log?.LogInfo("回放中通过原生暂停菜单退出: 返回主菜单。");
                    // ExitToTitle replaces the original Quit during replay, so the game's own quit
                    // path, including any saving, does not run.
                    ReplayView.ExitToTitle();
                    return false;
                }
                var rec = PeakRecorder.Instance;
                if (rec != null && rec.IsRecording)
                {
                    Plugin.Log?.LogInfo("检测到录制中退出: 先自动封包, 再继续原生 Quit。");
                    // FinalizeAndExport finishes before true is returned, so the original Quit
                    // starts only after the export call; if the export throws, the error is logged
                    // and Quit still runs.
                    PeakRecorder.FinalizeAndExport();
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("暂停菜单 Quit 补丁异常: " + e.Message);
            }
            // 继续原生 Quit
            return true;
        }
    }


    /// <summary>
    /// The spawn RPC is private, so it is targeted by name; during replay it is always skipped, and
    /// the skip is logged only once.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSpawner), "RPC_NewPlayerSpawn")]
    internal static class Patch_ReplayBlockNewPlayerSpawn
    {
        private static bool _logged;
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!PeakRecorder.ReplayActive) return true;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log?.LogInfo("[回放] 已忽略录制里的 CharacterSpawner.RPC_NewPlayerSpawn —— 不为观察者生成本机角色。");
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.RPC_MiniRunPlayerSpawn))]
    internal static class Patch_ReplayBlockMiniRunSpawn
    {
        // 回放中不生成本机角色。
        [HarmonyPrefix] private static bool Prefix() { return !PeakRecorder.ReplayActive; }
    }

    [HarmonyPatch(typeof(CharacterSpawner), "RPC_ReconnectingPlayerSpawn")]
    internal static class Patch_ReplayBlockReconnectSpawn
    {
        // 回放中不为重连生成本机角色。
        [HarmonyPrefix] private static bool Prefix() { return !PeakRecorder.ReplayActive; }
    }

    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnMyPlayerCharacter))]
    internal static class Patch_ReplayBlockSpawnMyPlayerCharacter
    {
        private static bool _logged;

        [HarmonyPrefix]
        private static bool Prefix(ref Character __result)
        {
            if (!PeakRecorder.ReplayActive) return true;

            // 跳过原版并把结果清空: 回放期间不生成本机角色。
            __result = null;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log?.LogInfo("[回放] 已拦截 CharacterSpawner.SpawnMyPlayerCharacter —— 回放期间不生成任何本机角色。");
            }

            return false;
        }
    }

    // 录制窗口打开时, 让游戏把它当作挡住输入并显示鼠标的窗口。
    [HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
    internal static class Patch_GuiManagerUpdateWindowStatus
    {
        [HarmonyPostfix]
        private static void Postfix(GUIManager __instance)
        {
            try
            {
                // Runs after the game computes its window status and forces both flags on while
                // the record window is open; when it is closed, the game's values stand.
                if (__instance != null && RecordUI.WindowOpen)
                {
                    __instance.windowBlockingInput = true;
                    __instance.windowShowingCursor = true;
                }
            }
            catch { }
        }
    }

    // 回放中准星跟随正在观察的角色: 原版 UpdateReticle 期间临时把 localCharacter 与
    // GUIManager.character 换成观察目标, 结束后还原。
    [HarmonyPatch(typeof(GUIManager), "UpdateReticle")]
    internal static class Patch_GuiManagerUpdateReticle
    {
        /// <summary>
        /// When nothing is being watched, it only points GUIManager.character back at
        /// localCharacter and records no swap. Otherwise it saves both references in __state and
        /// marks Swapped, so Restore can undo the swap.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(GUIManager __instance, out ReticleState __state)
        {
            __state = default;
            try
            {
                if (__instance == null || !PeakRecorder.ReplayActive) return;
                var watched = ReplayView.Watched;
                if (ReplayView.Mode == default || watched == null)
                {
                    if (Character.localCharacter != null && __instance.character != Character.localCharacter)
                        __instance.character = Character.localCharacter;
                    return;
                }
                __state.Local = Character.localCharacter;
                __state.Gui = __instance.character;
                // Swapped is set before the assignments, so a throw partway through still lets the
                // catch's Restore put back both saved references.
                __state.Swapped = true;
                Character.localCharacter = watched;
                __instance.character = watched;
            }
            catch (Exception e)
            {
                Restore(__instance, __state);
                Plugin.Log?.LogWarning("准星观察目标切换失败: " + e.Message);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(GUIManager __instance, ReticleState __state)
        {
            Restore(__instance, __state);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(GUIManager __instance, ReticleState __state, Exception __exception)
        {
            // The finalizer also runs when the original throws; returning __exception rethrows it
            // unchanged after the references have been restored.
            Restore(__instance, __state);
            return __exception;
        }

        private static void Restore(GUIManager instance, ReticleState state)
        {
            if (!state.Swapped) return;
            // state is a by-value copy, so clearing Swapped here affects only this call, not the
            // copy passed to the other hook.
            state.Swapped = false;
            try
            {
                Character.localCharacter = state.Local;
                if (instance != null)
                    instance.character = state.Gui;
            }
            catch { }
        }

        /// <summary>
        /// Carries the pre-swap localCharacter and GUIManager.character from the prefix to the
        /// postfix and finalizer.
        /// </summary>
        private struct ReticleState
        {
            public bool Swapped;
            public Character Local;
            public Character Gui;
        }
    }

    // 回放中不做交互检测: 清空悬停/最佳交互目标并跳过原版。
    [HarmonyPatch(typeof(Interaction), "LateUpdate")]
    internal static class Patch_InteractionLateUpdate
    {
        [HarmonyPrefix]
        private static bool Prefix(Interaction __instance)
        {
            try
            {
                if (!PeakRecorder.ReplayActive || __instance == null) return true;
                // All three targets are cleared because the skipped original would otherwise leave
                // the last hover or best target set.
                __instance.currentHovered = null;
                __instance.bestInteractable = null;
                __instance.bestCharacter = null;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("回放交互拦截失败: " + e.Message);
                return true;
            }
        }
    }

    // ---- 回放中屏蔽游戏弹窗(离线提示等) ----
    [HarmonyPatch(typeof(Zorro.UI.Modal.Modal), "OpenModal")]
    internal static class Patch_ModalOpen
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Every OpenModal call is skipped during replay, not only offline notices, and each
            // one is logged.
            if (!PeakRecorder.ReplayActive) return true;
            Plugin.Log?.LogInfo("回放中: 已拦截一个游戏弹窗(离线提示等)。");
            return false;
        }
    }

    // ---- 语音录制: 远程玩家的语音 ----
    [HarmonyPatch(typeof(CharacterVoiceHandler), "OnAudioFilterRead")]
    internal static class Patch_VoiceOnAudioFilterRead
    {
        [HarmonyPostfix]
        private static void Postfix(CharacterVoiceHandler __instance, float[] data, int channels)
        {
            try
            {
                // Skipped when capture is off, when VoiceMode is its default value, or when there
                // is no buffer; local characters are excluded here because the mic patches below
                // feed local audio.
                if (!VoiceCapture.Enabled || RecordSettings.VoiceMode == default || data == null) return;
                var character = __instance.m_character;
                if (character == null || character.IsLocal) return;
                // Samples are keyed by the Photon owner's actor number and tagged with Unity's
                // current output sample rate.
                VoiceCapture.Feed(((Photon.Pun.MonoBehaviourPun)character).photonView.Owner.ActorNumber, data, channels, AudioSettings.outputSampleRate);
            }
            catch { }
        }
    }

    // ---- 语音录制: 本机麦克风(Unity 麦克风包装) ----
    [HarmonyPatch(typeof(Photon.Voice.Unity.MicWrapper), "Read")]
    internal static class Patch_LocalMicWrapperRead
    {
        [HarmonyPostfix]
        private static void Postfix(Photon.Voice.Unity.MicWrapper __instance, float[] buffer, bool __result)
        {
            // A false __result means Read produced no samples, so nothing is fed.
            if (!__result || __instance == null || buffer == null) return;
            try { VoiceCapture.FeedLocal(buffer, __instance.Channels, __instance.SamplingRate); } catch { }
        }
    }

    // ---- 语音录制: 本机麦克风(Windows 原生采集, 16 位 PCM) ----
    [HarmonyPatch(typeof(Photon.Voice.Windows.WindowsAudioInPusher), "push")]
    internal static class Patch_LocalMicPusherPush
    {
        [HarmonyPostfix]
        private static void Postfix(IntPtr buf, int lenBytes)
        {
            if (buf == IntPtr.Zero || lenBytes <= 0) return;
            try
            {
                // lenBytes counts bytes of 16-bit samples, so 640 bytes become 320 shorts; an odd
                // trailing byte is dropped by the integer division.
                int count = lenBytes / 2;
                short[] samples = new short[count];
                Marshal.Copy(buf, samples, 0, count);
                VoiceCapture.FeedLocalShort(samples, 16000);
            }
            catch { }
        }
    }

    // ---- 语音录制: 本机麦克风(音频滤波推送) ----
    [HarmonyPatch("Photon.Voice.Unity.MicWrapperPusherOnAudioFilterRead, PhotonVoice.API", "OnAudioFilterRead")]
    internal static class Patch_LocalMicWrapperPusherFilterRead
    {
        [HarmonyPrefix]
        private static void Prefix(float[] frame, int channels)
        {
            if (frame == null || frame.Length == 0) return;
            try { VoiceCapture.FeedLocal(frame, channels, AudioSettings.outputSampleRate); } catch { }
        }
    }

    // 回放中停用程序化落地音效。
    [HarmonyPatch(typeof(LandImpactAudio), "Update")]
    internal static class Patch_ReplayMuteLandImpactAudio
    {
        private static bool _logged;

        [HarmonyPrefix]
        private static bool Prefix(LandImpactAudio __instance)
        {
            // Each frame during replay, all three impact objects are deactivated and the original
            // Update is skipped.
            if (!PeakRecorder.ReplayActive) return true;
            try
            {
                if (__instance.impactHeavy != null) __instance.impactHeavy.SetActive(false);
                if (__instance.impactMedium != null) __instance.impactMedium.SetActive(false);
                if (__instance.impactSmall != null) __instance.impactSmall.SetActive(false);
            }
            catch { }
            if (!_logged)
            {
                _logged = true;
                Plugin.Log?.LogInfo("[回放] 已停用程序化落地/坠落音效（低帧率会放大每帧位移，导致落地音量失真）。");
            }
            return false;
        }
    }

    // 回放中静音程序化坠落风声。
    [HarmonyPatch(typeof(FallAudio), "Update")]
    internal static class Patch_ReplayMuteFallAudio
    {
        [HarmonyPrefix]
        private static bool Prefix(FallAudio __instance)
        {
            if (!PeakRecorder.ReplayActive) return true;
            try
            {
                // Volume is forced to zero and the original Update is skipped, so it cannot raise
                // the volume again.
                if (__instance.au != null) __instance.au.volume = 0f;
            }
            catch { }
            return false;
        }
    }

    // 回放中范围状态效果只加给"本机角色": 临时把 localCharacter 换成录制者本人的镜像角色, 结束后换回。
    [HarmonyPatch(typeof(Action_ApplyMassAffliction), "TryAddAfflictionToLocalCharacter")]
    internal static class Patch_ReplayMassAfflictionTarget
    {
        [HarmonyPrefix]
        private static void Prefix(out Character __state)
        {
            // __state stays null unless a swap actually happened; the finalizer restores only in
            // that case.
            __state = null;
            if (!PeakRecorder.ReplayActive) return;
            try
            {
                Character recorded = ReplayEngine.Instance?.GetRecordedLocalCharacter();
                // No swap is made when there is no recorded local character or it is already
                // localCharacter.
                if (recorded != null && Character.localCharacter != recorded)
                {
                    __state = Character.localCharacter;
                    Character.localCharacter = recorded;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs whether or not the original throws, so a swapped localCharacter is put back in
        /// either case.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(Character __state)
        {
            if (__state != null) { try { Character.localCharacter = __state; } catch { } }
        }
    }

    // 回放中按播放头推进远程镜像角色身上的状态时长, 到期移除, 否则刷新效果。
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.Update))]
    internal static class Patch_ReplayAfflictionLifetime
    {
        [HarmonyPostfix]
        private static void Postfix(CharacterAfflictions __instance)
        {
            if (!PeakRecorder.ReplayActive || __instance == null) return;
            Character afflicted = __instance.character;
            // Only remote mirror characters are advanced; local characters and views owned by this
            // client are left to the game.
            if (afflicted == null || afflicted.IsLocal) return; // 本机角色不是镜像体
            try { if (((Photon.Pun.MonoBehaviourPun)afflicted).photonView != null && ((Photon.Pun.MonoBehaviourPun)afflicted).photonView.IsMine) return; }
            catch { return; }
            ReplayEngine eng = ReplayEngine.Instance;
            // Durations advance only while the engine is active and playing.
            if (eng == null || !eng.Active || !eng.Playing) return;
            var list = __instance.afflictionList;
            if (list == null) return;

            // 角色当前不可见时, 清掉它身上的全部状态。
            if (!eng.IsActorVisible(afflicted))
            {
                try
                {
                    // Iterates backwards because RemoveAffliction shrinks the list during the
                    // loop.
                    for (int ai = list.Count - 1; ai >= 0; ai--)
                    {
                        Affliction gone = list[ai];
                        if (gone != null) __instance.RemoveAffliction(gone, true, false);
                    }
                }
                catch { }
            }

            // dt is how far the playhead moved since the last frame; a zero or negative value
            // leaves every duration unchanged.
            float dt = eng.PlayheadDeltaSeconds;
            if (dt <= 0f) return;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Affliction aff = list[i];
                if (aff == null) continue;
                // bonusTime is used up first: with a bonus of 0.5 s and dt of 0.2 s, the bonus
                // drops to 0.3 and timeElapsed stays the same. Once the bonus reaches zero or
                // below, timeElapsed advances instead.
                if (aff.bonusTime > 0f) aff.bonusTime -= dt;
                else { aff.timeElapsed += dt; }
                // An affliction is removed when its elapsed time reaches totalTime; otherwise its
                // effect is reapplied.
                if (aff.timeElapsed >= aff.totalTime)
                    __instance.RemoveAffliction(aff, true, false);
                else
                {
                    try { aff.UpdateEffect(); } catch { }
                }
            }
        }
    }

    // ---- 录制: 自动捕获喝药(Item.Consume)、点火/熄灭 ----
    [HarmonyPatch(typeof(Item), nameof(Item.Consume))]
    internal static class Patch_ItemConsume
    {
        [HarmonyPostfix]
        private static void Postfix(Item __instance)
        {
            try
            {
                var rec = PeakRecorder.Instance;
                if (rec == null || !rec.IsRecording || __instance == null) return;
                var ev = new RecordEvent();
                ev.Type = RecordEventType.ItemConsumed;
                // Milliseconds since the session started, clamped at 0; for example, network time
                // 10,500, offset 0 and session start 10,000 give 500.
                ev.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + rec.TimeOffsetMs - rec.SessionStartServerMs);
                ev.ItemId = __instance.itemID;
                ev.Actor = PeakRecorder.ActorToSbyte(__instance.trueHolderCharacter);
                ev.ItemGuid = __instance.data != null ? __instance.data.guid : Guid.Empty;
                // The remaining uses are clamped to the 0..65535 range of the ushort Value field.
                ev.Value = (ushort)Mathf.Clamp(PeakRecorder.GetItemUses(__instance), 0, 65535);
                ev.Position = __instance.transform.position;
                // The event is queued with a 0.2 cooldown per actor and ItemConsumed type instead
                // of being added directly.
                rec.QueueCooldown(ev.Actor, RecordEventType.ItemConsumed, 0.2f, ev);
            }
            catch { }
        }
    }

    // 游戏篝火点火 / 熄灭 RPC -- 火焰/灯光/声音/烟雾靠这两个触发, Update 轮询抓不到。
    [HarmonyPatch(typeof(Campfire), nameof(Campfire.Light_Rpc))]
    internal static class Patch_CampfireLight
    {
        // 录制中记下篝火状态; 记下了或未在录制时, 通知回放引擎篝火已点燃
        [HarmonyPostfix]
        private static void Postfix(Campfire __instance)
        {
            try
            {
                var rec = PeakRecorder.Instance;
                if ((rec != null && rec.OnCampfireState(__instance, true)) || rec == null || !rec.IsRecording)
                    ReplayEngine.Instance?.OnCampfireLit();
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Campfire), nameof(Campfire.Extinguish_Rpc))]
    internal static class Patch_CampfireExtinguish
    {
        [HarmonyPostfix]
        private static void Postfix(Campfire __instance)
        {
            // Extinguishing only reports the unlit state to the recorder; unlike lighting, it does
            // not notify the replay engine.
            try { PeakRecorder.Instance?.OnCampfireState(__instance, false); } catch { }
        }
    }
}
