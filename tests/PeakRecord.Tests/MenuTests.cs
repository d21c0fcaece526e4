/*
 * Drives the plugin's menu the way a player would: it opens the window, clicks tabs and buttons by
 * their labels, and checks the status line, live labels, settings.json and the export directory on
 * disk. Each test boots a fresh game root through Start, which first writes English settings with
 * an empty password. Start can also seed recordings before the plugin loads. Recorded makes one
 * finished file and one journal only once and caches their bytes in static fields. Put copies them
 * under chosen names and ages, so the Files tab has a known list to page through.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static PeakRecord.Tests.RecordUITests;

namespace PeakRecord.Tests
{
    /// <summary>Markers, the Record and Files tabs, settings rows, key rebinding and recovery, driven through the menu.</summary>
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// Language 1 gives English button labels. Tab names and many info texts stay Chinese,
        /// which is why the tests click "文件" and "设置".
        /// </summary>
        const string English = "{\"language\":1,\"menuKey\":0,\"markerKey\":0,\"password\":\"\"}";
        Boot _boot;

        /// <summary>
        /// settings.json is written before prepareRoot runs, so a callback can seed files but still
        /// finds the English settings in place.
        /// </summary>
        Boot Start(Action<string> prepareRoot = null) => _boot = new Boot(root =>
        {
            string dir = Path.Combine(root, "BepInEx", "config", "PeakRecord");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.json"), English);
            prepareRoot?.Invoke(root);
        });

        public void Dispose() => _boot?.Dispose();

        /// <summary>
        /// Rows of every tab live under the content of the ScrollRect named "Scroll". Inactive
        /// children are included so hidden rows are still found.
        /// </summary>
        static Transform Content => Window.GetComponentsInChildren<ScrollRect>(true).First(s => s.name == "Scroll").content;

        static string[] Texts(Transform root) => root.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToArray();

        static JObject SettingsJson() => JObject.Parse(File.ReadAllText(RecordSettings.SettingsPath));

        /// <summary>
        /// Static, so one recording serves every test in the class. The name is kept so copies can
        /// reuse the original file name.
        /// </summary>
        static (string name, byte[] bytes) _file, _part;

        /// <summary>One short climb, ended by the game: its exported file and its journal as the game left it at the end.</summary>
        static void Recorded()
        {
            // Already recorded in this process: later tests reuse the cached bytes instead of
            // playing another climb.
            if (_file.bytes != null) return;
            using var boot = BootWith(English);
            var (me, bob) = boot.EnterLevel();
            // Ninety frames move both characters forward, so the recording has two tracks with
            // real motion.
            for (int i = 0; i < 90; i++)
            {
                GameStandIn.MoveCharacter(me, new Vector3(0f, 1f, i * 0.05f));
                GameStandIn.MoveCharacter(bob, new Vector3(2f, 1f, i * 0.04f));
                boot.Run(Boot.Frame);
            }
            RunManager.Instance.EndGame();
            // The journal is read right after EndGame, before the export appears. Single fails if
            // the climb left no journal or more than one.
            string part = Parts().Single();
            _part = (Path.GetFileName(part), File.ReadAllBytes(part));
            string file = null;
            // Export finishes some frames after EndGame, so the loop polls the export directory
            // for up to ten seconds and captures the path inside the condition.
            Assert.True(boot.RunUntil(() => (file = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").FirstOrDefault()) != null, 10f));
            _file = (Path.GetFileName(file), File.ReadAllBytes(file));
        }

        static string Put((string name, byte[] bytes) file, string name = null, int minutesAgo = 0)
        {
            string dir = RecordPack.DefaultExportDirectory();
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name ?? file.name);
            File.WriteAllBytes(path, file.bytes);
            // The back-dated write time sets the list order, newest first. A copy put with
            // minutesAgo 0 sorts above one put with 8.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
            return path;
        }

        /// <summary>
        /// Only buttons whose label contains ".peakrec" count as file rows. Journal rows match too,
        /// since their names contain it, as the Files test shows.
        /// </summary>
        static string[] FileRows() => Content.GetComponentsInChildren<Button>(true).Select(b => b.GetComponentInChildren<TMP_Text>(true).text).Where(t => t.Contains(".peakrec")).ToArray();

        static void ClickFile(string name) =>
            Content.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<TMP_Text>(true).text.Contains(name)).onClick.Invoke();

        /// <summary>The .part toggle is static menu state: set it whatever an earlier test left.</summary>
        static void ShowParts(bool on)
        {
            Transform row = Row("同时显示未完成的录制(.part)");
            // The toggle's button shows the current state. To switch on, the row must show "Off"
            // and that button is clicked. Nothing happens when the row already shows the wanted
            // state.
            if (Texts(row).Contains(on ? "Off" : "On")) Button(row, on ? "Off" : "On").onClick.Invoke();
        }

        /// <summary>settings.json and the game's own voice volume, the two places the settings rows write.</summary>
        static JObject Settings()
        {
            JObject json = SettingsJson();
            // Voice volume is stored by the game's settings handler rather than settings.json.
            // Merging it in as "game.voices" lets one DeepEquals cover both places a row can
            // write.
            json["game.voices"] = GameHandler.Instance.SettingsHandler.GetSetting<VoiceVolumeSetting>().Value;
            return json;
        }

        /// <summary>
        /// Every toggle, number and choice row of the open tab changes what it saves, and stepping
        /// back saves the value it started from.
        /// </summary>
        static void WalkRows(string tab)
        {
            Click(tab);
            // Saving first makes settings.json hold every current value, so the first row's
            // before-snapshot compares full files.
            RecordSettings.Save();
            // A row counts when it is named "Row" and has an On/Off, + or > control, and its first
            // text is taken as its label. Labels with " · " are left out, and more than five rows
            // must remain, so a tab that failed to build fails the check.
            string[] labels = Enumerable.Range(0, Content.childCount).Select(i => Content.GetChild(i))
                .Where(r => r.name == "Row" && Texts(r).Intersect(new[] { "On", "Off", "+", ">" }).Any())
                .Select(r => Texts(r)[0]).Where(l => !l.Contains(" · ")).ToArray();
            Assert.True(labels.Length > 5, tab);
            foreach (string label in labels)
            {
                JObject before = Settings();
                // A choice row steps with > and then <, a number with + and then -. Toggles get
                // null and use the shown state instead.
                string[] steps = Texts(Row(label)).Contains(">") ? new[] { ">", "<" } : Texts(Row(label)).Contains("+") ? new[] { "+", "-" } : null;
                // For a toggle the shown state is read again on every call, so the first call
                // flips it and the second flips it back.
                Action<int> step = i => Button(Row(label), steps != null ? steps[i] : Texts(Row(label)).Contains("On") ? "On" : "Off").onClick.Invoke();
                step(0);
                // A number already at its maximum steps down first.
                if (JToken.DeepEquals(before, Settings()) && steps?[0] == "+")
                {
                    steps = new[] { "-", "+" };
                    step(0);
                }
                Assert.False(JToken.DeepEquals(before, Settings()), tab + " / " + label);
                step(1);
                // Stepping back must reproduce the exact snapshot, including the voice volume, not
                // just some valid value.
                Assert.True(JToken.DeepEquals(before, Settings()), tab + " / " + label + " does not step back");
            }
        }

        static string[] Parts() => Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*" + RecordJournal.PartExtension);

        /// <summary>
        /// Single throws when no text or more than one text starts with the prefix, so each live
        /// label must be unique on the tab.
        /// </summary>
        static string Live(string start) => Texts(Content).Single(t => t.StartsWith(start));

        void Walk(Character me, float seconds)
        {
            // Runs seconds × 60 frames, moving the hip 0.05 forward each frame. Half a second is
            // 30 frames, or 1.5 units.
            for (int i = 0; i < seconds * 60; i++)
            {
                GameStandIn.MoveCharacter(me, me.GetBodypart(BodypartType.Hip).Rig.position + new Vector3(0f, 0f, 0.05f));
                _boot.Run(Boot.Frame);
            }
        }

        [Fact]
        public void MarkerKeyAndRecordTabButtonPlaceMarkersWithANotification()
        {
            var boot = Start();
            var (me, _) = boot.EnterLevel();
            Walk(me, 0.5f);
            StandInLoop.Press(KeyCode.I);
            boot.Run(Boot.Frame);
            var notes = UnityEngine.Object.FindObjectOfType<UI_Notifications>().notifications;
            // The notification shows the marker's recording time. After half a second of walking
            // it still reads 00:0x.
            Assert.Single(notes, n => n.Key.StartsWith("PeakRecord 已添加标记 · 00:0"));

            // With the menu open the key belongs to the menu; its button places the marker.
            OpenMenu(boot);
            // With the window open the key press must not add a notification, and the count stays
            // at one.
            StandInLoop.Press(KeyCode.I);
            boot.Run(Boot.Frame);
            Assert.Single(notes);
            Click("Place Marker (now)");
            Assert.Equal(2, notes.Count(n => n.Key.StartsWith("PeakRecord 已添加标记")));
            Assert.Equal("Marker placed at the current moment.", Status);

            RunManager.Instance.EndGame();
            // Both markers, from the key and from the button, end up in the recorded events once
            // the game ends.
            Assert.Equal(2, PeakRecorder.Instance.Data.Events.Count(e => e.Type == RecordEventType.Marker));
        }

        [Fact]
        public void RecordTabShowsLiveLabelsStopsStartsAndDiscards()
        {
            var boot = Start();
            var (me, _) = boot.EnterLevel();
            PeakRecorder recorder = PeakRecorder.Instance;
            OpenMenu(boot);
            Assert.StartsWith("共 2 人: ", Live("共 "));
            Assert.Contains("(actor 2)", Live("共 "));
            Assert.StartsWith("已录制时长: 00:00    采样率: 20 Hz", Live("已录制时长"));
            Walk(me, 2f);
            Assert.StartsWith("已录制时长: 00:02", Live("已录制时长"));
            // The size label ends with the journal's file name, so the live recording writes
            // exactly one .part file.
            Assert.EndsWith(" B    (" + Path.GetFileName(Parts().Single()) + ")", Live("当前文件大小: "));
            Assert.Equal("游戏模式: 标准 (数值 0)    当前 ascent: 0    自定义局: 否    种子: 1001", Live("游戏模式: "));

            // Stop keeps the journal on disk; the menu falls back to the main-menu tabs.
            Click("Stop Recording");
            Assert.False(recorder.IsRecording);
            Assert.Single(Parts());
            // Once stopped, only the main-menu tabs are listed, without the Record tab.
            Assert.Equal(new[] { "文件", "按键控制", "设置" }, Tabs());

            // In the airport the Record tab offers the same button, which starts a recording.
            SceneManager.LoadScene("Airport");
            boot.Run(0.2f);
            GameStandIn.SpawnLocalCharacter(Vector3.zero);
            boot.Run(0.5f);
            Assert.Equal(new[] { "录制" }, Tabs());
            // The button keeps its "Stop Recording" key in the airport, but here it starts a
            // recording, which opens a second journal.
            Click("Stop Recording");
            Assert.True(recorder.IsRecording);
            Assert.Equal(2, Parts().Length);

            // Discarding stops the recording, empties its samples and deletes only the new
            // journal. The one from the level stays.
            Click("Discard Current Recording");
            Assert.False(recorder.IsRecording);
            Assert.Equal(0, recorder.Data.SampleCount);
            Assert.Single(Parts());
        }

        [Fact]
        public void RecordTabExportIsEncryptedWithThePackPassword()
        {
            var boot = Start();
            // The password is set before the level starts, so the export at the click uses it.
            RecordSettings.SetPassword("pw");
            var (me, _) = boot.EnterLevel();
            Walk(me, 1f);
            OpenMenu(boot);
            Click("Package & Export .peakrec");

            Assert.False(PeakRecorder.Instance.IsRecording);
            // Exporting stops the recording and removes its journal, leaving only the .peakrec.
            Assert.Empty(Parts());
            string file = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").Single();
            Assert.StartsWith("已加密导出: ", Status);
            // An empty password must fail with an error message rather than return data, so the
            // file really is encrypted.
            Assert.Null(RecordPack.LoadAny(file, "", out string error));
            Assert.False(string.IsNullOrEmpty(error));
            RecordData data = RecordPack.LoadAny(file, "pw", out error);
            Assert.True(data != null, error);
            Assert.Equal(2, data.Tracks.Count);
        }

        [Fact]
        public void FilesTabListsPagesSelectsVerifiesDeletesAndRefreshes()
        {
            Recorded();
            var boot = Start(root =>
            {
                // climb0 is the newest and climb8 the oldest. The journal, at 30 minutes, sorts
                // after all of them.
                for (int i = 0; i < 9; i++) Put(_file, $"climb{i}.peakrec", i);
                Put(_part, minutesAgo: 30);
            });
            OpenMenu(boot);
            Click("文件");
            ShowParts(false);
            // Pages hold eight rows: nine files give page 1 with climb0 to climb7 and page 2 with
            // climb8 alone.
            Assert.Equal(8, FileRows().Length);
            Assert.StartsWith("       climb0.peakrec      [完整记录] 00:0", FileRows()[0]);
            Assert.Contains("第 1 / 2 页 (共 9 个)", Texts(Content));
            Click("下一页");
            Assert.Equal(new[] { "climb8.peakrec" }, FileRows().Select(r => r.Trim().Split(' ')[0]));
            // A second "next page" on the last page is expected to stay on page 2.
            Click("下一页");
            Assert.Contains("第 2 / 2 页 (共 9 个)", Texts(Content));

            // The .part toggle adds the journal and goes back to the first page.
            ShowParts(true);
            // Switching the toggle goes back to page 1, and the count now includes the journal:
            // ten entries.
            Assert.Contains("第 1 / 2 页 (共 10 个)", Texts(Content));
            Click("下一页");
            // On page 2 the journal is the second row, after climb8, because it is older than
            // every copy.
            Assert.StartsWith("       " + _part.name + "      [完整记录] 00:0", FileRows()[1]);
            ShowParts(false);
            Assert.Contains("第 1 / 2 页 (共 9 个)", Texts(Content));

            // Select: info and the file's actions appear.
            ClickFile("climb3.peakrec");
            // Selecting marks the row with a [已选] prefix in place. The list is not reordered.
            Assert.StartsWith("[已选] climb3.peakrec", FileRows()[3]);
            Assert.Contains(Texts(Content), t => t.StartsWith("climb3.peakrec\n录制模式: 完整记录   时长: 00:0") && t.Contains("玩家: "));
            Assert.Contains("当前游戏 build 与记录匹配，可以直接回放。", Texts(Content));
            // The pack button belongs to journals only, so it is absent for a finished file.
            Assert.DoesNotContain("把选中的未完成记录打包成 .peakrec", Texts(Content));
            Click("Verify Selected File");
            Assert.StartsWith("校验通过: 见证摘要吻合 ", Status);

            // Delete takes two clicks.
            Click("Delete Selected Recording File");
            // The first click only changes the button into the confirmation; the file is still on
            // disk.
            Assert.True(File.Exists(Path.Combine(RecordPack.DefaultExportDirectory(), "climb3.peakrec")));
            Click("再点一次确认删除（不可恢复）");
            Assert.False(File.Exists(Path.Combine(RecordPack.DefaultExportDirectory(), "climb3.peakrec")));
            Assert.Contains("尚未选择文件。在下方列表点击一条记录后，这里会出现「校验」与「回放」按钮。", Texts(Content));
            // Eight files remain, so the current page holds eight rows.
            Assert.Equal(8, FileRows().Length);

            // A file that appears on disk shows after Refresh.
            Put(_file, "later.peakrec");
            // The list is read when it is built, so a file that appears later stays hidden until
            // Refresh rescans the directory.
            Assert.DoesNotContain(FileRows(), r => r.Contains("later.peakrec"));
            Click("Refresh List");
            Assert.Contains(FileRows(), r => r.Contains("later.peakrec"));
            // The new file makes nine again, so the second page returns.
            Assert.Contains("第 1 / 2 页 (共 9 个)", Texts(Content));
        }

        [Fact]
        public void UnfinishedRecordingIsListedAtStartAndInFilesAndCanBePackedAndReplayed()
        {
            Recorded();
            string part = null;
            // The journal is placed before the plugin loads, so the startup scan finds it and logs
            // the count.
            var boot = Start(root => part = Put(_part, minutesAgo: 30));
            Assert.Contains("发现 1 个未完成的录制文件(可直接回放/导出)。", boot.LogText);

            // This session's recording is stopped from the menu: its journal stays as well.
            var (me, _) = boot.EnterLevel();
            Walk(me, 0.5f);
            OpenMenu(boot);
            Click("Stop Recording");
            // The journal of this session is the one that is not the seeded one. Stopping must
            // leave it next to the seeded file.
            string stopped = Parts().Single(p => p != part);
            SceneManager.LoadScene("Title");
            boot.Run(0.2f);

            Click("文件");
            ShowParts(false);
            // No .peakrec has been exported yet, so with journals hidden the list is empty.
            Assert.Empty(FileRows());
            ShowParts(true);
            Assert.Equal(2, FileRows().Length);
            ClickFile(_part.name);
            Click("把选中的未完成记录打包成 .peakrec");
            // Packing writes a new .peakrec and keeps both journals on disk.
            string packed = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").Single();
            Assert.Equal("已导出: " + Path.GetFileName(packed), Status);
            Assert.True(File.Exists(part));
            Assert.True(File.Exists(stopped));
            RecordData data = RecordPack.LoadAny(packed, "", out string error);
            Assert.True(data != null, error);
            Assert.Equal(2, data.Tracks.Count);

            // The selection stays when the list hides unfinished recordings again.
            ClickFile(_part.name);
            // Hiding journals after selecting one keeps the selection, so Replay still plays the
            // journal.
            ShowParts(false);
            Click("Replay Selected File");
            WaitForReplay(boot);
            Assert.Equal(2, ReplayEngine.Instance.Avatars.Count);
            // The replay reads the journal itself, not the packed copy, as its SourcePath shows.
            Assert.Equal(part, ReplayEngine.Instance.Data.SourcePath);
        }

        static void WaitForReplay(Boot boot) =>
            Assert.True(boot.RunUntil(() => ReplayEngine.Instance != null && ReplayEngine.Instance.Active, 20f), boot.LogText);

        [Fact]
        public void KeysTabRebindsAReplayKeyWarnsOfAClashAndEscCancels()
        {
            var boot = Start();
            OpenMenu(boot);
            Click("按键控制");
            // PageUp scrolls the long list up (1 is the top), PageDown down, by a step of 0.35.
            boot.Run(Boot.Frame);
            ScrollRect scroll = Content.GetComponentInParent<ScrollRect>();
            scroll.verticalNormalizedPosition = 0.5f;
            StandInLoop.Press(KeyCode.PageUp);
            boot.Run(Boot.Frame);
            // PageUp adds 0.35 toward the top (1), so 0.5 becomes 0.85. PageDown subtracts it
            // again.
            Assert.Equal(0.85f, scroll.verticalNormalizedPosition, 3);
            StandInLoop.Press(KeyCode.PageDown);
            boot.Run(Boot.Frame);
            Assert.Equal(0.5f, scroll.verticalNormalizedPosition, 3);
            Button(Row("播放 / 暂停"), "改键").onClick.Invoke();
            Assert.Contains("请按下新按键… (Esc 取消)", Texts(Row("播放 / 暂停")));
            StandInLoop.Press(KeyCode.F6);
            boot.Run(Boot.Frame);
            // The binding is saved at once, as the integer KeyCode under "key.play".
            Assert.Equal((int)KeyCode.F6, (int)SettingsJson()["key.play"]);
            Assert.Contains("F6", Texts(Row("播放 / 暂停")));
            Assert.Equal("已将「播放 / 暂停」绑定为 F6。", Status);

            // A key another action uses is bound, with a warning.
            Button(Row("回到开头"), "改键").onClick.Invoke();
            StandInLoop.Press(KeyCode.T);
            boot.Run(Boot.Frame);
            Assert.Equal((int)KeyCode.T, (int)SettingsJson()["key.jumpStart"]);
            // The clashing key is still bound and saved. The status line names the other action
            // that uses T.
            Assert.Equal("已将「回到开头」绑定为 T。 注意: 该键也用于「显示 / 隐藏轨迹」，同时按下会触发多个动作。", Status);

            // Esc cancels the wait without closing the menu or changing the key.
            boot.Run(Boot.Frame);
            Button(Row("切换视角"), "改键").onClick.Invoke();
            StandInLoop.Press(KeyCode.Escape);
            boot.Run(Boot.Frame);
            Assert.True(RecordUI.WindowOpen);
            Assert.Equal("Rebinding cancelled.", Status);
            // Escape ended the wait without binding: key.view keeps V, and the window stays open.
            Assert.Equal((int)KeyCode.V, (int)SettingsJson()["key.view"]);
            Assert.Contains("V", Texts(Row("切换视角")));
        }

        [Fact]
        public void EverySettingsPlaybackAndVoiceRowSavesItsSetting()
        {
            Recorded();
            var boot = Start(root => Put(_file));
            OpenMenu(boot);
            // Settings rows are walked on the main menu first, then again during replay, when the
            // playback and voice tabs also exist.
            WalkRows("设置");
            Click("文件");
            ClickFile(_file.name);
            Click("Replay Selected File");
            WaitForReplay(boot);
            OpenMenu(boot);
            WalkRows("设置");
            WalkRows("播放设置");
            WalkRows("语音");
        }

        [Fact]
        public void FilesTabReadsAnEncryptedFileOnlyWithThePackPasswordAndDropsAVanishedSelection()
        {
            Recorded();
            string locked = null;
            var boot = Start(root =>
            {
                locked = Put(_file, "locked.peakrec");
                // Rewrites the copy in place, encrypted with "pw", before the plugin starts.
                RecordPack.Save(locked, RecordPack.LoadAny(locked, "", out _), "pw", PackCompressionAlgorithm.Deflate, PackCompressionMode.Optimal, true);
            });
            OpenMenu(boot);
            Click("文件");
            ClickFile("locked.peakrec");
            Click("Verify Selected File");
            Assert.StartsWith("读取失败: ", Status);
            // A failed read leaves the window open and starts no replay. A second of frames later
            // there is still no ReplayEngine.
            Click("Replay Selected File");
            Assert.StartsWith("读取失败: ", Status);
            Assert.True(RecordUI.WindowOpen);
            boot.Run(1f);
            Assert.Null(ReplayEngine.Instance);

            // The stored password is used when reading, so the same file now verifies.
            RecordSettings.SetPassword("pw");
            Click("Verify Selected File");
            Assert.StartsWith("校验通过: ", Status);

            File.Delete(locked);
            Click("Refresh List");
            // Refreshing after the file vanished drops it from the list and replaces the file
            // actions with a message naming the missing path.
            Assert.Contains("选中的文件已不存在（可能已删除或移动），请在下方列表重新选择: " + locked, Texts(Content));
            Assert.Empty(FileRows());
            Assert.DoesNotContain("Verify Selected File", Texts(Content));
        }
    }
}
