/*
 * Tests PeakHost end to end by running it twice as a dotnet process under one fresh temporary
 * root: once to play a climb and export a record, then with --peakrecord on that file to replay
 * it. It checks the replay output and the PeakRecord log, then deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PeakRecord.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void PeakHostPlaysAClimbThenReplaysItWithTheCommandLineSwitch()
        {
            string root = Path.Combine(Path.GetTempPath(), "peakhost-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                string climb = RunPeakHost(root);
                string line = Array.Find(climb.Split('\n'), l => l.StartsWith("Exported: "));
                // Passing the whole output as the message shows it when no Exported line appears.
                Assert.True(line != null, climb);
                string file = line.Substring("Exported: ".Length).Trim();
                Assert.True(File.Exists(file));

                string replay = RunPeakHost(root, "--peakrecord", file);
                Assert.Contains("Replay status: 回放已结束", replay);
                Assert.Contains("actor 2 Bob:", replay);
                Assert.DoesNotContain("PhotonView does not exist", replay);
                Assert.Contains("启动参数指定回放记录: " + file, Boot.ReadShared(Path.Combine(root, "BepInEx", "config", "PeakRecord", "logs", "PeakRecord.log")));
            }
            finally
            {
                // Cleanup errors are swallowed so that they cannot hide the test's own result.
                try { Directory.Delete(root, true); } catch { }
            }
        }

        private static string RunPeakHost(string root, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PeakHost.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["PEAKHOST_ROOT"] = root;
            using Process process = Process.Start(start);
            // The output is read to the end before WaitForExit, so a full pipe cannot block the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output);
            return output;
        }
    }
}
