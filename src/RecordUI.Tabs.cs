/*
 * Builds the rows of several tabs of the mod's menu window: the recording file browser, voice
 * playback controls, two settings pages, the current replay's file info and the key bindings. Each
 * Build…Tab method only appends rows through shared helpers; AddPagerRow shows the pattern, where
 * a closure is queued in _rowBuilders and the actual GameObject is made later and parented to
 * _content. Every handler changes static state (_selectedPath, _page, _showUnfinished,
 * _pendingDelete) or a RecordSettings value, then usually calls RebuildWindow so the tab is built
 * again from that state. The voice and replay-info tabs read ReplayEngine.Instance and show only a
 * placeholder when no replay is active with data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakRecord;

public static partial class RecordUI
{
    /// <summary>
    /// Drops a marker at the current moment of an active recording. When there is no recorder or it
    /// is not recording, it shows a status and rebuilds the window so the buttons match the real
    /// recorder state. AddMarker is given an empty label, and any exception it throws becomes a
    /// status message instead of escaping the UI callback.
    /// </summary>
    private static void AddRecordingMarker()
    {
        PeakRecorder recorder = PeakRecorder.Instance;
        if (recorder == null || !recorder.IsRecording)
        {
            SetStatus(Loc.T("Not Recording"));
            RebuildWindow();
            return;
        }

        try
        {
            recorder.AddMarker(string.Empty);
            SetStatus("已在当前时刻打标记。");
        }
        catch (Exception ex)
        {
            SetStatus("打标记失败: " + ex.Message);
        }
    }

    /// <summary>
    /// A selection counts only while the path is non-empty and still exists on disk; an exception
    /// from File.Exists is treated as "not selected" so a bad path cannot break building the tab.
    /// </summary>
    private static bool HasSelectedFile()
    {
        if (string.IsNullOrEmpty(_selectedPath)) return false;
        try { return File.Exists(_selectedPath); }
        catch { return false; }
    }

    private static void BuildFilesTab()
    {
        // The second output of CollectFiles is not needed here and is discarded.
        string[] files = CollectFiles(out _);

        AddHeader("记录文件");
        AddInfo($"目录: {OutputDirectory}");
        AddActionRow(string.Empty, Loc.T("Refresh List"), () =>
        {
            SetStatus("已刷新文件列表。");
            RebuildWindow();
        });
        AddActionRow(string.Empty, Loc.T("Merge All Files"), () => MergeAll());
        AddToggleRow("同时显示未完成的录制(.part)", _showUnfinished, value =>
        {
            _showUnfinished = value;
            _page = 0;
            RebuildWindow();
        });

        // HasSelectedFile is evaluated once so every action row below agrees on the same answer
        // during this build.
        bool hasSelected = HasSelectedFile();
        if (hasSelected)
        {
            AddActionRow(string.Empty, Loc.T("Verify Selected File"), () => VerifySelected());
            AddActionRow(string.Empty, Loc.T("Replay Selected File"), () => ReplaySelected());
        }
        // Exporting to a pack is offered only for journal files, which RecordPack.IsJournalFile
        // detects from the selected path.
        if (hasSelected && RecordPack.IsJournalFile(_selectedPath))
        {
            AddActionRow(string.Empty, "把选中的未完成记录打包成 .peakrec", () => ExportSelectedFile());
        }
        if (hasSelected)
        {
            // Delete is a two-click action: the first click is expected to store the path in
            // _pendingDelete, and the rebuilt row then shows the confirm label. The confirming
            // value is captured when the row is built, so the click uses the state shown on
            // screen.
            bool confirming = _pendingDelete == _selectedPath;
            AddActionRow(string.Empty, confirming ? "再点一次确认删除（不可恢复）" : Loc.T("Delete Selected Recording File"),
                () => DeleteSelected(confirming));
        }
        if (hasSelected)
        {
            AddInfo(DescribeFile(_selectedPath));
            AddSelectedBuildMatch(_selectedPath);
        }
        else if (string.IsNullOrEmpty(_selectedPath))
        {
            AddInfo("尚未选择文件。在下方列表点击一条记录后，这里会出现「校验」与「回放」按钮。");
        }
        else
        {
            AddInfo("选中的文件已不存在（可能已删除或移动），请在下方列表重新选择: " + _selectedPath);
        }

        // pageCount is at least 1, so the clamp below stays valid with zero files. With 23 files
        // and a PageSize of 10, CeilToInt(2.3) gives 3 pages, and page 2 starts at index 20.
        int pageCount = Mathf.Max(1, Mathf.CeilToInt(files.Length / (float)PageSize));
        // Clamping repairs a _page that is out of range after files were deleted, the unfinished
        // filter was toggled, or "next" was clicked on the last page.
        _page = Mathf.Clamp(_page, 0, pageCount - 1);
        int first = _page * PageSize;

        if (files.Length == 0)
        {
            AddInfo("目录内没有记录文件。");
        }

        // Both bounds are needed: the last page can be partial, so with 23 files and page 2 only
        // indices 20 to 22 are listed.
        for (int i = first; i < files.Length && i < first + PageSize; i++)
        {
            // path is declared inside the loop body, so each button's closure captures its own
            // file rather than the last one.
            string path = files[i];
            bool selected = path == _selectedPath;
            string prefix = selected ? "[已选] " : "       ";
            Color color = selected ? new Color(0.16f, 0.30f, 0.45f, 1f) : DefaultButtonColor;
            string label = $"{prefix}{Path.GetFileName(path)}      {DescribeShort(path)}";
            FullButtonRow(label, color, () =>
            {
                _selectedPath = path;
                SetStatus($"已选择: {Path.GetFileName(path)}");
                RebuildWindow();
            });
        }

        // The pager row is only added when the list needs more than one page.
        if (files.Length > PageSize)
        {
            AddPagerRow(_page, pageCount, files.Length);
        }
    }

    /// <summary>
    /// Queues a closure that builds the pager row later. The label uses the page, pageCount and
    /// total values captured now, while the buttons read and change the live _page.
    /// </summary>
    private static void AddPagerRow(int page, int pageCount, int total)
    {
        _rowBuilders.Add(() =>
        {
            GameObject row = NewRect("Pager", null);
            LayoutElement layout = row.AddComponent<LayoutElement>();
            layout.minHeight = RowHeight; layout.preferredHeight = RowHeight; layout.flexibleHeight = 0f;
            AddImage(row, new Color(0.13f, 0.13f, 0.15f, 0.92f));
            RectTransform area = row.GetComponent<RectTransform>();
            // The three areas use anchors 0–0.32, 0.33–0.67 and 0.68–1, leaving a small horizontal
            // gap between the buttons and the label.
            RectTransform leftArea = CreateArea(area, 0f, 0.32f, 0f);
            RectTransform centerArea = CreateArea(area, 0.33f, 0.67f, 0f);
            RectTransform rightArea = CreateArea(area, 0.68f, 1f, 0f);
            // "Previous" stops at page 0. "Next" increments with no upper limit; the clamp in
            // BuildFilesTab keeps the next build on the last page.
            MakeButton(leftArea, "上一页", DefaultButtonColor, () => { _page = Mathf.Max(0, _page - 1); RebuildWindow(); }, true);
            TMP_Text text = AddText(centerArea.gameObject, $"第 {page + 1} / {pageCount} 页 (共 {total} 个)", 20f, TextAnchor.MiddleCenter);
            SetStretch(text.rectTransform, 4f, 4f, 4f, 4f);
            text.color = new Color(0.9f, 0.9f, 0.7f, 1f);
            text.enableWordWrapping = false;
            MakeButton(rightArea, "下一页", DefaultButtonColor, () => { _page++; RebuildWindow(); }, true);
            // The row is only attached when the content container exists.
            if (_content != null) row.transform.SetParent(_content, false);
        });
    }

    /// <summary>
    /// The global voice settings are always listed. Per-player rows appear only while a replay is
    /// active with loaded data.
    /// </summary>
    private static void BuildVoiceTab()
    {
        AddHeader(Loc.T("Voice Playback"));
        AddInfo("这里控制回放时的语音：可单独调节每位玩家的音量、静音某人，或关闭空间音（距离/物理遮挡）。总音量直接写入游戏自己的 Voices Volume，增益只用于回放音源（两者可叠加）。");
        AddToggleRow("全局播放语音", RecordSettings.VoicePlaybackEnabled, RecordSettings.SetVoicePlayback);
        AddToggleRow("空间音（距离/遮挡）", RecordSettings.VoiceSpatialEnabled, RecordSettings.SetVoiceSpatial);
        // The percentage sliders show the stored 0–1 fraction times 100 and divide by 100 on
        // change, so 75 on screen stores 0.75. Gain is stored as is, within 1 to 3.
        AddNumberRow(Loc.T("Voice Master Volume (game)"), GetGameVoiceVolume() * 100f, 0f, 100f, 5f, "%", value => SetGameVoiceVolume(value / 100f));
        AddNumberRow(Loc.T("Replay Voice Volume"), RecordSettings.VoiceMasterVolume * 100f, 0f, 100f, 5f, "%", value => RecordSettings.SetVoiceMasterVolume(value / 100f));
        AddNumberRow(Loc.T("Voice Gain (max 3x)"), RecordSettings.VoiceGain, 1f, 3f, 0.1f, "x", RecordSettings.SetVoiceGain);
        AddNumberRow(Loc.T("Replay SFX Volume (game)"), RecordSettings.ReplaySfxVolume * 100f, 0f, 100f, 5f, "%", value => RecordSettings.SetReplaySfxVolume(value / 100f));
        AddInfo("总音量会同步修改游戏音频设置里的 Voices Volume（游戏原生菜单里也会看到变化）。回放语音音量是**只在回放内生效**的主音量，与增益相乘；增益 1x–3x 适合录音音量偏小的记录。回放音效音量直接写游戏的 SFX Volume，退出回放时自动还原成进入前的值。关闭空间音后，所有语音按 2D 播放（spatialBlend = 0），不会随距离或遮挡变小。");

        ReplayEngine engine = ReplayEngine.Instance;
        if (engine == null || !engine.Active || engine.Data == null)
        {
            AddInfo("当前没有正在回放的记录。进入回放后，这里会列出每位玩家的音量与静音开关。");
            return;
        }

        RecordData data = engine.Data;
        AddHeader("当前回放");
        AddInfo(engine.DescribeVoiceStatus());
        // Without a roster, the player count falls back to the number of replay avatars.
        int rosterCount = data.Roster != null ? data.Roster.Count : engine.Avatars.Count;
        AddInfo($"本记录共 {data.Voice.Count} 段语音，{rosterCount} 名玩家。");
        string userIdSummary = DescribeVoiceUserIds(data);
        if (!string.IsNullOrEmpty(userIdSummary))
        {
            AddInfo($"UserID: {userIdSummary}");
        }

        // Per-player rows come from the union of roster actors and avatar actors. An empty union
        // ends the tab early.
        List<int> actors = CollectVoiceActors(data, engine);
        if (actors.Count == 0)
        {
            AddInfo("这条记录没有可控制的玩家（名册与替身都为空）。");
            return;
        }
        if (data.Roster == null || data.Roster.Count == 0)
        {
            AddInfo("记录里没有玩家名册（旧格式），下面按替身 actor 列出。");
        }

        AddHeader("玩家音量");
        for (int i = 0; i < actors.Count; i++)
        {
            int actor = actors[i];
            string name = ResolveVoiceName(data, actor);
            bool muted = engine.IsVoiceMuted(actor);
            // A muted player's slider shows 0, while restore keeps the volume from before muting
            // so unmuting can bring it back.
            float volume = muted ? 0f : engine.GetVoiceVolume(actor);
            float restore = muted ? engine.GetVoicePreMuteVolume(actor) : volume;
            AddNumberRow((muted ? "🔇 " : string.Empty) + $"{name} · 玩家 {actor}", volume, 0f, 1f, 0.1f, string.Empty, value =>
            {
                engine.SetVoiceVolume(actor, value);
                // Dragging the slider to 0 (at most 0.001) mutes the player, and any higher value
                // unmutes them. This keeps the slider and the mute toggle consistent.
                engine.SetVoiceMuted(actor, value <= 0.001f);
            });
            AddToggleRow($"{name} · 静音", muted, value =>
            {
                engine.SetVoiceMuted(actor, value);
                // Unmuting restores the pre-mute volume captured when the row was built, or full
                // volume 1 when that value is effectively zero, so a player is never unmuted at
                // silence.
                if (!value) engine.SetVoiceVolume(actor, restore > 0.001f ? restore : 1f);
                // Rebuilding refreshes the slider value and the mute icon in the label.
                RebuildWindow();
            });
        }
    }

    /// <summary>
    /// Reads the game's own voice volume setting, clamped to 0–1. A missing setting or any
    /// exception yields 1, so the slider shows 100%.
    /// </summary>
    private static float GetGameVoiceVolume()
    {
        try
        {
            VoiceVolumeSetting setting = GameHandler.Instance.SettingsHandler.GetSetting<VoiceVolumeSetting>();
            return setting != null ? Mathf.Clamp01(setting.Value) : 1f;
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// Writes the clamped volume to the game's voice setting and logs a warning on failure.
    /// RefreshVoiceMix runs in both cases, so an active replay re-applies its voice mix either way.
    /// </summary>
    private static void SetGameVoiceVolume(float volume)
    {
        try
        {
            VoiceVolumeSetting setting = GameHandler.Instance.SettingsHandler.GetSetting<VoiceVolumeSetting>();
            setting?.SetValue(Mathf.Clamp01(volume), GameHandler.Instance.SettingsHandler, false);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("设置游戏语音总音量失败: " + ex.Message);
        }

        ReplayEngine.Instance?.RefreshVoiceMix();
    }

    /// <summary>
    /// Roster actors come first, in roster order, then any avatar actors not yet listed. Duplicates
    /// and actor numbers of 0 or below are skipped. An exception is swallowed and the actors
    /// gathered so far are returned.
    /// </summary>
    private static List<int> CollectVoiceActors(RecordData data, ReplayEngine engine)
    {
        List<int> actors = new List<int>();
        try
        {
            if (data != null && data.Roster != null)
            {
                for (int i = 0; i < data.Roster.Actors.Count; i++)
                {
                    int actor = data.Roster.Actors[i];
                    if (actor > 0 && !actors.Contains(actor)) actors.Add(actor);
                }
            }
            if (engine != null)
            {
                IReadOnlyList<ReplayAvatar> avatars = engine.Avatars;
                for (int i = 0; i < avatars.Count; i++)
                {
                    int actor = avatars[i].Actor;
                    if (actor > 0 && !actors.Contains(actor)) actors.Add(actor);
                }
            }
        }
        catch
        {
        }
        return actors;
    }

    /// <summary>
    /// Names, Actors and UserIds are read as parallel lists by index. A missing user id becomes an
    /// empty string before PlayerNameResolver.Resolve is called. An empty result, an unknown actor
    /// or an exception falls back to a label with the actor number.
    /// </summary>
    private static string ResolveVoiceName(RecordData data, int actor)
    {
        try
        {
            if (data != null && data.Roster != null)
            {
                int index = data.Roster.Actors.IndexOf(actor);
                if (index >= 0 && index < data.Roster.Names.Count)
                {
                    string name = data.Roster.Names[index];
                    name = PlayerNameResolver.Resolve(
                        index < data.Roster.UserIds.Count ? data.Roster.UserIds[index] : string.Empty,
                        name,
                        actor);
                    if (!string.IsNullOrEmpty(name)) return name;
                }
            }
        }
        catch
        {
        }
        return "玩家 " + actor;
    }

    /// <summary>
    /// Lists the actor-to-user-id pairs for display, joined with two spaces. Only indices that
    /// exist in both Actors and UserIds are read. Empty ids and "0" are skipped, and ids longer
    /// than 8 characters are cut, so "abcdefghij" becomes "abcdefgh…".
    /// </summary>
    private static string DescribeVoiceUserIds(RecordData data)
    {
        if (data == null || data.Roster == null || data.Roster.UserIds.Count == 0) return string.Empty;
        StringBuilder sb = new StringBuilder();
        int count = Mathf.Min(data.Roster.Actors.Count, data.Roster.UserIds.Count);
        for (int i = 0; i < count; i++)
        {
            string userId = data.Roster.UserIds[i];
            if (string.IsNullOrEmpty(userId) || userId == "0") continue;
            if (userId.Length > 8) userId = userId.Substring(0, 8) + "…";
            if (sb.Length > 0) sb.Append("  ");
            sb.Append("玩家 ").Append(data.Roster.Actors[i]).Append("=").Append(userId);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Shows part of the rows of BuildSettingsTab with identical bindings, so both pages edit the
    /// same RecordSettings values.
    /// </summary>
    private static void BuildReplaySafeSettingsTab()
    {
        AddHeader("回放跳转优化");
        // The mode string maps "on" to 2 and "auto" to 1. Any other value shows as 0, which writes
        // back "off".
        AddChoiceRow("观察流抽样", new List<string> { "关闭（全量推流）", "自动（4 人以上）", "总是开启" },
            RecordSettings.ViewSamplingMode == "on" ? 2 : RecordSettings.ViewSamplingMode == "auto" ? 1 : 0,
            index => RecordSettings.SetViewSamplingMode(index == 2 ? "on" : index == 1 ? "auto" : "off"));
        // The helper pairs (index from value, value from index) must stay in the same order as the
        // label lists next to them. Otherwise the shown choice and the stored value drift apart.
        AddChoiceRow("抽样强度", new List<string> { "轻（1/5）", "中（1/10）", "重（1/20）", "极重（1/40）" }, ViewSamplingEveryIndex(),
            index => RecordSettings.SetViewSamplingEvery(ViewSamplingEveryFromIndex(index)));
        AddHeader("跳转步长与状态提示");
        AddChoiceRow("快退/快进步长", new List<string> { "2 秒", "5 秒", "10 秒", "30 秒", "60 秒" }, SeekStepIndex(RecordSettings.SeekStepSeconds),
            index => RecordSettings.SetSeekStepSeconds(SeekStepFromIndex(index)));
        AddChoiceRow("按住 Shift 时的步长", new List<string> { "10 秒", "30 秒", "60 秒", "120 秒", "300 秒" }, SeekStepFastIndex(RecordSettings.SeekStepFastSeconds),
            index => RecordSettings.SetSeekStepFastSeconds(SeekStepFastFromIndex(index)));
        AddChoiceRow("状态不一致提示阈值", new List<string> { "关闭提示", "10 条", "30 条（默认）", "100 条", "300 条" }, MismatchThresholdIndex(RecordSettings.StateMismatchThreshold),
            index => RecordSettings.SetStateMismatchThreshold(MismatchThresholdFromIndex(index)));
        AddHeader("回放渲染优化");
        AddToggleRow("DynamicBone 距离禁用", RecordSettings.DynamicBoneCull, RecordSettings.SetDynamicBoneCull);
        AddToggleRow("替身布娃娃降频", RecordSettings.ReplayRagdollLod, RecordSettings.SetReplayRagdollLod);
        AddToggleRow("替身布娃娃转 kinematic（默认关）", RecordSettings.RagdollKinematic, RecordSettings.SetRagdollKinematic);
        AddHeader("界面");
        AddToggleRow(Loc.T("Show HUD During Replay"), RecordSettings.HudVisible, RecordSettings.SetHudVisible);
        AddToggleRow(Loc.T("Draw Player Trails During Replay"), RecordSettings.TrajectoryEnabled, RecordSettings.SetTrajectory);
        AddToggleRow(Loc.T("Right + Left Mouse Drag HUD"), RecordSettings.HudAdjustEnabled, RecordSettings.SetHudAdjustEnabled);
        AddActionRow(string.Empty, Loc.T("Reset HUD Position"), () => { RecordSettings.ResetHudLayout(); SetStatus("HUD 位置已重置为默认值。"); });
        AddHeader(Loc.T("Logging"));
        AddChoiceRow(Loc.T("Log Output (PeakRecord only)"), RecordSettings.LogLevelChoices, RecordSettings.LogLevelValue,
            index => RecordSettings.SetLogLevel(index));
    }

    private static void BuildSettingsTab()
    {
        AddHeader(Loc.T("Packing"));
        AddTextRow("打包密码 (留空则不加密)", RecordSettings.PackPassword, RecordSettings.SetPassword);
        // Both enums are converted through byte, so the choice index must match the enum's numeric
        // values.
        AddChoiceRow(Loc.T("Compression Level (higher = smaller, slower)"), RecordSettings.CompressionModeChoices, (byte)RecordSettings.CompressionModeValue,
            index => RecordSettings.SetCompressionMode((PackCompressionMode)(byte)index));
        AddChoiceRow(Loc.T("Compression Algorithm"), RecordSettings.CompressionAlgorithmChoices, (byte)RecordSettings.CompressionAlgorithmValue,
            index => RecordSettings.SetCompressionAlgorithm((PackCompressionAlgorithm)(byte)index));
        AddHeader("录制性能");
        AddToggleRow("大人数观察流降采样（4 人以上）", RecordSettings.ObservationPerfEnabled, RecordSettings.SetObservationPerf);
        AddHeader("回放跳转优化");
        AddChoiceRow("观察流抽样",
            new List<string> { "关闭（全量推流）", "自动（4 人以上）", "总是开启" },
            RecordSettings.ViewSamplingMode == "on" ? 2 : RecordSettings.ViewSamplingMode == "auto" ? 1 : 0,
            index => RecordSettings.SetViewSamplingMode(index == 2 ? "on" : index == 1 ? "auto" : "off"));
        AddChoiceRow("抽样强度",
            new List<string> { "轻（1/5）", "中（1/10）", "重（1/20）", "极重（1/40）" },
            ViewSamplingEveryIndex(),
            index => RecordSettings.SetViewSamplingEvery(ViewSamplingEveryFromIndex(index)));
        AddHeader("跳转步长与状态提示");
        AddChoiceRow("快退/快进步长",
            new List<string> { "2 秒", "5 秒", "10 秒", "30 秒", "60 秒" },
            SeekStepIndex(RecordSettings.SeekStepSeconds),
            index => RecordSettings.SetSeekStepSeconds(SeekStepFromIndex(index)));
        AddChoiceRow("按住 Shift 时的步长",
            new List<string> { "10 秒", "30 秒", "60 秒", "120 秒", "300 秒" },
            SeekStepFastIndex(RecordSettings.SeekStepFastSeconds),
            index => RecordSettings.SetSeekStepFastSeconds(SeekStepFastFromIndex(index)));
        AddChoiceRow("状态不一致提示阈值",
            new List<string> { "关闭提示", "10 条", "30 条（默认）", "100 条", "300 条" },
            MismatchThresholdIndex(RecordSettings.StateMismatchThreshold),
            index => RecordSettings.SetStateMismatchThreshold(MismatchThresholdFromIndex(index)));
        AddHeader("回放渲染优化");
        AddToggleRow("DynamicBone 距离禁用", RecordSettings.DynamicBoneCull, RecordSettings.SetDynamicBoneCull);
        AddToggleRow("替身布娃娃降频", RecordSettings.ReplayRagdollLod, RecordSettings.SetReplayRagdollLod);
        AddToggleRow("替身布娃娃转 kinematic（默认关）", RecordSettings.RagdollKinematic, RecordSettings.SetRagdollKinematic);
        // The identify section appears only in Plus builds.
        if (Identify.IsPlusBuild)
        {
            AddHeader("对局识别");
            AddToggleRow("主动广播与查询（Plus）", RecordSettings.IdentifyEnabled, RecordSettings.SetIdentifyEnabled);
            AddInfo("关闭后本机不再主动广播识别、也不再主动查询；但仍然会回应别人的查询（这是普通版的行为）。");
        }

        AddHeader(Loc.T("Interface & Hotkeys"));
        AddChoiceRow(Loc.T("Menu Hotkey (any scene)"), RecordSettings.MenuKeyChoices, (int)RecordSettings.MenuKeyOptionValue,
            index => RecordSettings.SetMenuKey((MenuKeyOption)index));
        // Changing the language rebuilds the window at once so every Loc.T label is translated
        // again.
        AddChoiceRow("Language", RecordSettings.LanguageChoices, RecordSettings.LanguageMode,
            index => { RecordSettings.SetLanguageMode(index); RebuildWindow(); });
        AddChoiceRow(Loc.T("Marker Hotkey (recording/replay)"), RecordSettings.MarkerKeyChoices, (int)RecordSettings.MarkerKeyOptionValue,
            index => RecordSettings.SetMarkerKey((MarkerKeyOption)index));
        AddNumberRow(Loc.T("Menu Scroll Sensitivity"), RecordSettings.MenuScrollSensitivity, 0.01f, 0.5f, 0.01f, " /格", RecordSettings.SetMenuScrollSensitivity);
        AddToggleRow(Loc.T("Show HUD During Replay"), RecordSettings.HudVisible, RecordSettings.SetHudVisible);
        AddToggleRow(Loc.T("Draw Player Trails During Replay"), RecordSettings.TrajectoryEnabled, RecordSettings.SetTrajectory);
        AddToggleRow(Loc.T("Right + Left Mouse Drag HUD"), RecordSettings.HudAdjustEnabled, RecordSettings.SetHudAdjustEnabled);
        AddActionRow(string.Empty, Loc.T("Reset HUD Position"), () => { RecordSettings.ResetHudLayout(); SetStatus("HUD 位置已重置为默认值。"); });
        AddInfo("说明: 勾选上面的开关后，回放中按住右键、把指针移到 HUD 面板上、再按住左键即可拖动；松开左键立刻停住并保存。HUD 不再提供缩放。");
        AddHeader(Loc.T("Replay"));
        AddInfo("回放倍率 / 自由相机速度 / Shift 加速 / 玩家轨迹 / HUD 细项已移到回放中的「播放设置」页（回放时按菜单热键打开，第四个标签）。这里保留常用的 HUD 显示范围设置。");
        // The slider yields a float, which is rounded to a whole player count before it is stored.
        AddNumberRow(Loc.T("HUD Max Players"), RecordSettings.HudMaxPlayersValue, 1f, 8f, 1f, " 人", value => RecordSettings.SetHudMaxPlayers(Mathf.RoundToInt(value)));
        AddNumberRow(Loc.T("HUD Max Distance"), RecordSettings.HudMaxDistanceValue, 5f, 500f, 5f, " m", RecordSettings.SetHudMaxDistance);
        AddHeader(Loc.T("Logging"));
        AddChoiceRow(Loc.T("Log Output (PeakRecord only)"), RecordSettings.LogLevelChoices, RecordSettings.LogLevelValue,
            index => RecordSettings.SetLogLevel(index));
    }

    /// <summary>
    /// Falls back to a fixed relative path when SettingsPath is empty or throws. The fallback is
    /// only display text in the keys tab.
    /// </summary>
    private static string DescribeSettingsPath()
    {
        try { string path = RecordSettings.SettingsPath; if (!string.IsNullOrEmpty(path)) return path; }
        catch { }
        return "BepInEx\\config\\PeakRecord\\settings.json";
    }

    /// <summary>
    /// Same fallback pattern as DescribeSettingsPath, for the log file location.
    /// </summary>
    private static string DescribeLogPath()
    {
        try { string path = PeakLog.LogPath; if (!string.IsNullOrEmpty(path)) return path; }
        catch { }
        return "BepInEx\\config\\PeakRecord\\logs\\PeakRecord.log";
    }

    /// <summary>
    /// Shows details of the replay that is playing, then its timeline markers. Without an active
    /// engine with data, only a notice is shown.
    /// </summary>
    private static void BuildReplayInfoTab()
    {
        AddHeader(Loc.T("File Info"));
        ReplayEngine engine = ReplayEngine.Instance;
        if (engine == null || !engine.Active || engine.Data == null)
        {
            AddInfo(Loc.T("No recording is currently playing."));
            return;
        }

        RecordData data = engine.Data;
        // A missing manifest is replaced by a fresh one so the fields below read defaults instead
        // of throwing.
        RecordManifest manifest = data.Manifest ?? new RecordManifest();
        string sourcePath = string.IsNullOrEmpty(data.SourcePath) ? string.Empty : data.SourcePath;
        string fileName = string.IsNullOrEmpty(sourcePath) ? "(内存中的数据)" : Path.GetFileName(sourcePath);
        AddInfo($"文件: {fileName}\n路径: {(string.IsNullOrEmpty(sourcePath) ? "(未知)" : sourcePath)}");

        long size = 0L;
        // The on-disk length is preferred. Any I/O exception leaves size at 0, and then
        // payloadSize from the manifest is used when it is positive.
        try { if (!string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath)) size = new FileInfo(sourcePath).Length; } catch { }
        if (size <= 0L && manifest.payloadSize > 0) size = manifest.payloadSize;
        AddInfo($"文件大小: {(size > 0L ? FormatBytes(size) : "未知")}    时长: {FormatClock(engine.DurationMs)}    " +
                $"帧率: {manifest.frameRate:0.#} Hz");
        AddInfo($"玩家: {DescribePlayers(data)}");
        AddInfo($"游戏版本: {(string.IsNullOrEmpty(manifest.gameVersion) ? "未知" : manifest.gameVersion)}    mod 版本: {(string.IsNullOrEmpty(manifest.modVersion) ? "未知" : manifest.modVersion)}    录制模式: 完整记录");
        AddBuildMismatchInfo(manifest, sourcePath);

        string map = string.IsNullOrEmpty(manifest.sceneName) ? "未知" : manifest.sceneName;
        if (!string.IsNullOrEmpty(manifest.biomeId)) map += " / " + manifest.biomeId;
        // A negative levelIndex is treated as "no level" and left out of the map text.
        if (manifest.levelIndex >= 0) map += $" (关卡 {manifest.levelIndex})";
        AddInfo($"地图/场景: {map}\n种子: {DescribeSeed(data)}    ascent: {manifest.ascent}\n会话 id: {(string.IsNullOrEmpty(manifest.sessionId) ? "未知" : manifest.sessionId)}");
        AddInfo($"语音: {data.Voice.Count} 段    网络事件: {data.NetEvents.Count} 条    采样: {data.SampleCount}    " +
                (manifest.recovered ? "[崩溃恢复] " : string.Empty) + (manifest.merged ? $"合并自 {manifest.sourceCount} 个文件" : string.Empty));

        AddHeader("时间轴标记");
        List<ReplayEngine.TimelineMarkerInfo> markers = GetTimelineMarkersSafe();
        if (markers.Count == 0)
        {
            AddInfo("这条记录还没有时间轴标记。回放中按 " + MarkerKeyLabel() + " 可在播放头打标记，时间轴会每秒自动刷新。");
        }
        else
        {
            // BuildMarkerListText is given 12 as its second argument.
            AddInfo(BuildMarkerListText(markers, 12));
        }
        AddInfo("时间轴下方的标记/篝火按钮需要二次确认：第一次点击只选中并提示，第二次点击才跳转并暂停；拖动滑块则会吸附到附近的标记（滑块上方会显示吸附徽标）。");
        // Refreshes the markers explicitly, then rebuilds so the list above shows them.
        AddActionRow(string.Empty, Loc.T("Refresh Timeline Markers"), () => { RefreshTimelineMarkers(); SetStatus("时间轴标记已刷新。"); RebuildWindow(); });
    }

    /// <summary>
    /// Lists one rebind row for each entry of RecordSettings.ReplayKeyActions, after a notice while
    /// a rebind is waiting for a key.
    /// </summary>
    private static void BuildReplayKeysTab()
    {
        AddHeader("按键控制（全部可改）");
        AddInfo("点每行的「改键」后直接按下新按键；Esc 取消。所有回放动作都可以重新绑定，改完立即保存到 " +
                DescribeSettingsPath() + "。菜单热键与标记热键在「设置 → 界面与热键」里修改。");
        // _rebindAction holds a value only while a rebind is waiting for its key press.
        if (_rebindAction.HasValue)
        {
            AddInfo("正在等待按键: " + RecordSettings.ReplayKeyName(_rebindAction.Value) + " — 请按下新按键…（Esc 取消）");
        }
        for (int i = 0; i < RecordSettings.ReplayKeyActions.Length; i++)
        {
            AddRebindRow(RecordSettings.ReplayKeyActions[i]);
        }
        AddHeader("标记与菜单");
        AddInfo(MarkerKeyLabel() + " — 在播放头打标记（可在「设置」修改）\n" +
                MenuKeyLabel() + " — 打开 / 关闭本窗口（可在「设置」修改）\n" +
                "ESC — 取消改键 / 关闭本窗口 / 连按两次退出回放（保留键，不能绑定）");
        AddHeader(Loc.T("Timeline"));
        AddInfo("拖动或点击时间轴选择目标（靠近标记会自动吸附），点「确认跳转」后才会真正跳转；时间轴下方的标记/篝火按钮需要点两次确认（第一次选中，第二次跳转并暂停）。\n轨道上的暖橙色刻度是篝火，青色刻度是玩家标记；点击刻度会把“待跳转时间”设为该点（仍需确认）。");
    }
}
