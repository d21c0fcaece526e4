/*
 * Loads the current game's map catalog once from the MapBaker singleton into parallel scene-name
 * and biome-ID arrays, and computes a deterministic fingerprint of that list. Every public member
 * except GameVersion and BackupAdvice calls Ensure first, so the catalog is read lazily on first
 * use and never reread, even when that first read failed. Resolve compares a recording's game
 * version and fingerprint with the current ones. It then looks for the recorded map by scene plus
 * biome, then by scene alone, then by biome alone. On every path it returns a scene name and sets
 * a note for the UI.
 */
using System;
using System.Globalization;
using UnityEngine;
using Zorro.Core;

namespace PeakRecord
{
    /// <summary>
    /// 读取当前游戏版本真实的地图目录(MapBaker): 每个关卡槽位的场景名 + 生态ID。
    /// 按场景名 / 生态ID 在当前目录里定位录制时的地图, 并用游戏版本和地图目录指纹提示地图集是否已变化。
    /// </summary>
    internal static class GameMapCatalog
    {
        /// <summary>
        /// Set before the read is attempted, so an empty or throwing read is never retried in this
        /// process; the arrays then keep their empty defaults and SlotCount reports 0.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// _scenes and _biomes are parallel: index i in both describes baker slot i, and null
        /// values from the baker are stored as empty strings.
        /// </summary>
        private static string[] _scenes = Array.Empty<string>();
        private static string[] _biomes = Array.Empty<string>();
        /// <summary>
        /// Stays empty until a non-empty catalog is read; Resolve treats an empty hash as unknown
        /// and skips the fingerprint comparison.
        /// </summary>
        private static string _hash = "";

        internal static void Ensure()
        {
            if (_tried) return;
            _tried = true;
            try
            {
                var baker = SingletonAsset<MapBaker>.Instance;
                // A missing baker or zero scene paths leaves the empty defaults in place, which
                // Describe and Resolve read as 'catalog unavailable'.
                if (baker == null || baker.ScenePaths == null || baker.ScenePaths.Length == 0) return;
                int n = baker.ScenePaths.Length;
                _scenes = new string[n];
                _biomes = new string[n];
                for (int i = 0; i < n; i++)
                {
                    _scenes[i] = baker.GetLevel(i) ?? "";
                    _biomes[i] = baker.GetBiomeID(i) ?? "";
                }
                // The fingerprint is computed only after both arrays are fully filled, so it
                // always covers every slot.
                _hash = ComputeHash(_scenes, _biomes);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[地图还原] 读取游戏地图目录(MapBaker)失败: " + e.Message);
            }
        }

        internal static string GameVersion
        {
            // Any exception from reading Application.version becomes an empty string, which
            // Resolve treats as unknown, so no version warning is raised.
            get { try { return Application.version ?? ""; } catch { return ""; } }
        }

        /// <summary>当前版本的关卡槽位数(读不到返回 0)。</summary>
        internal static int SlotCount { get { Ensure(); return _scenes?.Length ?? 0; } }

        /// <summary>当前版本地图目录的内容指纹(用于和录制时比对)。</summary>
        internal static string MapSetHash { get { Ensure(); return _hash ?? ""; } }

        /// <summary>
        /// Builds a one-line status for logs; with no catalog it reports only the game version.
        /// </summary>
        internal static string Describe()
        {
            Ensure();
            if (_scenes == null || _scenes.Length == 0) return "地图目录不可用(读不到 MapBaker); 游戏版本=" + GameVersion;
            return string.Format(CultureInfo.InvariantCulture, "游戏版本={0} 地图张数={1} 地图集指纹={2}",
                GameVersion, _scenes.Length, MapSetHash);
        }

        /// <summary>给玩家看的地图说明。</summary>
        internal static string BackupAdvice()
        {
            return "地图说明: 2026-10 之后的版本把关卡拆到 StreamingAssets/maps/levels<min>-<max>.assetBundle(单个 1.4~2.2GB), 太大不再随记录封装; 同一 build 回放会直接加载本机对应关卡包。";
        }

