/*
 * Checks the plugin's two language tables. A fresh game root gets en.json and zh.json written
 * under the config lang folder. The menu and its status line switch with the language setting or,
 * in auto mode, with the game's language. The embedded tables agree on keys and placeholders.
 * Tests that boot through Start keep the boot in _boot, so Dispose tears it down even when an
 * assertion fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;
using static PeakRecord.Tests.RecordUITests;

namespace PeakRecord.Tests
{
    /// <summary>The language files: extracted at the start, read by the menu and its status line.</summary>
    public class LocalizationTests : System.IDisposable
    {
        Boot _boot;

        /// <summary>
        /// Stores the boot in _boot so that Dispose releases it after the test, whether the test
        /// passed or failed.
        /// </summary>
        Boot Start(string settingsJson) => _boot = BootWith(settingsJson);

        public void Dispose() => _boot?.Dispose();

        static Dictionary<string, string> Embedded(string name)
        {
            var assembly = typeof(Plugin).Assembly;
            // Manifest resource names carry a namespace prefix, so the match is on the
            // dot-prefixed file name. Single throws unless exactly one embedded resource ends that
            // way.
            string resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + name));
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }

        [Fact]
        public void StartInANewGameRootWritesBothLanguageFiles()
        {
            using var boot = new Boot();
            string lang = Path.Combine(boot.Root, "BepInEx", "config", "PeakRecord", "lang");
            var en = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(lang, "en.json")));
            var zh = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(lang, "zh.json")));
            // The English table maps a key to itself, so the key text is also the English label.
            Assert.Equal("Stop Recording", en["Stop Recording"]);
            Assert.Equal("停止录制", zh["Stop Recording"]);
            Assert.DoesNotContain("DLL 内没有内嵌", boot.LogText);
            // A fresh root has no lang folder, so startup must take the extracting path and log it
            // rather than the missing-resource message.
            Assert.Contains("[本地化] 已释放默认语言文件", boot.LogText);
        }

        [Fact]
        public void MenuAndStatusLineFollowTheLanguageSetting()
        {
            // Language 1 opens the menu with English labels, as the Close button shows.
            var boot = Start("{\"language\":1,\"menuKey\":0}");
            OpenMenu(boot);
            Assert.NotNull(Button(Window, "Close"));
            Click("文件");
            Click("Refresh List");
            Assert.Equal("File list refreshed.", Status);

            // Language row: English → Chinese rebuilds the menu in Chinese, status line included.
            Click("设置");
            Assert.NotNull(Button(Window, "Edit"));
            // Stepping the Language row forward moves LanguageMode from 1 to 2 and rebuilds the
            // open window in Chinese. The status text already on screen is re-rendered in Chinese
            // instead of staying in English.
            Button(Row("Language"), ">").onClick.Invoke();
            Assert.Equal(2, RecordSettings.LanguageMode);
            Assert.Equal("已刷新文件列表。", Status);
            Assert.NotNull(Button(Window, "编辑"));
            Click("文件");
            Click("刷新列表");
            Assert.Equal("已刷新文件列表。", Status);

            // Closing and reopening shows that the Chinese choice lasts beyond the window that
            // made it.
            Click("Close");
            OpenMenu(boot);
            Assert.NotNull(Button(Window, "关闭"));
        }

        [Fact]
        public void AutoLanguageFollowsTheGameLanguage()
        {
            var boot = Start("{\"language\":0,\"menuKey\":0}");
            // The game language is set before the window opens. The window is closed and reopened
            // below, so each build sees the new value.
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.SimplifiedChinese;
            OpenMenu(boot);
            Assert.NotNull(Button(Window, "关闭"));
            RecordUI.CloseWindow();

            // With the game in French, auto mode is expected to give the English labels.
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.French;
            OpenMenu(boot);
            Assert.NotNull(Button(Window, "Close"));
        }

        [Fact]
        public void BothFilesHoldTheSameKeysWithTheSamePlaceholdersAndDistinctChineseTexts()
        {
            var en = Embedded("en.json");
            var zh = Embedded("zh.json");
            // Sorting both key lists makes the check independent of file order, and a key present
            // in only one file fails here.
            Assert.Equal(en.Keys.OrderBy(k => k), zh.Keys.OrderBy(k => k));
            foreach (string key in en.Keys)
            {
                // Collects the {n} placeholders sorted and comma-joined, so their order in the
                // sentence does not matter. Both "{1} of {0}" and "{0}/{1}" give "{0},{1}", and a
                // translation that drops or adds one fails.
                string Holes(string s) => string.Join(",", Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).OrderBy(v => v));
                Assert.Equal(Holes(key), Holes(en[key]));
                Assert.Equal(Holes(key), Holes(zh[key]));
            }
            // The status line maps a Chinese text back to its key, so no two keys share one.
            Assert.Equal(zh.Count, zh.Values.Distinct().Count());
        }
    }
}
