/*
 * Tests RecordPack, the zip pack around the record format, using files in a private temp game
 * root. It covers saving with or without a password and with every compression choice, loading
 * packs and journal parts through LoadAny with readable errors, checking witness digests, and
 * merging recordings. The constructor points Paths.GameRootPath at the temp folder so
 * DefaultExportDirectory lands inside it, and Dispose restores it. xUnit makes a new instance per
 * test, so each test gets its own root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using PeakRecord;
using Xunit;

namespace PeakRecord.Tests
{
    public class RecordPackTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "peakrec-pack-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This field initializer runs before the constructor body changes GameRootPath, so it
        /// captures the real root to restore later.
        /// </summary>
        private readonly string _oldRoot = Paths.GameRootPath;

        public RecordPackTests()
        {
            Directory.CreateDirectory(_root);
            Paths.GameRootPath = _root;
        }

        public void Dispose()
        {
            Paths.GameRootPath = _oldRoot;
            // Errors during cleanup are swallowed so a leftover file cannot fail a test that
            // passed.
            try { Directory.Delete(_root, true); } catch { }
        }

        private string Out(string name) => Path.Combine(RecordPack.DefaultExportDirectory(), name);

        private static string[] Entries(string path)
        {
            // Names are sorted so the comparison does not depend on zip entry order.
            using (var zip = ZipFile.OpenRead(path)) return zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void SaveAndLoadAnyWithAndWithoutPassword()
        {
            // Confirms that the redirect is in force before anything is written.
            Assert.StartsWith(_root, RecordPack.DefaultExportDirectory());
            string plain = Out("plain.peakrec"), secret = Out("secret.peakrec");
            RecordPack.Save(plain, RecordFormatTests.Sample(), "", PackCompressionAlgorithm.Deflate, PackCompressionMode.Optimal, false);
            RecordPack.Save(secret, RecordFormatTests.Sample(), "pw", PackCompressionAlgorithm.GZip, PackCompressionMode.Fastest, true);
            Assert.Equal(new[] { "manifest.json", "payload.bin" }, Entries(plain));
            // With a password the payload is stored as payload.enc in place of payload.bin.
            Assert.Equal(new[] { "manifest.json", "payload.enc" }, Entries(secret));

            // The plain pack is opened with a null password and the encrypted one with "pw".
            foreach (var (path, password) in new[] { (plain, (string)null), (secret, "pw") })
            {
                var data = RecordPack.LoadAny(path, password, out string error);
                Assert.Null(error);
                Assert.Equal(path, data.SourcePath);
                // Two tracks, 60 samples, 2 events and 3 network events come from Sample.
                Assert.Equal((2, 60, 2, 3), (data.Tracks.Count, data.SampleCount, data.Events.Count, data.NetEvents.Count));
                var m = RecordPack.ReadManifestAny(path);
                Assert.Equal(new[] { "1:Ann", "2:Bo" }, m.players);
                Assert.Equal(data.Manifest.payloadSha256, m.payloadSha256);
                // 64 characters is a SHA-256 digest of 32 bytes written in hex.
                Assert.Equal(64, m.payloadSha256.Length);
                Assert.Equal(path == secret, m.encrypted);
                Assert.Equal(path == secret ? "GZip" : "Deflate", m.compression);
                // The key derivation count, salt, IV and HMAC are all set only for the encrypted
                // pack.
                Assert.Equal(path == secret, m.kdfIterations > 0 && m.kdfSalt != "" && m.iv != "" && m.hmac != "");
            }

            Assert.Null(RecordPack.LoadAny(secret, "wrong", out string wrong));
            Assert.Contains("密码错误", wrong);
            Assert.Null(RecordPack.LoadAny(secret, "", out string missing));
            Assert.Contains("密码", missing);
            // A wrong password and a missing one give different messages.
            Assert.NotEqual(wrong, missing);
        }

        [Fact]
        public void EveryCompressionChoiceReadsBack()
        {
            foreach (PackCompressionAlgorithm algorithm in Enum.GetValues(typeof(PackCompressionAlgorithm)))
            {
                foreach (PackCompressionMode mode in Enum.GetValues(typeof(PackCompressionMode)))
                {
                    // The file name joins algorithm and mode, so no pair overwrites another.
                    string path = Out($"{algorithm}-{mode}.peakrec");
                    RecordPack.Save(path, RecordFormatTests.Sample(), null, algorithm, mode, false);
                    var data = RecordPack.LoadAny(path, null, out string error);
                    Assert.True(data != null, error);
                    // The manifest records the choices by their enum names.
                    Assert.Equal((algorithm.ToString(), mode.ToString(), 60), (data.Manifest.compression, data.Manifest.compressionMode, data.SampleCount));
                }
            }
        }

        [Fact]
        public void JournalPartLoadsAndPacks()
        {
            var recording = RecordFormatTests.Sample();
            // The characters ':', '/' and '?' in the owner name become '_' in the part's file
            // name, which is why it starts with A_b_c_.
            recording.Manifest.ownerName = "A:b/c?";
            RecordJournal.Begin(recording);
            string part = RecordJournal.Complete(recording);
            Assert.True(RecordPack.IsJournalFile(part));
            Assert.StartsWith("A_b_c_", Path.GetFileName(part));
            // A journal part's manifest is marked recovered.
            Assert.True(RecordPack.ReadManifestAny(part).recovered);

            var loaded = RecordPack.LoadAny(part, null, out string error);
            Assert.Null(error);
            Assert.Equal((part, 60, true), (loaded.SourcePath, loaded.SampleCount, loaded.Manifest.recovered));
            string packed = Out("packed.peakrec");
            // Saving a loaded part writes an ordinary pack that is no longer a journal file.
            RecordPack.Save(packed, loaded, "", PackCompressionAlgorithm.Deflate, PackCompressionMode.Optimal, false);
            Assert.False(RecordPack.IsJournalFile(packed));
            Assert.Equal(60, RecordPack.LoadAny(packed, "", out _).SampleCount);
        }

        [Fact]
        public void LoadAnyGivesReadableErrorsForBadFiles()
        {
            string good = Out("good.peakrec");
            RecordPack.Save(good, RecordFormatTests.Sample(), "", PackCompressionAlgorithm.None, PackCompressionMode.Optimal, false);
            // Flip one byte inside the stored payload: the SHA-256 check catches it.
            string damaged = Out("damaged.peakrec");
            File.Copy(good, damaged);
            using (var zip = ZipFile.Open(damaged, ZipArchiveMode.Update))
            {
                var entry = zip.GetEntry("payload.bin");
                byte[] bytes;
                using (var s = entry.Open()) using (var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
                // XOR with 0x55 changes one middle byte, so the payload no longer matches its
                // stored SHA-256.
                bytes[bytes.Length / 2] ^= 0x55;
                // The entry is deleted and recreated to replace its content in update mode.
                entry.Delete();
                using (var s = zip.CreateEntry("payload.bin").Open()) s.Write(bytes, 0, bytes.Length);
            }
            string notZip = Out("text.peakrec");
            File.WriteAllText(notZip, "not a pack");
            string noManifest = Out("empty.peakrec");
            using (ZipFile.Open(noManifest, ZipArchiveMode.Create)) { }
            string badPart = Out("broken" + RecordJournal.PartExtension);
            File.WriteAllText(badPart, "garbage!");

            // A missing file, the damaged pack, text, an empty zip and a garbage part must each
            // give null with a non-blank error.
            foreach (var path in new[] { Out("missing.peakrec"), damaged, notZip, noManifest, badPart })
            {
                Assert.Null(RecordPack.LoadAny(path, null, out string error));
                Assert.False(string.IsNullOrWhiteSpace(error), path);
            }
            Assert.Null(RecordPack.ReadManifestAny(notZip));
            Assert.Null(RecordPack.ReadManifestAny(badPart));
        }

        [Fact]
        public void VerifyChecksDigestsAgainstSamples()
        {
            var data = RecordFormatTests.Sample();
            // All six digests from Sample match their samples.
            Assert.StartsWith("校验通过: 见证摘要吻合 6 条", RecordPack.Verify(data).Text());
            var s = data.Tracks[0].Samples[10];
            // Moving sample 10 changes the sample at 500 ms that a digest covers, so that digest
            // no longer matches.
            s.Px += 1f;
            data.Tracks[0].Samples[10] = s;
            // Actor 9 has no track, so this digest has no sample to check against.
            data.Digests.Add(new WitnessDigest { SubjectActor = 9, TimeMs = 0 });
            // Six digests become 5 matched and 1 mismatched, plus the added one that has no
            // sample.
            Assert.StartsWith("校验未通过: 见证摘要吻合 5 条, 不符 1 条, 无对应采样 1 条", RecordPack.Verify(data).Text());
        }

        [Fact]
        public void MergeJoinsTracksAndOrdersByTime()
        {
            var a = RecordFormatTests.Sample();
            var b = RecordFormatTests.Sample();
            b.Manifest.startUnixMs -= 1000;
            b.Tracks.RemoveAt(1);
            // Shifting b's samples by 25 ms makes them fall between a's, so the merge must
            // interleave them.
            foreach (var t in b.Tracks) for (int i = 0; i < t.Samples.Count; i++) { var s = t.Samples[i]; s.TimeMs += 25; t.Samples[i] = s; }
            b.Events[0].TimeMs = 500;

            var merged = RecordPack.Merge(new List<RecordData> { a, b });
            Assert.Equal((true, 2), (merged.Manifest.merged, merged.Manifest.sourceCount));
            Assert.Equal(new[] { 1, 2 }, merged.Tracks.Select(t => t.Actor));
            var times = merged.Tracks[0].Samples.Select(s => s.TimeMs).ToList();
            Assert.Equal(60, times.Count);
            Assert.Equal(times.OrderBy(t => t), times);
            // b starts 1000 ms earlier and becomes the base. a's events at 100 and 900 move to
            // 1100 and 1900, while b's at 500 and 900 stay.
            Assert.Equal(new[] { 500, 900, 1100, 1900 }, merged.Events.Select(e => e.TimeMs));
            Assert.Equal(new[] { "1:Ann", "2:Bo" }, merged.Manifest.players);
            // The merged start is the earliest source start.
            Assert.Equal(b.Manifest.startUnixMs, merged.Manifest.startUnixMs);
        }
    }
}
