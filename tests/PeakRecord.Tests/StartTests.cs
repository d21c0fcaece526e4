/*
 * Checks the plugin's start-up and one full recording, each in a fresh Boot. The first test
 * expects the config and language files, every patch applied, the core object with its two
 * components, and the title button opening the menu. The second moves two players for 120 frames
 * and checks that a non-empty journal part file exists while recording. After EndGame it expects
 * the exported file to replace the journal and load with two populated tracks.
 */
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakRecord.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAppliesEveryPatchAndBuildsItsCore()
        {
            using var boot = new Boot();
            string config = Path.Combine(boot.Root, "BepInEx", "config", "PeakRecord");
            Assert.True(File.Exists(Path.Combine(config, "settings.json")));
            Assert.True(File.Exists(Path.Combine(config, "lang", "en.json")));
            Assert.True(File.Exists(Path.Combine(config, "lang", "zh.json")));
            int n = PatchRegistry.PatchTypes.Length;
            // The log reports applied over total patches, so n/n means none failed.
            Assert.Contains($"Harmony 补丁完成: {n}/{n}", boot.LogText);
            GameObject core = GameObject.Find("PeakRecord_Core");
            Assert.NotNull(core.GetComponent<PeakRecorder>());
            Assert.NotNull(core.GetComponent<CursorKeeper>());

            // The title screen's CREDITS button now opens the menu.
            boot.Run(1.1f);
            UnityEngine.UI.Button button = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>()
                .Single(t => t.text == "PEAK RECORD").GetComponentInParent<UnityEngine.UI.Button>();
            button.onClick.Invoke();
            Assert.True(RecordUI.WindowOpen);
        }

        [Fact]
        public void ClimbIsRecordedAndExportedAtTheEndOfTheGame()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            PeakRecorder recorder = PeakRecorder.Instance;
            Assert.True(recorder.IsRecording);
            for (int i = 0; i < 120; i++)
            {
                GameStandIn.MoveCharacter(me, new Vector3(0f, 1f + i * 0.01f, i * 0.05f));
                GameStandIn.MoveCharacter(bob, new Vector3(2f, 1f, i * 0.04f));
                boot.Run(Boot.Frame);
            }
            // Recording writes exactly one journal part file as it goes, and it is already
            // non-empty before the game ends.
            string journal = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*" + RecordJournal.PartExtension).Single();
            Assert.True(new FileInfo(journal).Length > 0);

            RunManager.Instance.EndGame();
            // Recording stops as soon as EndGame returns, but the export appears only after more
            // frames, so it is polled for up to 10 s.
            Assert.False(recorder.IsRecording);
            Assert.Contains(recorder.Data.Events, e => e.Type == RecordEventType.RunEnded);
            string exported = null;
            Assert.True(boot.RunUntil(() => (exported = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").FirstOrDefault()) != null, 10f));
            // The journal is removed once the export exists.
            Assert.False(File.Exists(journal));

            RecordData data = RecordPack.LoadAny(exported, "", out string error);
            Assert.True(data != null, error);
            Assert.Equal(2, data.Tracks.Count);
            // 120 frames per player must leave more than 20 samples in each track.
            Assert.True(data.Tracks.All(t => t.Samples.Count > 20));
        }
    }
}