        /// <summary>找 (场景名, 生态ID) 精确匹配的地图槽位。</summary>
        private static int IndexOf(string sceneName, string biomeId)
        {
            // An empty or null biomeId matches any biome, which turns this into a scene-only
            // match; otherwise both names must match ignoring case, and the lowest matching slot
            // wins.
            if (_scenes == null) return -1;
            for (int i = 0; i < _scenes.Length; i++)
            {
                if (!string.Equals(_scenes[i], sceneName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrEmpty(biomeId) &&
                    !string.Equals(_biomes[i], biomeId, StringComparison.OrdinalIgnoreCase)) continue;
                return i;
            }
            return -1;
        }

        private static int IndexOfBiome(string biomeId)
        {
            // A null or empty biome never matches, so an unrecorded biome cannot pick a slot whose
            // biome is also empty.
            if (_biomes == null || string.IsNullOrEmpty(biomeId)) return -1;
            for (int i = 0; i < _biomes.Length; i++)
                if (string.Equals(_biomes[i], biomeId, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>目录可用时返回第一条有效地图名, 否则返回 Level_0。</summary>
        internal static string DefaultScene()
        {
            Ensure();
            // Empty slot names are skipped; Level_0 is returned when the catalog is empty or every
            // name is empty.
            if (_scenes != null)
                for (int i = 0; i < _scenes.Length; i++)
                    if (!string.IsNullOrEmpty(_scenes[i]))
                        return _scenes[i];
            return "Level_0";
        }

        private static int IndexOfScene(string sceneName)
        {
            // Matches by scene only, ignoring case, and returns the first hit.
            if (_scenes == null || string.IsNullOrEmpty(sceneName)) return -1;
            for (int i = 0; i < _scenes.Length; i++)
                if (string.Equals(_scenes[i], sceneName, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// 解析实际要加载的场景。
        /// 返回:  实际场景名(可能与 recorded 不同、可能就是 recorded 本身、或默认场景)。
        /// out note: 给 UI 看的说明(地图集变了/命中/占位)。
        /// </summary>
        internal static string Resolve(string recordedScene, string recordedBiome, string recordedVersion,
            string recordedMapSetHash, int recordedLevelIndex, out string note)
        {
            note = "";
            Ensure();
            // A mismatch counts only when both sides are non-empty; for example, a recording with
            // no stored version never triggers the version warning.
            bool verDiffer = !string.IsNullOrEmpty(recordedVersion) && !string.IsNullOrEmpty(GameVersion)
                             && !string.Equals(recordedVersion, GameVersion, StringComparison.OrdinalIgnoreCase);
            bool setDiffer = !string.IsNullOrEmpty(recordedMapSetHash) && !string.IsNullOrEmpty(MapSetHash)
                             && !string.Equals(recordedMapSetHash, MapSetHash, StringComparison.OrdinalIgnoreCase);
            string verNote = verDiffer
                ? "; ⚠️ 记录来自游戏版本 " + recordedVersion + ", 当前是 " + GameVersion : "";
            string setNote = setDiffer ? "; ⚠️ 地图集指纹不同(记录 " + Short(recordedMapSetHash)
                                         + " / 当前 " + Short(MapSetHash) + ")" : "";

            // 没记录场景名时, 把槽位当作地图集内的下标。
            string fallbackScene = !string.IsNullOrEmpty(recordedScene)
                ? recordedScene
                : (recordedLevelIndex >= 0 && _scenes != null && _scenes.Length > 0
                    ? "Level_" + (recordedLevelIndex % _scenes.Length) : DefaultScene());

            // 地图集不一致时按同名关卡尽力加载, 并在说明里提示
            if (setDiffer)
            {
                note = "地图集已变化" + setNote + verNote + "; 新版本的 " + fallbackScene
                       + " 与录制时不是同一张图, 本次按同名关卡尽力加载(外观/地形可能不同)。";
                return fallbackScene;
            }

            // 没有地图目录(读不到 MapBaker)就只能信录制里的场景名, 向后兼容旧录制
            if (_scenes == null || _scenes.Length == 0)
            {
                note = "地图目录不可用(读不到 MapBaker), 按记录的场景名 " + fallbackScene + " 直接加载" + verNote + "。";
                return fallbackScene;
            }

            // Reached only when the fingerprints agree or one side is unknown; the lookups below
            // go from strictest to loosest, and each returns a name from the current catalog.
            int foundAt = IndexOf(recordedScene, recordedBiome);
            if (foundAt >= 0)
            {
                note = string.Format("地图身份匹配: {0}(生态 {1}) 仍在槽位 {2}{3}。",
                    recordedScene, string.IsNullOrEmpty(recordedBiome) ? "未记录" : recordedBiome, foundAt, verNote);
                return recordedScene;
            }

            // Reached when the scene still exists but under a different biome; the note shows both
            // the recorded and the current biome.
            int sceneOnly = IndexOfScene(recordedScene);
            if (sceneOnly >= 0)
            {
                note = string.Format("地图身份匹配: {0} 仍在槽位 {1}(生态记录为 {2}, 当前为 {3}){4}。",
                    recordedScene, sceneOnly,
                    string.IsNullOrEmpty(recordedBiome) ? "未记录" : recordedBiome,
                    _biomes[sceneOnly], verNote);
                // The current catalog's spelling is returned, which can differ from recordedScene
                // only in letter case.
                return _scenes[sceneOnly];
            }

            int bAt = IndexOfBiome(recordedBiome);
            // A biome hit whose slot has an empty scene name is ignored and falls through to the
            // failure note.
            if (bAt >= 0 && !string.IsNullOrEmpty(_scenes[bAt]))
            {
                string actual = _scenes[bAt];
                note = string.Format("记录里的 {0} 已不在当前地图目录中; 按生态 {1} 在新版本里定位到槽位 {2} = {3}, 改加载它(外观可能与录制时不同){4}。",
                    recordedScene, recordedBiome, bAt, actual, verNote);
                return actual;
            }

            // 真找不到 -> 明确反馈缺图原因, 仍按回退场景加载。
            note = "⚠️ 记录的地图 " + recordedScene + "(生态 " + (string.IsNullOrEmpty(recordedBiome) ? "未记录" : recordedBiome)
                + ") 在当前游戏版本的地图集里找不到对应项 —— 本次回放的世界与录制时**不同**, 无法还原"
                + verNote + "。当前目录: " + MapSetHash + "。" + BackupAdvice();
            // Playback still proceeds with the fallback scene; the note carries the full current
            // fingerprint and the backup advice.
            return fallbackScene;
        }

        /// <summary>
        /// Shortens a fingerprint to its first 12 characters for display in notes; an empty value
        /// shows as "-".
        /// </summary>
        private static string Short(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return "-";
            return hash.Length <= 12 ? hash : hash.Substring(0, 12);
        }

        /// <summary>
        /// Serializes the slots in order as scene|biome; and runs FNV-1a over each UTF-16 char
        /// value. For example, ("AB","") gives "AB|;" while ("A","B") gives "A|B;", so the
        /// separators keep these apart. Swapping two slots changes the hash.
        /// </summary>
        private static string ComputeHash(string[] scenes, string[] biomes)
        {
            // 不用 string.GetHashCode(.NET 新版本随机化), 简单确定性 FNV-1a
            unchecked
            {
                ulong h = 0xcbf29ce484222325UL;
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < scenes.Length; i++)
                {
                    sb.Append(scenes[i]);
                    sb.Append('|');
                    // A null or shorter biome array contributes empty biomes instead of throwing.
                    sb.Append(biomes != null && i < biomes.Length ? biomes[i] : "");
                    sb.Append(';');
                }
                var s = sb.ToString();
                for (int i = 0; i < s.Length; i++)
                {
                    // Inside unchecked, the multiply wraps modulo 2^64; the result is printed as
                    // 16 lowercase hex digits.
                    h ^= s[i];
                    h *= 0x100000001b3UL;
                }
                return h.ToString("x16", CultureInfo.InvariantCulture);
            }
        }
    }
}
