/*
 * Writes and reads .peakrec packs and works on loaded records. Save serializes RecordData through
 * RecordFile, stores its size and SHA-256 in the manifest, compresses it, optionally encrypts it,
 * and writes the zip through a temp file. LoadAny reverses these steps (decrypt, decompress, hash
 * check, deserialize), or hands .part journals to RecordJournal. Merge moves several records onto
 * the earliest one's clock and combines them, and Verify recomputes witness digests against
 * samples. The manifest object is shared: Save and Encrypt fill it before it is written, and
 * LoadAny reads the compression and encryption settings back from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Newtonsoft.Json;

namespace PeakRecord
{
    /// <summary>
    /// .peakrec 录制包: zip 里放 manifest.json(完整清单) 和 RecordFile 负载。
    /// 负载按所选算法/等级压缩后存为 payload.bin; 设了密码时再用 AES-256-CBC 加密、
    /// HMAC-SHA256 签名(先加密后签名), 存为 payload.enc, 密钥由 PBKDF2-SHA256 从密码派生。
    /// </summary>
    public static class RecordPack
    {
        private const string ManifestEntry = "manifest.json";
        private const string PlainEntry = "payload.bin";
        private const string EncryptedEntry = "payload.enc";
        private const string ExportFolderName = "PeakRecords";
        /// <summary>
        /// Applies only to new packs; Decrypt uses the iteration count stored in each manifest, so
        /// older files keep loading if this changes.
        /// </summary>
        private const int KdfIterations = 100000;

        public static string DefaultExportDirectory()
        {
            return Path.Combine(Paths.GameRootPath, ExportFolderName);
        }

        /// <summary>
        /// 把玩家名变成可用于文件名的片段: 非法字符换成 '_', 去掉首尾的点和空格, 最多 32 个字符。
        /// 空名字仍返回空串。
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 || Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            string result = sb.ToString().Trim(' ', '.');
            // The 32-character cut is applied to the already trimmed result.
            return result.Length > 32 ? result.Substring(0, 32) : result;
        }

        /// <summary>清单里的玩家列表, 每条 "actor:name"。</summary>
        public static string[] BuildPlayerList(RecordData data)
        {
            if (data == null) return Array.Empty<string>();
            var list = new List<string>(data.Tracks.Count);
            foreach (var track in data.Tracks)
            {
                if (track == null) continue;
                // Example entry: "2:Remote". A null name gives "2:", and null tracks are skipped.
                list.Add(track.Actor.ToString(CultureInfo.InvariantCulture) + ":" + (track.PlayerName ?? ""));
            }
            return list.ToArray();
        }

        public static bool IsJournalFile(string path)
        {
            // The extension check ignores case.
            return !string.IsNullOrEmpty(path) && path.EndsWith(RecordJournal.PartExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 写出 .peakrec(先写临时文件再替换)。data.Manifest 会被更新为写进包里的清单。失败时抛异常。
        /// </summary>
        public static void Save(string path, RecordData data, string password,
            PackCompressionAlgorithm algorithm, PackCompressionMode mode, bool encrypted)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("保存路径为空");
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Arguments are checked before any serialization, so nothing is written when they are
            // invalid.
            if (encrypted && string.IsNullOrEmpty(password)) throw new InvalidOperationException("加密导出需要先设置密码");
            if (data.Manifest == null) data.Manifest = new RecordManifest();
            var manifest = data.Manifest;
            // The manifest is refreshed from the current data, so stale counts, duration or player
            // lists are not carried over.
            manifest.formatVersion = RecordFile.FormatVersion;
            manifest.durationMs = data.DurationMs;
            manifest.frameCount = data.SampleCount;
            manifest.players = BuildPlayerList(data);

            byte[] raw = RecordFile.Serialize(data);
            manifest.payloadSize = raw.Length;
            // The hash covers the uncompressed serialized bytes. LoadAny checks it after
            // decrypting and decompressing, so it catches damage at any stage.
            manifest.payloadSha256 = Sha256Hex(raw);
            manifest.compression = algorithm.ToString();
            manifest.compressionMode = mode.ToString();
            byte[] payload = Compress(raw, algorithm, mode);
            manifest.encrypted = encrypted;
            // Encryption fields are cleared first, so a manifest left over from an earlier
            // encrypted save keeps no salt, IV or MAC when saved unencrypted. Encrypt fills them
            // again when needed.
            manifest.kdfIterations = 0;
            manifest.kdfSalt = "";
            manifest.iv = "";
            manifest.hmac = "";
            if (encrypted) payload = Encrypt(payload, password, manifest);

            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The whole pack is built in path + ".tmp"; path is replaced only after the zip has
            // been closed.
            string temp = path + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // 地图条目先写: Embed 会填写清单里的地图字段
                    RecordMapBundle.Embed(zip, data, path);
                    WriteEntry(zip, encrypted ? EncryptedEntry : PlainEntry, payload);
                    // The manifest goes in last, after Embed and Encrypt have filled its fields.
                    WriteEntry(zip, ManifestEntry, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest, Formatting.Indented)));
                }
                // The old file is deleted first because File.Move with two arguments fails when
                // the target exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch
            {
                // The temp file is removed and the exception rethrown. A failure while writing the
                // zip leaves any existing file at path as it was.
                RecordJournal.TryDelete(temp);
                throw;
            }
        }

        /// <summary>
        /// 读取 .peakrec 或 .peakrec.part。失败返回 null, error 说明原因。
        /// </summary>
        public static RecordData LoadAny(string path, string password, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                error = "文件不存在: " + path;
                return null;
            }
            // Journal files skip the zip path entirely; RecordJournal decides whether they can be
            // read.
            if (IsJournalFile(path))
            {
                if (RecordJournal.TryLoadJournal(path, out RecordData journal, out string journalError)) return journal;
                error = "未完成的录制无法读取: " + (journalError ?? "文件头无效");
                return null;
            }
            try
            {
                RecordManifest manifest;
                byte[] payload;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    manifest = ReadManifest(zip);
                    if (manifest == null)
                    {
                        error = "不是有效的 PeakRecord 记录包 (缺少或无法解析 manifest.json)";
                        return null;
                    }
                    // The manifest's encrypted flag decides which data entry is read.
                    string entryName = manifest.encrypted ? EncryptedEntry : PlainEntry;
                    var entry = zip.GetEntry(entryName);
                    if (entry == null)
                    {
                        error = "记录包里缺少数据条目 " + entryName;
                        return null;
                    }
                    using (var input = entry.Open())
                    using (var ms = new MemoryStream())
                    {
                        input.CopyTo(ms);
                        payload = ms.ToArray();
                    }
                }
                if (manifest.encrypted)
                {
                    if (string.IsNullOrEmpty(password))
                    {
                        error = "这份记录已加密, 请先在设置里填写密码";
                        return null;
                    }
                    // Decrypt returns null on a MAC mismatch, which covers both a wrong password
                    // and altered bytes.
                    payload = Decrypt(payload, password, manifest);
                    if (payload == null)
                    {
                        error = "密码错误或文件已损坏 (HMAC 校验未通过)";
                        return null;
                    }
                }
                // An unknown compression name throws, and the catch below turns that into an error
                // message.
                byte[] raw = Decompress(payload, manifest.compression);
                // A manifest without a hash skips the check.
                if (!string.IsNullOrEmpty(manifest.payloadSha256)
                    && !string.Equals(Sha256Hex(raw), manifest.payloadSha256, StringComparison.OrdinalIgnoreCase))
                {
                    error = "数据校验失败 (SHA256 不符), 文件已损坏";
                    return null;
                }
                var data = RecordFile.Deserialize(raw);
                // Manifest comes from the zip's manifest.json, and SourcePath records where the
                // data was loaded from.
                data.Manifest = manifest;
                data.SourcePath = path;
                return data;
            }
            catch (Exception ex)
            {
                // Any other failure (bad zip, bad Base64, deserialize error) becomes an error
                // string instead of an exception.
                error = "文件已损坏或无法读取: " + ex.Message;
                return null;
            }
        }

        /// <summary>只读清单(包里的 manifest.json, 或 journal 最后一批的清单); 读不到返回 null。</summary>
        public static RecordManifest ReadManifestAny(string path)
        {
            try
            {
                if (IsJournalFile(path))
                {
                    if (!RecordJournal.TryReadJournalManifest(path, out RecordManifest journal)) return null;
                    // A manifest read from a journal is marked recovered.
                    journal.recovered = true;
                    return journal;
                }
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    return ReadManifest(zip);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 把几份记录合成一份: 清单、名单取最早开始的那份, 后来的记录按开始时间之差挪到它的时间轴上,
        /// 同一 actor 的轨迹接在一起, 其余列表合并后按时间排序。
        /// 源记录会被改动(时间平移, 轨迹对象并入结果), 合并后不要再单独使用源记录。
        /// </summary>
        public static RecordData Merge(List<RecordData> sources)
        {
            var merged = new RecordData();
            // A source without a manifest counts as starting at 0.
            Func<RecordData, long> start = d => d.Manifest != null ? d.Manifest.startUnixMs : 0L;
            // Null sources are dropped; OrderBy is stable, so sources with equal start times keep
            // their input order.
            var list = (sources ?? new List<RecordData>()).Where(d => d != null).OrderBy(start).ToList();
            if (list.Count == 0) return merged;
            // The manifest is cloned, so the edits at the end do not change the earliest source's
            // manifest. Roster and StatusCaps below are shared by reference.
            merged.Manifest = (list[0].Manifest ?? new RecordManifest()).Clone();
            merged.Roster = list[0].Roster;
            merged.StatusCaps = list[0].StatusCaps;
            foreach (var d in list)
            {
                // Example: a source that started 2500 ms after the earliest one has all its times
                // increased by 2500.
                Shift(d, (int)(start(d) - start(list[0])));
                foreach (var track in d.Tracks)
                {
                    // The first track seen for an actor is taken as-is, and later tracks for that
                    // actor only add their samples; their names and other fields are ignored.
                    var existing = merged.Tracks.Find(t => t.Actor == track.Actor);
                    if (existing == null) merged.Tracks.Add(track);
                    else existing.Samples.AddRange(track.Samples);
                }
                merged.Events.AddRange(d.Events);
                merged.ItemSnapshots.AddRange(d.ItemSnapshots);
                merged.Voice.AddRange(d.Voice);
                merged.Digests.AddRange(d.Digests);
                merged.Spawns.AddRange(d.Spawns);
                merged.Inventories.AddRange(d.Inventories);
                merged.Skeletons.AddRange(d.Skeletons);
                merged.Rpcs.AddRange(d.Rpcs);
                merged.Syncs.AddRange(d.Syncs);
                merged.NetEvents.AddRange(d.NetEvents);
                merged.Lines.AddRange(d.Lines);
                merged.Visuals.AddRange(d.Visuals);
                // Falls back to a later source's roster when the earliest one has none or it is
                // empty.
                if ((merged.Roster == null || merged.Roster.Count == 0) && d.Roster != null) merged.Roster = d.Roster;
                if (merged.StatusCaps == null) merged.StatusCaps = d.StatusCaps;
            }
            foreach (var track in merged.Tracks)
            {
                // 两份记录都录到同一时刻时只留一个样本, 保证时间严格递增
                var samples = track.Samples.OrderBy(s => s.TimeMs).ToList();
                track.Samples.Clear();
                // After the stable sort, the earliest-starting source's sample wins when two share
                // a TimeMs, because its samples were appended first.
                foreach (var s in samples)
                    if (track.Samples.Count == 0 || track.Samples[track.Samples.Count - 1].TimeMs != s.TimeMs) track.Samples.Add(s);
            }
            SortByTime(merged.Events, e => e.TimeMs);
            SortByTime(merged.ItemSnapshots, s => s.TimeMs);
            SortByTime(merged.Voice, v => v.StartMs);
            SortByTime(merged.Digests, g => g.TimeMs);
            SortByTime(merged.Spawns, s => s.TimeMs);
            SortByTime(merged.Inventories, s => s.TimeMs);
            SortByTime(merged.Skeletons, s => s.TimeMs);
            SortByTime(merged.Rpcs, r => r.TimeMs);
            SortByTime(merged.Syncs, s => s.TimeMs);
            SortByTime(merged.NetEvents, e => e.TimeMs);
            SortByTime(merged.Lines, l => l.TimeMs);
            SortByTime(merged.Visuals, v => v.TimeMs);

            var m = merged.Manifest;
            m.merged = true;
            m.sourceCount = list.Count;
            // The end time is the latest end across sources; durationMs and frameCount are
            // recomputed from the merged data.
            m.endServerTime = list.Max(d => d.Manifest != null ? d.Manifest.endServerTime : 0);
            m.durationMs = merged.DurationMs;
            m.frameCount = merged.SampleCount;
            m.players = BuildPlayerList(merged);
            return merged;
        }

        // 记录里所有相对开始的时刻都加上 ms
        private static void Shift(RecordData d, int ms)
        {
            // The earliest source always gets offset 0 and is left untouched.
            if (ms == 0) return;
            foreach (var track in d.Tracks)
                for (int i = 0; i < track.Samples.Count; i++) { var s = track.Samples[i]; s.TimeMs += ms; track.Samples[i] = s; }
            for (int i = 0; i < d.Digests.Count; i++) { var g = d.Digests[i]; g.TimeMs += ms; d.Digests[i] = g; }
            foreach (var e in d.Events) e.TimeMs += ms;
            foreach (var s in d.ItemSnapshots) s.TimeMs += ms;
            foreach (var v in d.Voice) { v.StartMs += ms; v.EndMs += ms; }
            // RemovedTimeMs is shifted only for removed spawns, so an unset removal time stays
            // unset.
            foreach (var s in d.Spawns) { s.TimeMs += ms; if (s.Removed) s.RemovedTimeMs += ms; }
            foreach (var s in d.Inventories) s.TimeMs += ms;
            foreach (var s in d.Skeletons) s.TimeMs += ms;
            foreach (var r in d.Rpcs) r.TimeMs += ms;
            foreach (var s in d.Syncs) s.TimeMs += ms;
            foreach (var e in d.NetEvents) e.TimeMs += ms;
            foreach (var l in d.Lines) l.TimeMs += ms;
            foreach (var v in d.Visuals) v.TimeMs += ms;
        }

        /// <summary>
        /// 逐条核对见证摘要: 按摘要时刻找到被记录者的样本, 重新计算 RecordFile.ComputeDigest 比较。
        /// </summary>
        public static VerifyResult Verify(RecordData data)
        {
            var result = new VerifyResult();
            if (data == null) return result;
            result.Tracks = data.Tracks.Count;
            result.Samples = data.SampleCount;
            // Each digest is counted exactly once, as matched, mismatched or unchecked when no
            // sample exists at its time.
            foreach (var digest in data.Digests)
            {
                var track = data.Tracks.Find(t => t.Actor == digest.SubjectActor);
                // FindSample's binary search requires the track's samples to be sorted by TimeMs.
                int index = track == null ? -1 : FindSample(track.Samples, digest.TimeMs);
                if (index < 0)
                {
                    result.Unchecked++;
                    continue;
                }
                bool match = false;
                // Several samples can share the digest's time; the loop stops at the first one
                // whose recomputed hash matches.
                for (int i = index; i < track.Samples.Count && track.Samples[i].TimeMs == digest.TimeMs && !match; i++)
                    match = RecordFile.ComputeDigest(track.Samples[i]) == digest.Hash;
                if (match) result.Matched++;
                else result.Mismatched++;
            }
            return result;
        }

        public sealed class VerifyResult
        {
            internal int Tracks;
            internal int Samples;
            internal int Matched;
            internal int Mismatched;
            internal int Unchecked;

            public string Text()
            {
                string scope = $"(轨迹 {Tracks} 条, 采样 {Samples} 个)";
                // With no digests at all, the result is reported as nothing to check rather than
                // as a pass.
                if (Matched + Mismatched + Unchecked == 0) return "没有可核对的见证摘要 " + scope;
                if (Mismatched == 0)
                    return $"校验通过: 见证摘要吻合 {Matched} 条, 无对应采样 {Unchecked} 条 " + scope;
                return $"校验未通过: 见证摘要吻合 {Matched} 条, 不符 {Mismatched} 条, 无对应采样 {Unchecked} 条 " + scope;
            }
        }

        // 第一个 TimeMs == time 的样本下标(样本按时间排序), 没有返回 -1
        private static int FindSample(List<CharacterSample> samples, int time)
        {
            // Lower-bound binary search. Example: times [0, 50, 50, 100] with time 50 narrow to lo
            // = 1, the first 50.
            int lo = 0, hi = samples.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (samples[mid].TimeMs < time) lo = mid + 1;
                else hi = mid;
            }
            return lo < samples.Count && samples[lo].TimeMs == time ? lo : -1;
        }

        private static void SortByTime<T>(List<T> list, Func<T, int> time)
        {
            // OrderBy 是稳定排序: 同一时刻的条目保持原来的先后
            var ordered = list.OrderBy(time).ToList();
            list.Clear();
            list.AddRange(ordered);
        }

        private static RecordManifest ReadManifest(ZipArchive zip)
        {
            var entry = zip.GetEntry(ManifestEntry);
            if (entry == null) return null;
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
            {
                var manifest = JsonConvert.DeserializeObject<RecordManifest>(reader.ReadToEnd());
                // A manifest that parses but fails IsValid is treated like a missing one.
                return manifest != null && manifest.IsValid ? manifest : null;
            }
        }

        private static void WriteEntry(ZipArchive zip, string name, byte[] bytes)
        {
            // The payload was already compressed, or deliberately left raw, by Compress, so zip
            // entries are stored as they are.
            var entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
            using (var output = entry.Open()) output.Write(bytes, 0, bytes.Length);
        }

        private static byte[] Compress(byte[] raw, PackCompressionAlgorithm algorithm, PackCompressionMode mode)
        {
            if (algorithm == PackCompressionAlgorithm.None) return raw;
            using (var ms = new MemoryStream(raw.Length / 2 + 64))
            {
                // leaveOpen is true so that disposing the compressor writes its final block into
                // ms while ms stays usable. ToArray must come after the inner using ends, or the
                // tail would be missing.
                using (Stream z = algorithm == PackCompressionAlgorithm.GZip
                    ? new GZipStream(ms, Level(mode), true)
                    : (Stream)new DeflateStream(ms, Level(mode), true))
                    z.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        private static CompressionLevel Level(PackCompressionMode mode)
        {
            switch (mode)
            {
                case PackCompressionMode.Fastest: return CompressionLevel.Fastest;
                case PackCompressionMode.NoCompression: return CompressionLevel.NoCompression;
                // SmallestSize(3) 只有较新的运行时才有, 没有时按 Optimal
                case PackCompressionMode.SmallestSize:
                    return Enum.IsDefined(typeof(CompressionLevel), 3) ? (CompressionLevel)3 : CompressionLevel.Optimal;
                default: return CompressionLevel.Optimal;
            }
        }

        private static byte[] Decompress(byte[] packed, string compression)
        {
            // Parses the name case-insensitively; Save stores it through algorithm.ToString().
            if (!Enum.TryParse(compression, true, out PackCompressionAlgorithm algorithm))
                throw new InvalidDataException("不支持的压缩算法: " + compression);
            if (algorithm == PackCompressionAlgorithm.None) return packed;
            using (var src = new MemoryStream(packed))
            using (Stream z = algorithm == PackCompressionAlgorithm.GZip
                ? new GZipStream(src, CompressionMode.Decompress)
                : (Stream)new DeflateStream(src, CompressionMode.Decompress))
            using (var dst = new MemoryStream(packed.Length * 2 + 64))
            {
                z.CopyTo(dst);
                return dst.ToArray();
            }
        }

        private static byte[] Encrypt(byte[] plain, string password, RecordManifest manifest)
        {
            // A fresh random salt and IV are drawn on every save, so the same password and data
            // never give the same ciphertext.
            byte[] salt = RandomBytes(16);
            byte[] iv = RandomBytes(16);
            DeriveKeys(password, salt, KdfIterations, out byte[] key, out byte[] macKey);
            byte[] cipher;
            using (var aes = NewAes(key, iv))
            using (var encryptor = aes.CreateEncryptor())
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            manifest.kdfIterations = KdfIterations;
            manifest.kdfSalt = Convert.ToBase64String(salt);
            manifest.iv = Convert.ToBase64String(iv);
            // The MAC covers the IV and the ciphertext (encrypt, then MAC) and is stored in Base64
            // next to the salt and IV.
            manifest.hmac = Convert.ToBase64String(Mac(macKey, iv, cipher));
            return cipher;
        }

        // HMAC 不符(密码错误或数据被改)时返回 null
        private static byte[] Decrypt(byte[] cipher, string password, RecordManifest manifest)
        {
            if (manifest.kdfIterations <= 0) throw new InvalidDataException("清单缺少密钥派生参数");
            byte[] salt = Convert.FromBase64String(manifest.kdfSalt ?? "");
            byte[] iv = Convert.FromBase64String(manifest.iv ?? "");
            byte[] expected = Convert.FromBase64String(manifest.hmac ?? "");
            DeriveKeys(password, salt, manifest.kdfIterations, out byte[] key, out byte[] macKey);
            byte[] actual = Mac(macKey, iv, cipher);
            // Every byte is compared without stopping early, and a length difference is folded
            // into diff, so any mismatch leaves diff nonzero.
            int diff = actual.Length ^ expected.Length;
            for (int i = 0; i < actual.Length && i < expected.Length; i++) diff |= actual[i] ^ expected[i];
            // The MAC is checked before decrypting, so a wrong password returns null instead of
            // failing later in the padding check.
            if (diff != 0) return null;
            using (var aes = NewAes(key, iv))
            using (var decryptor = aes.CreateDecryptor())
                return decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        }

        // 派生 64 字节: 前 32 字节作 AES 密钥, 后 32 字节作 HMAC 密钥
        private static void DeriveKeys(string password, byte[] salt, int iterations, out byte[] key, out byte[] macKey)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                byte[] material = kdf.GetBytes(64);
                key = material.Take(32).ToArray();
                macKey = material.Skip(32).ToArray();
            }
        }

        private static Aes NewAes(byte[] key, byte[] iv)
        {
            var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        private static byte[] Mac(byte[] macKey, byte[] iv, byte[] cipher)
        {
            using (var hmac = new HMACSHA256(macKey))
            {
                // The IV is fed before the ciphertext, the same order Encrypt used when it created
                // the stored MAC.
                hmac.TransformBlock(iv, 0, iv.Length, null, 0);
                hmac.TransformFinalBlock(cipher, 0, cipher.Length);
                return hmac.Hash;
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                // Produces lowercase hex; LoadAny compares it with the stored value ignoring case.
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
