/*
 * Runs PeakRecord's diagnostics against the shared sample recording and a booted game loop. It
 * checks three things: the built-in round-trip self test, the text report written beside a record
 * file, and the self test that starts from flag files in the game root and logs each step. The
 * report and the log are matched by the Chinese labels they print, so renaming any of those labels
 * breaks these tests.
 */
using System;
using System.IO;
using System.Linq;
using PeakRecord;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakRecord.Tests
{
    public class RecordDiagnosticsTests
    {
        [Fact]
        public void RoundTripSelfTestPassesForEveryPart()
        {
            Assert.True(RecordDiagnostics.RunRoundTripTest(out string report), report);
            // Each part that comes back equal adds one line ending in ": 一致", and exactly 17 are
            // expected, so adding a part to the self test means raising this count.
            Assert.Equal(17, report.Split('\n').Count(l => l.EndsWith(": 一致")));
            Assert.DoesNotContain("不一致", report);
        }

        [Fact]
        public void WriteReportDescribesTheRecordBesideIt()
        {
            // A fresh folder per run keeps this test clear of files left by other runs or other
            // tests.
            string dir = Path.Combine(Path.GetTempPath(), "peakrec-diag-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string record = Path.Combine(dir, "climb.peakrec");
                string report = RecordDiagnostics.WriteReport(record, RecordFormatTests.Sample());
                Assert.Equal(dir, Path.GetDirectoryName(report));
                string text = File.ReadAllText(report);
                Assert.Contains("\"sessionId\": \"a1b2c3d4e5\"", text);
                // The sample holds two tracks of 30 samples and two events, so the totals read 2,
                // 60 and 2.
                Assert.Contains("轨迹 2, 采样 60, 事件 2", text);
                // Thirty samples at 50 ms steps run from 0 ms to 29 × 50 = 1450 ms, which prints
                // as 0.00s - 1.45s.
                Assert.Contains("玩家 1 Ann: 30 个采样, 0.00s - 1.45s", text);
                Assert.Contains("ItemPickedUp = 1", text);
                Assert.Contains("DayChanged = 1", text);
                // Only the text after the timeline section header is searched; if the header is
                // missing, index 1 throws and the test fails.
                Assert.Contains("峰值速率", text.Split("[时间轴体检]")[1]);
                // A folder that does not exist gives no report rather than an exception.
                Assert.Equal("", RecordDiagnostics.WriteReport(Path.Combine(dir, "none", "x.peakrec"), RecordFormatTests.Sample()));
            }
            finally
            {
                // The recursive delete sits in finally so the temp folder goes away even when an
                // assert fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SelfTestFlagFilesLogEveryStep()
        {
            string record = null;
            using var boot = new Boot(root =>
            {
                foreach (string suffix in new[] { "", "_diag", "_replay" })
                    File.WriteAllText(Path.Combine(root, "PeakRecord_selftest.txt" + suffix), "");
                record = Path.Combine(RecordPack.DefaultExportDirectory(), "climb.peakrec");
                // The record is placed in the export folder before the game starts, so the self
                // test finds it and writes climb.peakrec.diag.txt beside it.
                RecordPack.Save(record, RecordFormatTests.Sample(), "", PackCompressionAlgorithm.Deflate, PackCompressionMode.Optimal, false);
            });
            // Menu check after 10 s, replay 20 s later, diagnostics 45 s into it, title 3 s after.
            boot.Run(80f);
            // The 80 s run covers 10 + 20 + 45 + 3 = 78 s of scripted steps, so the whole log is
            // present when it is read here.
            string log = boot.LogText;
            Assert.Contains("[SELFTEST] 菜单已打开=True", log);
            Assert.Contains("[SELFTEST] 记录格式往返自检: 通过", log);
            Assert.Contains("[SELFTEST] 预制件检查: ", log);
            Assert.Contains("Character=可用", log);
            // Besides the sample's 2 tracks, 60 samples and 2 events, the line counts its one
            // spawn record and no snapshots.
            Assert.Contains("[SELFTEST] climb.peakrec: 轨迹=2, 采样=60, 事件=2, 生成物=1, 快照=0, 报告=climb.peakrec.diag.txt", log);
            Assert.True(File.Exists(record + ".diag.txt"));
            Assert.Contains("[回放诊断] 播放头 ", log);
            Assert.Contains("  玩家 1 Ann: 位置 (", log);
            Assert.Contains("  网络回放: 事件注入 ", log);
            Assert.Contains("[SELFTEST] 回放自检结束", log);
            // After the self test ends, the game is back on the title scene.
            Assert.Equal("Title", SceneManager.GetActiveScene().name);
        }
    }
}
