using System;
using System.IO;
using System.Linq;
using PeakRecord;
using Xunit;

namespace PeakRecord.Tests
{
    public class RecordDiagnosticsTests
    {
        [Fact]
        public void RoundTripSelfTestPassesForEveryPart()
        {
            Assert.True(RecordDiagnostics.RunRoundTripTest(out string report), report);
            Assert.Equal(17, report.Split('\n').Count(l => l.EndsWith(": 一致")));
            Assert.DoesNotContain("不一致", report);
        }

        [Fact]
        public void WriteReportDescribesTheRecordBesideIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "peakrec-diag-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string record = Path.Combine(dir, "climb.peakrec");
                string report = RecordDiagnostics.WriteReport(record, RecordFormatTests.Sample());
                Assert.Equal(dir, Path.GetDirectoryName(report));
                string text = File.ReadAllText(report);
                Assert.Contains("\"sessionId\": \"a1b2c3d4e5\"", text);
                Assert.Contains("轨迹 2, 采样 60, 事件 2", text);
                Assert.Contains("玩家 1 Ann: 30 个采样, 0.00s - 1.45s", text);
                Assert.Contains("ItemPickedUp = 1", text);
                Assert.Contains("DayChanged = 1", text);
                Assert.Contains("峰值速率", text.Split("[时间轴体检]")[1]);
                // A folder that does not exist gives no report rather than an exception.
                Assert.Equal("", RecordDiagnostics.WriteReport(Path.Combine(dir, "none", "x.peakrec"), RecordFormatTests.Sample()));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
