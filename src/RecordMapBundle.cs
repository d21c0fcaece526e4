/*
 * Packs the current level's standalone map asset bundle into a record zip, and at playback
 * extracts it into a disk cache and loads it as the scene source. When a record is saved, Embed
 * first tries to copy the bundle entry from the record being re-saved. Otherwise it finds a local
 * bundle under StreamingAssets/maps and copies that in. Both paths stream through CopyAndHash and
 * fill the manifest's entry name, size, SHA-256 and bundle name. At playback, PrepareScene runs
 * BuildCachePath, EnsureCache, LoadBundle, then MatchScene or FirstScene. Static state holds the
 * one loaded bundle, a memo of the last verified cache file, and a log-once flag; failures are
 * logged and turned into empty results or cleared manifest fields.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace PeakRecord
{
    // 把当前关卡的 levelsN-M.assetBundle 一起写进记录(封装), 并在回放时
    // 把它解出来当成场景来源加载。
    internal static class RecordMapBundle
    {
        /// <summary>
        /// Locally embedded bundles are stored under the entry name "map/" plus the bundle's file
        /// name.
        /// </summary>
        private const string EntryPrefix = "map/";

        // 解出的地图包缓存目录(位于 persistentDataPath/PeakRecord 下)。
        private const string CacheFolderName = "mapcache";
        // 复制与校验以 256 KiB 为单位分块进行。
        private const int BufferSize = 256 * 1024;
        /// <summary>
        /// 2048 × 1048576 bytes = 2 GiB; the bound on an entry's length when reading a bundle back
        /// out of a record zip, looser than the 128 MiB cap used when embedding.
        /// </summary>
        private const long MaxBundleBytes = 2048L * 1048576L;
        // 超过该大小的地图包不嵌入记录。
        private const long MaxEmbedBytes = 128L * 1048576L;

        /// <summary>
        /// Shared by LogScanOnce and LogFoundOnce: after the first scan message is logged, later
        /// ones are dropped; nothing in this class resets it.
        /// </summary>
        private static bool _scanLogged;
        /// <summary>
        /// Only one embedded bundle stays loaded at a time; LoadBundle unloads this one when a
        /// different cache path is requested.
        /// </summary>
        private static AssetBundle _bundle;
        private static string _bundlePath = "";
        /// <summary>
        /// Path, length and UTC write time of the last cache file that was hashed or freshly
        /// extracted; IsCacheGood skips rehashing while all three still match the file on disk.
        /// </summary>
        private static string _verifiedCachePath = "";
        private static long _verifiedCacheSize;
        private static DateTime _verifiedCacheTime;

        /// <summary>
        /// Returns the bundle path to embed, or null. allLevels.assetBundle wins whenever it
        /// exists, regardless of level index. Otherwise the maps folder must exist and the index
        /// must be at least 0. Among files whose name holds "levels" and parses to a covering
        /// range, the smallest non-empty file is taken. Example: index 5, with levels0-9 at 300 MB
        /// and levels4-7 at 40 MB, gives levels4-7. That choice then passes the size cap in
        /// AcceptEmbedCandidate.
        /// </summary>
        internal static string FindLocalBundle(int levelIndex)
        {
            try
            {
                string streamingAssets = Application.streamingAssetsPath;
                if (string.IsNullOrEmpty(streamingAssets))
                {
                    LogScanOnce("[地图封装] 读不到 StreamingAssets 路径, 已跳过封装; 回放将按游戏当前地图集恢复。");
                    return null;
                }
                string mapsDir = Path.Combine(streamingAssets, "maps");
                string allLevels = Path.Combine(mapsDir, "allLevels.assetBundle");
                if (File.Exists(allLevels))
                    return AcceptEmbedCandidate(allLevels);
                if (!Directory.Exists(mapsDir))
                {
                    LogScanOnce("[地图封装] 未找到独立地图包目录 " + mapsDir + " —— 当前版本地图在 data.unity3d 中, 已跳过封装; 回放将按游戏当前地图集恢复。");
                    return null;
                }
                if (levelIndex < 0)
                {
                    LogScanOnce("[地图封装] 记录没有关卡索引, 新版本多地图包无法确定该封装哪一个 —— 已跳过封装; 同 build 回放使用本机地图包。");
                    return null;
                }
                string best = null;
                long bestLength = 0L;
                foreach (string file in Directory.GetFiles(mapsDir))
                {
                    string name = Path.GetFileName(file);
                    int min, max;
                    if (name.IndexOf("levels", StringComparison.OrdinalIgnoreCase) < 0
                        || !name.EndsWith(".assetBundle", StringComparison.OrdinalIgnoreCase)
                        || !TryParseBundleRange(name, out min, out max)
                        || levelIndex < min || levelIndex > max)
                        continue;
                    long length;
                    try { length = new FileInfo(file).Length; }
                    catch { continue; }
                    // Zero-length files never win, and on equal sizes the file met first in
                    // Directory.GetFiles order is kept.
                    if (length > 0L && (best == null || length < bestLength))
                    {
                        best = file;
                        bestLength = length;
                    }
                }
                if (best == null)
                {
                    LogScanOnce("[地图封装] 当前目录里没有覆盖关卡索引 " + levelIndex.ToString() + " 的地图包 —— 已跳过封装。");
                    return null;
                }
                return AcceptEmbedCandidate(best);
            }
            catch (Exception ex)
            {
                LogScanOnce("[地图封装] 查找独立地图包失败: " + ex.Message + "; 回放将按游戏当前地图集恢复。");
                return null;
            }
        }

        /// <summary>
        /// Reads the text between the first "levels" and the last '.' as "min-max":
        /// "levels4-7.assetBundle" gives "4-7", so min is 4 and max is 7. "levels7-4" fails the max
        /// &gt;= min check.
        /// </summary>
        private static bool TryParseBundleRange(string fileName, out int min, out int max)
        {
            min = 0;
            max = -1;
            try
            {
                // Callers pass only names containing "levels", so start is the index just past
                // that word.
                int start = fileName.IndexOf("levels", StringComparison.OrdinalIgnoreCase) + "levels".Length;
                int dot = fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                if (start < 0 || dot <= start)
                    return false;
                string range = fileName.Substring(start, dot - start);
                string[] parts = range.Split('-');
                // A leading minus sign breaks the split: "-1-3" gives three parts, so negative
                // ranges are rejected.
                return parts.Length == 2
                    && int.TryParse(parts[0], out min)
                    && int.TryParse(parts[1], out max)
                    && max >= min;
            }
            catch
            {
                return false;
            }
        }

        // 优先取场景名末尾 _<关卡索引>, 否则按 manifest.levelIndex 折算到地图槽位。
        private static int ResolveSceneLevelIndex(RecordManifest manifest)
        {
            if (manifest == null)
                return -1;
            try
            {
                // A numeric suffix after the last underscore wins: "Level_3" gives 3, while a
                // non-numeric suffix falls through to the manifest index.
                string scene = manifest.sceneName ?? "";
                int sep = scene.LastIndexOf('_');
                int levelIndex;
                if (sep >= 0 && int.TryParse(scene.Substring(sep + 1), out levelIndex))
                    return levelIndex;
            }
            catch
            {
            }
            try
            {
                // Folds the index into the slot count: index 13 with 8 slots gives 5. A count of 0
                // or less leaves the index unchanged.
                if (manifest.levelIndex >= 0)
                {
                    int total = GameMapCatalog.SlotCount;
                    return total > 0 ? manifest.levelIndex % total : manifest.levelIndex;
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Applies the 128 MiB embed cap and logs once which file was chosen or why it was refused;
        /// failing to read the length yields null as well.
        /// </summary>
        private static string AcceptEmbedCandidate(string file)
        {
            try
            {
                long length = new FileInfo(file).Length;
                if (length > MaxEmbedBytes)
                {
                    LogScanOnce("[地图封装] 地图包 " + Path.GetFileName(file) + " 大小 " + MbText(length)
                        + " 超过封装上限 " + MbText(MaxEmbedBytes)
                        + " —— 不嵌入记录; 同版本回放将直接使用本机地图包。");
                    return null;
                }
                LogFoundOnce(file);
                return file;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a manifest if none exists. When the manifest already names a map entry, it
        /// reuses that entry from the source record. If that fails after the entry was already
        /// created in the output zip, no local bundle is added and the manifest stays cleared. If
        /// it fails before then, the manifest is cleared and the local search runs.
        /// </summary>
        internal static void Embed(ZipArchive zip, RecordData data, string targetPath = null)
        {
            if (zip == null || data == null)
                return;
            try
            {
                if (data.Manifest == null)
                    data.Manifest = new RecordManifest();
                RecordManifest manifest = data.Manifest;
                if (!string.IsNullOrEmpty(manifest.mapBundleEntry))
                {
                    bool entryTouched;
                    if (TryReuseSourceBundle(zip, data, manifest, targetPath, out entryTouched))
                        return;
                    ClearFields(manifest);
                    if (entryTouched)
                    {
                        Plugin.Log?.LogWarning("[地图封装] 复用记录自带地图失败, 本次不封装地图(记录其余内容不受影响)。");
                        return;
                    }
                }
                // A level index of -1 makes FindLocalBundle skip embedding unless
                // allLevels.assetBundle exists.
                string file = FindLocalBundle(ResolveSceneLevelIndex(data.Manifest));
                if (string.IsNullOrEmpty(file))
                    return;
                EmbedLocal(zip, manifest, file);
            }
            catch (Exception ex)
            {
                // Clears the manifest so it cannot point at an entry whose copy did not finish.
                ClearFields(data.Manifest);
                Plugin.Log?.LogWarning("[地图封装] 封装地图失败(记录其余内容不受影响): " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the manifest's map entry from the source record file into the output zip. The
        /// entry name must not clash with the zip's reserved entries. The source must exist and
        /// must not be the output file, since it would then be read while being rewritten. The
        /// source entry must exist and be between 1 byte and 2 GiB long, and its length must match
        /// any size stored in the manifest.
        /// </summary>
        private static bool TryReuseSourceBundle(ZipArchive zip, RecordData data, RecordManifest manifest,
            string targetPath, out bool entryTouched)
        {
            entryTouched = false;
            string entryName = manifest.mapBundleEntry;
            if (string.Equals(entryName, "manifest.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entryName, "payload.bin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entryName, "payload.enc", StringComparison.OrdinalIgnoreCase))
            {
                Plugin.Log?.LogWarning("[地图封装] 记录里的地图条目名与保留条目冲突: " + entryName + ", 改为使用本机地图包。");
                return false;
            }
            string sourcePath = data.SourcePath;
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                return false;
            if (!string.IsNullOrEmpty(targetPath) && SamePath(sourcePath, targetPath))
            {
                Plugin.Log?.LogWarning("[地图封装] 源记录与目标文件相同, 无法边读边写, 改为使用本机地图包。");
                return false;
            }
            try
            {
                using (FileStream stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive source = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry sourceEntry = source.GetEntry(manifest.mapBundleEntry);
                    if (sourceEntry == null)
                    {
                        Plugin.Log?.LogWarning("[地图封装] 源记录里没有地图条目 " + manifest.mapBundleEntry + ", 改为使用本机地图包。");
                        return false;
                    }
                    if (sourceEntry.Length <= 0L || sourceEntry.Length > MaxBundleBytes)
                    {
                        Plugin.Log?.LogWarning("[地图封装] 源记录地图条目大小异常(" + sourceEntry.Length.ToString() + " 字节), 改为使用本机地图包。");
                        return false;
                    }
                    if (manifest.mapBundleSize > 0L && sourceEntry.Length != manifest.mapBundleSize)
                    {
                        Plugin.Log?.LogWarning("[地图封装] 源记录地图条目大小与清单不符(清单 " + manifest.mapBundleSize.ToString()
                            + " / 实际 " + sourceEntry.Length.ToString() + "), 改为使用本机地图包。");
                        return false;
                    }
                    ZipArchiveEntry targetEntry = zip.CreateEntry(manifest.mapBundleEntry, CompressionLevel.NoCompression);
                    // Set right after CreateEntry, so any later failure, including an exception
                    // during the copy, reports to Embed that the output zip already holds this
                    // entry.
                    entryTouched = true;
                    long size;
                    string hash;
                    using (Stream input = sourceEntry.Open())
                    using (Stream output = targetEntry.Open())
                    {
                        hash = CopyAndHash(input, output, out size);
                    }
                    // The hash is compared only when the manifest carries one; ToHex emits
                    // uppercase, so the comparison ignores case.
                    if (!string.IsNullOrEmpty(manifest.mapBundleSha256)
                        && !string.Equals(hash, manifest.mapBundleSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Plugin.Log?.LogWarning("[地图封装] 源记录地图条目 SHA256 校验失败(清单 " + Prefix(manifest.mapBundleSha256)
                            + " / 实际 " + Prefix(hash) + ")。");
                        return false;
                    }
                    // On success the size always takes the measured value, while hash and name are
                    // filled only when missing.
                    manifest.mapBundleSize = size;
                    if (string.IsNullOrEmpty(manifest.mapBundleSha256))
                        manifest.mapBundleSha256 = hash;
                    if (string.IsNullOrEmpty(manifest.mapBundleName))
                        manifest.mapBundleName = Path.GetFileName(manifest.mapBundleEntry);
                    Plugin.Log?.LogInfo("[地图封装] 复用记录自带地图: " + manifest.mapBundleName + " (" + MbText(size)
                        + ", SHA256=" + Prefix(hash) + ")");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[地图封装] 读取源记录地图条目失败, 改为使用本机地图包: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks the file again: empty or over 128 MiB clears the manifest and skips it. Otherwise
        /// it copies the file while hashing and writes all four manifest fields only after the copy
        /// succeeds. Exceptions go to Embed's catch, which clears the manifest.
        /// </summary>
        private static void EmbedLocal(ZipArchive zip, RecordManifest manifest, string file)
        {
            FileInfo info = new FileInfo(file);
            long length = info.Length;
            if (length <= 0L)
            {
                Plugin.Log?.LogWarning("[地图封装] 地图包为空, 已跳过: " + file);
                ClearFields(manifest);
                return;
            }
            if (length > MaxEmbedBytes)
            {
                Plugin.Log?.LogWarning("[地图封装] 地图包 " + info.Name + " 大小 " + MbText(length) + " 超过封装上限 "
                    + MbText(MaxEmbedBytes) + ", 已跳过封装; 同版本回放使用本机地图包。");
                ClearFields(manifest);
                return;
            }
            string entryName = EntryPrefix + info.Name;
            Stopwatch watch = Stopwatch.StartNew();
            ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression);
            long size;
            string hash;
            using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Stream output = entry.Open())
            {
                hash = CopyAndHash(input, output, out size);
            }
            watch.Stop();
            manifest.mapBundleEntry = entryName;
            manifest.mapBundleSha256 = hash;
            manifest.mapBundleSize = size;
            manifest.mapBundleName = info.Name;
            Plugin.Log?.LogInfo("[地图封装] 已封装独立地图包: " + info.Name + " (" + MbText(size) + ", SHA256=" + Prefix(hash)
                + "), 耗时 " + watch.ElapsedMilliseconds.ToString() + "ms");
        }

        /// <summary>
        /// Returns the scene path to load from the embedded bundle, or "" to keep the game's
        /// current map. note is left empty when the record declares no embedded map; otherwise it
        /// explains the outcome. The recorded scene is matched by name first, and if that fails the
        /// first non-empty path in the bundle is used with a warning.
        /// </summary>
        internal static string PrepareScene(RecordData data, string recordedScene, out string note)
        {
            note = "";
            RecordManifest manifest = data == null ? null : data.Manifest;
            if (manifest == null || string.IsNullOrEmpty(manifest.mapBundleEntry))
                return "";
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                string sourcePath = data.SourcePath;
                if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                {
                    note = "记录声明了封装地图, 但源记录文件不可读, 已回退到游戏当前地图。";
                    Plugin.Log?.LogWarning("[地图还原] " + note);
                    return "";
                }
                string cachePath = BuildCachePath(manifest);
                bool reused;
                string error;
                if (!EnsureCache(sourcePath, manifest, cachePath, out reused, out error))
                {
                    note = error + "; 已回退到游戏当前地图。";
                    Plugin.Log?.LogWarning("[地图还原] " + note);
                    return "";
                }
                AssetBundle bundle = LoadBundle(cachePath, out error);
                if (bundle == null)
                {
                    note = error + "; 已回退到游戏当前地图。";
                    Plugin.Log?.LogWarning("[地图还原] " + note);
                    return "";
                }
                string[] scenes = bundle.GetAllScenePaths();
                if (scenes == null || scenes.Length == 0)
                {
                    note = "封装地图包里没有任何场景, 已回退到游戏当前地图。";
                    Plugin.Log?.LogWarning("[地图还原] " + note);
                    return "";
                }
                string scene = MatchScene(scenes, recordedScene);
                string name = string.IsNullOrEmpty(manifest.mapBundleName)
                    ? Path.GetFileName(manifest.mapBundleEntry) : manifest.mapBundleName;
                long size = manifest.mapBundleSize;
                // A size missing from the manifest is taken from the cache file, only for the log
                // label.
                if (size <= 0L)
                {
                    try { size = new FileInfo(cachePath).Length; }
                    catch { }
                }
                string label = name + " (" + MbText(size) + ", SHA256=" + Prefix(manifest.mapBundleSha256) + ")";
                if (!string.IsNullOrEmpty(scene))
                {
                    note = "使用记录内封装地图 " + label + (reused ? " [缓存]" : " [已解包]") + ", 场景: " + scene
                        + ", 耗时 " + watch.ElapsedMilliseconds.ToString() + "ms";
                    Plugin.Log?.LogInfo("[地图还原] " + note);
                    return scene;
                }
                scene = FirstScene(scenes);
                if (string.IsNullOrEmpty(scene))
                {
                    note = "封装地图包里的场景路径全部为空, 已回退到游戏当前地图。";
                    Plugin.Log?.LogWarning("[地图还原] " + note);
                    return "";
                }
                if (string.IsNullOrEmpty(recordedScene))
                    note = "使用记录内封装地图 " + label + ", 但记录没有场景名, 改用包内第一条: " + scene;
                else
                    note = "使用记录内封装地图 " + label + ", 但包内没有与记录场景 " + recordedScene + " 匹配的场景, 改用包内第一条: " + scene;
                Plugin.Log?.LogWarning("[地图还原] " + note);
                return scene;
            }
            catch (Exception ex)
            {
                note = "从记录内封装地图恢复失败: " + ex.Message + "; 已回退到游戏当前地图。";
                Plugin.Log?.LogWarning("[地图还原] " + note);
                return "";
            }
        }

        /// <summary>
        /// Names the cache file by the manifest's SHA-256, so records carrying the same bundle
        /// share one file. A hash that is not 16 to 64 hex characters is replaced by "auto-" plus
        /// the SHA-256 of the entry name. Also creates the cache folder.
        /// </summary>
        private static string BuildCachePath(RecordManifest manifest)
        {
            string folder = Path.Combine(Application.persistentDataPath, "PeakRecord", CacheFolderName);
            Directory.CreateDirectory(folder);
            string key = manifest.mapBundleSha256;
            if (!IsHex(key) || key.Length < 16 || key.Length > 64)
                key = "auto-" + Sha256Hex(Encoding.UTF8.GetBytes(manifest.mapBundleEntry ?? ""));
            return Path.Combine(folder, key + ".assetBundle");
        }

        /// <summary>
        /// Accepts only 0-9, a-f and A-F; null or empty text is not hex.
        /// </summary>
        private static bool IsHex(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reuses an existing cache file that passes IsCacheGood. Otherwise it extracts into a
        /// uniquely named temp file beside it, checks the hash, replaces the old file and records
        /// the verified memo. The temp file is deleted on every failure, so cachePath only ever
        /// receives a fully written, hash-checked file.
        /// </summary>
        private static bool EnsureCache(string sourcePath, RecordManifest manifest, string cachePath,
            out bool reused, out string error)
        {
            reused = false;
            error = "";
            if (File.Exists(cachePath))
            {
                Stopwatch checkWatch = Stopwatch.StartNew();
                if (IsCacheGood(cachePath, manifest))
                {
                    reused = true;
                    Plugin.Log?.LogInfo("[地图还原] 复用地图缓存: " + cachePath + " (校验耗时 "
                        + checkWatch.ElapsedMilliseconds.ToString() + "ms)");
                    return true;
                }
            }
            Stopwatch watch = Stopwatch.StartNew();
            string tempPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                long size;
                string hash, extractError;
                if (!ExtractEntry(sourcePath, manifest, tempPath, out size, out hash, out extractError))
                {
                    TryDelete(tempPath);
                    error = extractError;
                    return false;
                }
                if (!string.IsNullOrEmpty(manifest.mapBundleSha256)
                    && !string.Equals(hash, manifest.mapBundleSha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(tempPath);
                    error = "封装地图 SHA256 校验失败 (清单 " + Prefix(manifest.mapBundleSha256) + " / 实际 " + Prefix(hash) + ")";
                    return false;
                }
                // File.Move throws when the destination exists, so an old or rejected cache file
                // is removed first.
                if (File.Exists(cachePath))
                    File.Delete(cachePath);
                File.Move(tempPath, cachePath);
                _verifiedCachePath = cachePath;
                _verifiedCacheSize = size;
                // The write time is read after the move so the memo matches what IsCacheGood will
                // later see.
                _verifiedCacheTime = File.GetLastWriteTimeUtc(cachePath);
                Plugin.Log?.LogInfo("[地图还原] 已从记录解出地图包: " + MbText(size) + ", SHA256=" + Prefix(hash)
                    + ", 耗时 " + watch.ElapsedMilliseconds.ToString() + "ms");
                return true;
            }
            catch (Exception ex)
            {
                TryDelete(tempPath);
                error = "解出封装地图失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Applies the same entry checks as the reuse path, then streams the entry into tempPath
        /// while hashing. FileShare.Delete lets other code delete or rename the record file while
        /// it is open. Exceptions go to EnsureCache's catch.
        /// </summary>
        private static bool ExtractEntry(string zipPath, RecordManifest manifest, string tempPath,
            out long size, out string sha, out string error)
        {
            size = 0L;
            sha = "";
            error = "";
            using (FileStream stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry = archive.GetEntry(manifest.mapBundleEntry);
                if (entry == null)
                {
                    error = "记录 zip 里找不到地图条目 " + manifest.mapBundleEntry;
                    return false;
                }
                if (entry.Length <= 0L || entry.Length > MaxBundleBytes)
                {
                    error = "记录 zip 里的地图条目大小异常(" + entry.Length.ToString() + " 字节)";
                    return false;
                }
                if (manifest.mapBundleSize > 0L && entry.Length != manifest.mapBundleSize)
                {
                    error = "记录 zip 里的地图条目大小与清单不符(清单 " + manifest.mapBundleSize.ToString()
                        + " / 实际 " + entry.Length.ToString() + ")";
                    return false;
                }
                using (Stream input = entry.Open())
                using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    sha = CopyAndHash(input, output, out size);
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts a non-empty file whose length matches any manifest size. Without a manifest
        /// hash, the length alone decides. A memo match skips rehashing. Otherwise the whole file
        /// is hashed. A mismatch or any exception deletes the file so EnsureCache extracts it
        /// again.
        /// </summary>
        private static bool IsCacheGood(string cachePath, RecordManifest manifest)
        {
            try
            {
                FileInfo info = new FileInfo(cachePath);
                if (!info.Exists || info.Length <= 0L)
                    return false;
                if (manifest.mapBundleSize > 0L && info.Length != manifest.mapBundleSize)
                    return false;
                if (string.IsNullOrEmpty(manifest.mapBundleSha256))
                    return true;
                DateTime writeTime = info.LastWriteTimeUtc;
                if (string.Equals(_verifiedCachePath, cachePath, StringComparison.OrdinalIgnoreCase)
                    && _verifiedCacheSize == info.Length && _verifiedCacheTime == writeTime)
                    return true;
                string hash;
                using (FileStream stream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    hash = HashStream(stream);
                }
                if (!string.Equals(hash, manifest.mapBundleSha256, StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log?.LogWarning("[地图还原] 地图缓存 SHA256 不符, 将重新解包: " + cachePath);
                    TryDelete(cachePath);
                    return false;
                }
                _verifiedCachePath = cachePath;
                _verifiedCacheSize = info.Length;
                _verifiedCacheTime = writeTime;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[地图还原] 检查地图缓存失败, 将重新解包: " + ex.Message);
                TryDelete(cachePath);
                return false;
            }
        }

        /// <summary>
        /// Returns the loaded bundle when the path is unchanged. Unload(false) releases the
        /// previous bundle but leaves objects already loaded from it alive. If LoadFromFile returns
        /// null, no bundle remains cached.
        /// </summary>
        private static AssetBundle LoadBundle(string cachePath, out string error)
        {
            error = "";
            if (_bundle != null && string.Equals(_bundlePath, cachePath, StringComparison.OrdinalIgnoreCase))
                return _bundle;
            Stopwatch watch = Stopwatch.StartNew();
            if (_bundle != null)
            {
                _bundle.Unload(false);
                _bundle = null;
                _bundlePath = "";
            }
            AssetBundle bundle = AssetBundle.LoadFromFile(cachePath);
            if (bundle == null)
            {
                error = "AssetBundle.LoadFromFile 失败: " + cachePath;
                return null;
            }
            _bundle = bundle;
            _bundlePath = cachePath;
            Plugin.Log?.LogInfo("[地图还原] 已加载封装地图包: " + MbText(new FileInfo(cachePath).Length)
                + ", 耗时 " + watch.ElapsedMilliseconds.ToString() + "ms");
            return bundle;
        }

        /// <summary>
        /// Drops a ".unity" suffix, then matches either the file name without extension or a path
        /// ending in "/name.unity". "Level_3" matches "Assets/Scenes/Level_3.unity", and
        /// "Scenes/Level_3" matches through the suffix form.
        /// </summary>
        private static string MatchScene(string[] scenes, string recordedScene)
        {
            if (string.IsNullOrEmpty(recordedScene))
                return "";
            if (recordedScene.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
                recordedScene = recordedScene.Substring(0, recordedScene.Length - ".unity".Length);
            string suffix = "/" + recordedScene + ".unity";
            for (int i = 0; i < scenes.Length; i++)
            {
                string scene = scenes[i];
                if (string.IsNullOrEmpty(scene))
                    continue;
                if (string.Equals(Path.GetFileNameWithoutExtension(scene), recordedScene, StringComparison.OrdinalIgnoreCase)
                    || scene.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return scene;
            }
            return "";
        }

        private static string FirstScene(string[] scenes)
        {
            for (int i = 0; i < scenes.Length; i++)
            {
                if (!string.IsNullOrEmpty(scenes[i]))
                    return scenes[i];
            }
            return "";
        }

        /// <summary>
        /// Copies in 256 KiB chunks, feeding each chunk to SHA-256 after writing it, and returns
        /// the uppercase hex digest with the byte count. Empty input gives total 0 and the digest
        /// of no data.
        /// </summary>
        private static string CopyAndHash(Stream input, Stream output, out long total)
        {
            byte[] buffer = new byte[BufferSize];
            total = 0L;
            using (SHA256 sha = SHA256.Create())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    total += read;
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return ToHex(sha.Hash);
            }
        }

        /// <summary>
        /// Same chunked hashing as CopyAndHash without writing anywhere; used to verify an existing
        /// cache file.
        /// </summary>
        private static string HashStream(Stream input)
        {
            byte[] buffer = new byte[BufferSize];
            using (SHA256 sha = SHA256.Create())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    sha.TransformBlock(buffer, 0, read, null, 0);
                // The empty final block completes the hash so sha.Hash can be read.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return ToHex(sha.Hash);
            }
        }

        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(data));
            }
        }

        /// <summary>
        /// Two uppercase hex digits per byte: a 32-byte SHA-256 becomes 64 characters.
        /// </summary>
        private static string ToHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                builder.Append(hash[i].ToString("X2"));
            return builder.ToString();
        }

        /// <summary>
        /// Shortens a hash to its first 12 characters for log lines and shows a placeholder when
        /// there is none.
        /// </summary>
        private static string Prefix(string hash)
        {
            if (string.IsNullOrEmpty(hash))
                return "(无)";
            return hash.Length > 12 ? hash.Substring(0, 12) : hash;
        }

        /// <summary>
        /// Bytes to MiB with one decimal and a '.' separator in every culture: 134217728 gives
        /// "128.0 MB".
        /// </summary>
        private static string MbText(long bytes)
        {
            return (bytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Resets all four map fields so the manifest no longer declares an embedded map.
        /// </summary>
        private static void ClearFields(RecordManifest manifest)
        {
            if (manifest == null)
                return;
            manifest.mapBundleEntry = "";
            manifest.mapBundleSha256 = "";
            manifest.mapBundleSize = 0;
            manifest.mapBundleName = "";
        }

        /// <summary>
        /// Compares full paths ignoring case; if either path cannot be resolved, the raw strings
        /// are compared instead.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Errors are swallowed, since it is only called as cleanup.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        private static void LogScanOnce(string message)
        {
            if (_scanLogged)
                return;
            _scanLogged = true;
            Plugin.Log?.LogInfo(message);
        }

        private static void LogFoundOnce(string path)
        {
            if (_scanLogged)
                return;
            _scanLogged = true;
            Plugin.Log?.LogInfo("[地图封装] 找到独立地图包: " + path);
        }
    }
}
