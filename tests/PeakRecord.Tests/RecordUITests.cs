/*
 * Drives the in-game menu with key presses, typed text and the buttons of its rows. It checks
 * opening and closing, which tabs show when idle, while recording and during a replay, and how
 * toggle, number, choice and password rows change RecordSettings and settings.json. Each test
 * boots with a settings.json written into the root's BepInEx config folder and finds controls by
 * their shown text, so relabelling a row or button breaks these lookups.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PeakRecord.Tests
{
    /// <summary>The in-game menu, driven through the stand-in's input and the rows' controls.</summary>
    public class RecordUITests : System.IDisposable
    {
        /// <summary>
        /// The boot is kept in a field so Dispose can end it even when an assert fails midway.
        /// </summary>
        Boot _boot;
        // English, menu key L, and the defaults the rows below start from.
        const string Defaults = "{\"language\":1,\"menuKey\":0,\"password\":\"\",\"dynamicBoneCull\":true," +
                                "\"hudMaxPlayers\":4,\"seekStepSeconds\":5}";

        Boot Start(string settingsJson = Defaults) => _boot = BootWith(settingsJson);

        public void Dispose() => _boot?.Dispose();

        internal static Boot BootWith(string settingsJson)
        {
            return new Boot(root =>
            {
                string dir = Path.Combine(root, "BepInEx", "config", "PeakRecord");
                Directory.CreateDirectory(dir);
                // The file is written in the setup callback, before the game loads its settings.
                File.WriteAllText(Path.Combine(dir, "settings.json"), settingsJson);
            });
        }

        /// <summary>One frame first, so a key pressed just before is up again.</summary>
        internal static void OpenMenu(Boot boot)
        {
            boot.Run(Boot.Frame);
            StandInLoop.Press(KeyCode.L);
            boot.Run(Boot.Frame);
            Assert.True(RecordUI.WindowOpen, boot.LogText);
        }

        /// <summary>
        /// Passing true includes inactive objects in the search.
        /// </summary>
        static Transform Find(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        internal static Transform Window => GameObject.Find("PeakRecord_Window").transform;

        /// <summary>
        /// Each tab's caption is its first text, read in child order.
        /// </summary>
        internal static string[] Tabs() =>
            Enumerable.Range(0, Find(Window, "Tabs").childCount)
                .Select(i => Find(Window, "Tabs").GetChild(i).GetComponentInChildren<TMP_Text>(true).text).ToArray();

        static Transform Content => Find(Find(Window, "Scroll"), "Content");

        internal static string Status => Find(Window, "StatusLine").GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>The content row that shows this label.</summary>
        internal static Transform Row(string label) =>
            Enumerable.Range(0, Content.childCount).Select(i => Content.GetChild(i))
                .First(r => r.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == label));

        /// <summary>
        /// This throws when no button has the caption, so the Assert.NotNull calls around it mainly
        /// mark intent.
        /// </summary>
        internal static Button Button(Transform root, string text) =>
            root.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<TMP_Text>(true).text == text);

        internal static void Click(string text) => Button(Window, text).onClick.Invoke();

        /// <summary>The text a row shows beside its label (not a button caption).</summary>
        static string ValueOf(Transform row) =>
            row.GetComponentsInChildren<TMP_Text>(true).Where(t => t.GetComponentInParent<Button>() == null).ElementAt(1).text;

        static JObject SettingsJson() => JObject.Parse(File.ReadAllText(RecordSettings.SettingsPath));

        [Fact]
        public void MenuKeyOpensTheMainMenuWithItsTabsAndEscClosesIt()
        {
            var boot = Start();
            OpenMenu(boot);
            // With no recording or replay, the menu shows the file, key and settings tabs.
            Assert.Equal(new[] { "文件", "按键控制", "设置" }, Tabs());
            Click("文件");
            Assert.NotNull(Button(Content, "Refresh List"));
            Assert.NotNull(Row("同时显示未完成的录制(.part)"));

            // Esc closes the window and destroys its object.
            StandInLoop.Press(KeyCode.Escape);
            boot.Run(Boot.Frame);
            Assert.False(RecordUI.WindowOpen);
            Assert.Null(GameObject.Find("PeakRecord_Window"));
        }

        [Fact]
        public void MenuKeyWhileRecordingShowsTheRecordTab()
        {
            var boot = Start();
            boot.EnterLevel();
            // Entering a level starts recording, and the menu then offers only the record tab.
            Assert.True(PeakRecorder.Instance.IsRecording);
            OpenMenu(boot);
            Assert.Equal(new[] { "录制" }, Tabs());
            foreach (string action in new[] { "Stop Recording", "Place Marker (now)", "Package & Export .peakrec", "Discard Current Recording" })
                Assert.NotNull(Button(Content, action));
            Assert.NotNull(Row("正在录制的玩家"));

            Click("Close");
            Assert.False(RecordUI.WindowOpen);
        }

        [Fact]
        public void MenuKeyDuringAReplayShowsTheReplayTabsAndTimeline()
        {
            var boot = Start();
            var (me, _) = boot.EnterLevel();
            // Sixty frames of movement, 0.05 apart, give the recording samples to export.
            for (int i = 0; i < 60; i++)
            {
                GameStandIn.MoveCharacter(me, new Vector3(0f, 1f, i * 0.05f));
                boot.Run(Boot.Frame);
            }
            RunManager.Instance.EndGame();
            string exported = null;
            // Ending the game exports the pack, and the test waits up to 10 s for it to appear.
            Assert.True(boot.RunUntil(() => (exported = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").FirstOrDefault()) != null, 10f));
            SceneManager.LoadScene("Title");
            boot.Run(0.2f);

            // Files tab: pick the file, then replay it.
            OpenMenu(boot);
            Click("文件");
            // The file buttons' captions contain the file name, which is how the exported file is
            // picked.
            Content.GetComponentsInChildren<Button>(true)
                .First(b => b.GetComponentInChildren<TMP_Text>(true).text.Contains(Path.GetFileName(exported))).onClick.Invoke();
            Click("Replay Selected File");
            // Starting a replay closes the menu, and the replay then has up to 20 s to become
            // active.
            Assert.False(RecordUI.WindowOpen);
            Assert.True(boot.RunUntil(() => ReplayEngine.Instance != null && ReplayEngine.Instance.Active, 20f), boot.LogText);

            OpenMenu(boot);
            Assert.Equal(new[] { "文件信息", "语音", "按键控制", "播放设置", "设置" }, Tabs());
            // During a replay the menu shows its timeline as well as the replay tabs.
            Assert.True(Find(Window, "Timeline").gameObject.activeSelf);
            Assert.NotNull(Row("File Info"));
            // The file info row shows the file name and the full path on two lines.
            Assert.NotNull(Row("文件: " + Path.GetFileName(exported) + "\n路径: " + exported));

            Click("播放设置");
            Assert.NotNull(Row("Replay Speed"));
        }

        [Fact]
        public void ToggleNumberChoiceAndPasswordRowsChangeTheirSettingAndSettingsJson()
        {
            var boot = Start();
            OpenMenu(boot);
            Click("设置");

            // The toggle's caption shows its current state, so pressing "On" turns culling off and
            // saves false.
            Button(Row("DynamicBone 距离禁用"), "On").onClick.Invoke();
            Assert.False(RecordSettings.DynamicBoneCull);
            Assert.False((bool)SettingsJson()["dynamicBoneCull"]);

            // The default of 4 players steps up to 5.
            Button(Row("HUD Max Players"), "+").onClick.Invoke();
            Assert.Equal(5, RecordSettings.HudMaxPlayersValue);
            Assert.Equal(5, (int)SettingsJson()["hudMaxPlayers"]);

            Transform seek = Row("快退/快进步长");
            Assert.Equal("5 秒", ValueOf(seek));
            // The step moves from 5 s to the next choice, 10 s.
            Button(seek, ">").onClick.Invoke();
            Assert.Equal(10, RecordSettings.SeekStepSeconds);
            Assert.Equal(10, (int)SettingsJson()["seekStepSeconds"]);

            Button(Row("打包密码 (留空则不加密)"), "Edit").onClick.Invoke();
            Assert.True(RecordUI.IsEditingText);
            // Each typed chunk needs a frame to be read, and "\n" commits the edit.
            StandInLoop.Type("s3cret");
            boot.Run(Boot.Frame);
            StandInLoop.Type("\n");
            boot.Run(Boot.Frame);
            Assert.False(RecordUI.IsEditingText);
            Assert.Equal("s3cret", RecordSettings.PackPassword);
            Assert.Equal("s3cret", (string)SettingsJson()["password"]);
            Assert.Equal("s3cret", ValueOf(Row("打包密码 (留空则不加密)")));
            Assert.Equal("Change applied.", Status);

            // A start where the decimal separator is a comma reads a fraction back from settings.json.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // In de-DE the decimal separator is a comma, yet 0.5 still reads back as 0.5, so
            // settings parsing does not follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The old boot is disposed and the field reassigned, so the test's Dispose ends
                // the new one.
                boot.Dispose();
                _boot = BootWith("{\"replaySpeed\":0.5}");
                Assert.Equal(0.5f, RecordSettings.ReplaySpeedValue);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void TextEditorTakesEveryTypedKeyAndEscOnlyLeavesEditing()
        {
            var boot = Start();
            OpenMenu(boot);
            Click("设置");
            Button(Row("打包密码 (留空则不加密)"), "Edit").onClick.Invoke();

            // The menu key typed as text neither closes the menu nor leaves the editor.
            StandInLoop.Press(KeyCode.L);
            // The backspace "\b" removes the x, so the text is "lk", shown with a trailing "_"
            // cursor.
            StandInLoop.Type("lx\bk");
            boot.Run(Boot.Frame);
            Assert.True(RecordUI.WindowOpen);
            Assert.True(RecordUI.IsEditingText);
            Assert.StartsWith("lk_", Find(Window, "EditPanel").GetComponentsInChildren<TMP_Text>(true).First(t => t.text.EndsWith("_")).text);

            // Esc leaves editing without applying and keeps the window; a second Esc closes it.
            StandInLoop.Press(KeyCode.Escape);
            boot.Run(Boot.Frame);
            Assert.False(RecordUI.IsEditingText);
            Assert.True(RecordUI.WindowOpen);
            Assert.Null(Find(Window, "EditPanel"));
            // Cancelling leaves the password at its empty default.
            Assert.Equal("", RecordSettings.PackPassword);
            Assert.Equal("Editing cancelled.", Status);

            // An extra frame releases the first Esc, so the second press counts as a new one.
            boot.Run(Boot.Frame);
            StandInLoop.Press(KeyCode.Escape);
            boot.Run(Boot.Frame);
            Assert.False(RecordUI.WindowOpen);
        }

        [Fact]
        public void NumberRowsSnapToTheirStepAndRangeAndChoiceRowsWrap()
        {
            // hudMaxPlayers starts at 8, which the next step shows to be its top.
            var boot = Start("{\"language\":1,\"menuKey\":0,\"hudMaxPlayers\":8,\"seekStepSeconds\":7,\"hudMaxDistance\":60}");
            OpenMenu(boot);
            Click("设置");

            Transform players = Row("HUD Max Players");
            // Pressing + at 8 stays at 8, because the value does not go past its range.
            Button(players, "+").onClick.Invoke();
            Assert.Equal(8, RecordSettings.HudMaxPlayersValue);
            Assert.Equal("8 人", ValueOf(players));

            Transform distance = Row("HUD Max Distance");
            // Setting the slider directly runs its handler, which turns 71.2 into 70 and stores
            // it.
            distance.GetComponentInChildren<Slider>(true).value = 71.2f;
            Assert.Equal(70f, RecordSettings.HudMaxDistanceValue);
            Assert.Equal("70 m", ValueOf(distance));

            // A stored 7 s shows as the nearest step, 5 s; stepping back from the first wraps to the last.
            Transform seek = Row("快退/快进步长");
            Assert.Equal("5 秒", ValueOf(seek));
            // Two presses back from the shown 5 s end on 60 s, which is also written to the
            // setting.
            Button(seek, "<").onClick.Invoke();
            Button(seek, "<").onClick.Invoke();
            Assert.Equal("60 秒", ValueOf(seek));
            Assert.Equal(60, RecordSettings.SeekStepSeconds);
        }
    }
}
