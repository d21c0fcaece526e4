/*
 * Records, alongside a recording, which other BepInEx plugins were loaded, the map set hash, the
 * game build fingerprint and the TerrainRandomiser plugin's settings, then uses them again before
 * a recorded map loads. Capture writes all of these into a RecordManifest. ApplyBeforeMapLoad
 * compares the stored plugin list with the current one and pushes the stored terrain settings back
 * into the plugin. TerrainRandomiser is reached only through reflection by type and member name,
 * so the code runs whether or not that plugin is installed. Every step has its own try, so one
 * failing step only logs a warning and the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PeakRecord
{
    // Best-effort compatibility notes for mods that affect map/item selection.
    internal static class CompatibilityHooks
    {
        /// <summary>
        /// Full type name searched across loaded assemblies; if the plugin renames it, the capture
        /// and restore steps treat the plugin as not installed.
        /// </summary>
        private const string TerrainPluginTypeName = "TerrainRandomiser.Plugin";
        /// <summary>
        /// Single key of the JSON object kept in modStateJson; Capture writes it and
        /// RestoreTerrainState reads it.
        /// </summary>
        private const string TerrainStateKey = "terrainRandomiser";
        /// <summary>
        /// Set only after a successful lookup; a miss is not cached, so each later lookup scans the
        /// assemblies again.
        /// </summary>
        private static Type _terrainPluginType;

        /// <summary>
        /// Fills manifest.mods, mapSetHash, the build fields and modStateJson in that order. A null
        /// manifest does nothing.
        /// </summary>
        internal static void Capture(RecordManifest manifest)
        {
            if (manifest == null)
                return;

            var otherMods = 0;
            try
            {
                var entries = new List<string>();
                foreach (var kvp in Chainloader.PluginInfos)
                {
                    var info = kvp.Value;
                    if (info == null || info.Metadata == null)
                        continue;
                    var guid = info.Metadata.GUID ?? kvp.Key ?? "";
                    // Any plugin whose GUID contains "peakrecord", in any case, is left out so
                    // this mod never lists itself.
                    if (guid.IndexOf("peakrecord", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    var name = info.Metadata.Name ?? guid;
                    var ver = info.Metadata.Version == null ? "" : info.Metadata.Version.ToString();
                    // Entries take the form "name|guid|version", which SplitModEntry takes apart
                    // again on playback.
                    entries.Add(name + "|" + guid + "|" + ver);
                }

                // Ordinal sorting gives the same list order for the same plugin set, whatever
                // order the loader enumerates them in.
                entries.Sort(StringComparer.Ordinal);
                manifest.mods = entries.ToArray();
                otherMods = entries.Count;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[兼容性] 记录 mod 列表失败: " + ex.Message);
            }

            try
            {
                manifest.mapSetHash = GameMapCatalog.MapSetHash;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[兼容性] 记录地图集指纹失败: " + ex.Message);
            }

            // Store the game build fingerprint in the manifest.
            try
            {
                var identity = BuildFingerprint.Current;
                manifest.buildId = identity.BuildId ?? "";
                manifest.assemblyMvid = identity.AssemblyMvid ?? "";
                manifest.unityDataStamp = identity.UnityDataStamp ?? "";
                manifest.bepinexVersion = identity.BepInExVersion ?? "";
                Plugin.Log?.LogInfo("[Build] 当前 build: " + BuildFingerprint.Describe());
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Build] 记录游戏 build 指纹失败: " + ex.Message);
            }

            // Holds the status label for the closing log line. It keeps its initial label when the
            // plugin type is absent, and switches to the captured or failed label below.
            var terrainState = "未安装";
            try
            {
                var terrainType = FindTerrainPluginType();
                // Looked up by reflection in three steps: the plugin type, its public static
                // Instance, then the instance's roomMapSettings. A null at any step leaves
                // settings null.
                var instance = terrainType == null ? null : GetStaticMember(terrainType, "Instance");
                var settings = instance == null ? null : GetMember(instance, "roomMapSettings");
                if (settings != null)
                {
                    var json = JsonConvert.SerializeObject(settings);
                    // Builds {"terrainRandomiser": <settings JSON>} by concatenation. This is
                    // valid JSON because SerializeObject returns a complete JSON value.
                    manifest.modStateJson = "{\"" + TerrainStateKey + "\":" + json + "}";
                    terrainState = "已捕获";
                    var summary = DescribeTerrainSettings(settings);
                    Plugin.Log?.LogInfo("[兼容性] 已捕获 TerrainRandomiser 状态" +
                        (string.IsNullOrEmpty(summary) ? "" : " (" + summary + ")"));
                }
                else if (terrainType != null)
                {
                    terrainState = "失败";
                    Plugin.Log?.LogWarning(instance == null
                        ? "[兼容性] TerrainRandomiser 已安装但 Instance 为空, 跳过状态记录。"
                        : "[兼容性] TerrainRandomiser 已加载但没有 roomMapSettings, 跳过状态记录。");
                }
            }
            catch (Exception ex)
            {
                terrainState = "失败";
                Plugin.Log?.LogWarning("[兼容性] 捕获 TerrainRandomiser 状态失败: " + ex.Message);
            }

            Plugin.Log?.LogInfo(string.Format(
                "[兼容性] 已记录其它 mod {0} 个; TerrainRandomiser 状态={1}",
                otherMods,
                terrainState));
        }

        /// <summary>
        /// Run before a recorded map loads. Comparing mods only logs, while the terrain restore
        /// changes the live plugin state. A null manifest does nothing.
        /// </summary>
        internal static void ApplyBeforeMapLoad(RecordManifest manifest)
        {
            if (manifest == null)
                return;

            try
            {
                CompareMods(manifest);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[兼容性] 对比 mod 列表失败: " + ex.Message);
            }

            try
            {
                RestoreTerrainState(manifest);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[兼容性] 恢复 TerrainRandomiser 状态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a readable one-line list of the other plugins as "Name(guid)", sorted and
        /// excluding this mod. It returns a message string rather than throwing when the loader
        /// cannot be read.
        /// </summary>
        internal static string Describe()
        {
            try
            {
                var names = new List<string>();
                foreach (var kvp in Chainloader.PluginInfos)
                {
                    var info = kvp.Value;
                    if (info == null || info.Metadata == null)
                        continue;
                    var guid = info.Metadata.GUID ?? kvp.Key ?? "";
                    if (guid.IndexOf("peakrecord", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    names.Add((info.Metadata.Name ?? guid) + "(" + guid + ")");
                }

                names.Sort(StringComparer.Ordinal);
                if (names.Count == 0)
                    return "其它 mod 0 个";
                return string.Format("其它 mod {0} 个: {1}", names.Count, string.Join(", ", names.ToArray()));
            }
            catch (Exception ex)
            {
                return "其它 mod 列表不可用: " + ex.Message;
            }
        }

        /// <summary>
        /// Warns once for each recorded GUID that is not loaded now, and logs a single info line
        /// listing plugins loaded now that the recording lacked. GUIDs are matched
        /// case-insensitively. Nothing happens when the recording has no mod list.
        /// </summary>
        private static void CompareMods(RecordManifest manifest)
        {
            var recorded = manifest.mods;
            if (recorded == null || recorded.Length == 0)
                return;

            var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in Chainloader.PluginInfos)
            {
                var info = kvp.Value;
                if (info == null || info.Metadata == null)
                    continue;
                var guid = info.Metadata.GUID ?? kvp.Key ?? "";
                if (guid.IndexOf("peakrecord", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // Keyed by GUID, so a GUID reported twice keeps its last name; the name is used
                // only for display.
                current[guid] = info.Metadata.Name ?? guid;
            }

            var recordedGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < recorded.Length; i++)
            {
                // Entries that yield no GUID are skipped; they count neither as missing nor as
                // recorded.
                SplitModEntry(recorded[i], out var recLabel, out var recGuid);
                if (string.IsNullOrEmpty(recGuid))
                    continue;
                recordedGuids.Add(recGuid);
                if (!current.ContainsKey(recGuid))
                {
                    Plugin.Log?.LogWarning("[兼容性] 记录使用了 mod " + recLabel + "，但当前未安装/未启用；相关物品/地形可能缺失");
                }
            }

            var missing = new List<string>();
            foreach (var kvp in current)
            {
                if (recordedGuids.Contains(kvp.Key))
                    continue;
                missing.Add(kvp.Value);
            }

            if (missing.Count > 0)
            {
                missing.Sort(StringComparer.Ordinal);
                Plugin.Log?.LogInfo(string.Format(
                    "[兼容性] 当前额外启用了 {0} 个录制时没有的 mod: {1}",
                    missing.Count,
                    string.Join(", ", missing.ToArray())));
            }
        }

        /// <summary>
        /// Needs the stored JSON, the plugin type, a live Instance, and a roomMapSettings field or
        /// property to get its declared type. Each absent piece logs a warning and stops without
        /// changing anything.
        /// </summary>
        private static void RestoreTerrainState(RecordManifest manifest)
        {
            if (string.IsNullOrEmpty(manifest.modStateJson))
                return;

            JObject root;
            try
            {
                root = JObject.Parse(manifest.modStateJson);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[兼容性] 解析记录中的 mod 状态 JSON 失败: " + ex.Message);
                return;
            }

            var terrainToken = root[TerrainStateKey];
            if (terrainToken == null || terrainToken.Type == JTokenType.Null)
                return;

            var terrainType = FindTerrainPluginType();
            if (terrainType == null)
            {
                Plugin.Log?.LogWarning("[兼容性] 记录包含 TerrainRandomiser 地形设置，但当前未安装/未启用该 mod；地形可能与录制时不同。");
                return;
            }

            var instance = GetStaticMember(terrainType, "Instance");
            if (instance == null)
            {
                Plugin.Log?.LogWarning("[兼容性] TerrainRandomiser 已安装但未初始化，跳过地形状态恢复。");
                return;
            }

            var settingsType = GetMemberType(instance, "roomMapSettings");
            if (settingsType == null)
            {
                Plugin.Log?.LogWarning("[兼容性] TerrainRandomiser 找不到 roomMapSettings 字段/属性，跳过地形状态恢复。");
                return;
            }

            object settings;
            try
            {
                // The JSON is deserialized into the member's declared type, so the result is an
                // object of the plugin's own settings type that the setter can accept.
                settings = JsonConvert.DeserializeObject(terrainToken.ToString(Formatting.None), settingsType);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[兼容性] 反序列化 TerrainRandomiser 状态失败: " + ex.Message);
                return;
            }

            if (settings == null)
            {
                Plugin.Log?.LogWarning("[兼容性] TerrainRandomiser 状态反序列化为空，跳过地形状态恢复。");
                return;
            }

            // A field is preferred; a property must be writable and non-indexed, otherwise
            // SetMember returns false.
            if (!SetMember(instance, "roomMapSettings", settings))
            {
                Plugin.Log?.LogWarning("[兼容性] 写入 TerrainRandomiser.roomMapSettings 失败，跳过地形状态恢复。");
                return;
            }

            // When mapSettings also exists, it receives the same settings object, so both members
            // then refer to one instance.
            if (GetMemberType(instance, "mapSettings") != null)
            {
                try
                {
                    SetMember(instance, "mapSettings", settings);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[兼容性] 同步 TerrainRandomiser.mapSettings 失败: " + ex.Message);
                }
            }

            try
            {
                // The randomiser is switched on in the restored settings whatever the stored value
                // was.
                SetMember(settings, "enableRandomiser", true);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[兼容性] 设置 TerrainRandomiser.enableRandomiser 失败: " + ex.Message);
            }

            var seed = GetMember(settings, "seed");
            // The seed is only read back for the log; "unknown" is shown when settings has no
            // public seed member.
            Plugin.Log?.LogInfo("[兼容性] 已恢复 TerrainRandomiser 种子=" + (seed == null ? "未知" : seed.ToString()));
        }

        /// <summary>
        /// Splits "name|guid|version". Example: "Foo|com.x.foo|1.0" gives name "Foo" and guid
        /// "com.x.foo", and "Foo|com.x.foo" gives the same guid. An entry with no "|", or one
        /// starting with "|", is taken whole as the GUID. An empty name falls back to the GUID.
        /// </summary>
        private static void SplitModEntry(string entry, out string name, out string guid)
        {
            name = entry ?? "";
            guid = "";
            if (string.IsNullOrEmpty(entry))
                return;
            var first = entry.IndexOf('|');
            if (first <= 0)
            {
                guid = entry;
                return;
            }
            name = entry.Substring(0, first);
            var second = entry.IndexOf('|', first + 1);
            guid = second < 0 ? entry.Substring(first + 1) : entry.Substring(first + 1, second - first - 1);
            if (string.IsNullOrEmpty(name))
                name = guid;
        }

        /// <summary>
        /// Each assembly lookup has its own try, so an assembly that throws during GetType does not
        /// stop the search through the rest.
        /// </summary>
        private static Type FindTerrainPluginType()
        {
            if (_terrainPluginType != null)
                return _terrainPluginType;

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    var type = assemblies[i].GetType(TerrainPluginTypeName, false);
                    if (type != null)
                    {
                        _terrainPluginType = type;
                        return type;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        private static string DescribeTerrainSettings(object settings)
        {
            try
            {
                var enabled = GetMember(settings, "enableRandomiser");
                var seed = GetMember(settings, "seed");
                if (enabled == null && seed == null)
                    return "";
                var parts = new List<string>();
                if (enabled != null)
                    parts.Add("enableRandomiser=" + enabled);
                if (seed != null)
                    parts.Add("seed=" + seed);
                return string.Join(", ", parts.ToArray());
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Looks up a public static field first and then a readable non-indexed property.
        /// FlattenHierarchy also finds public statics declared on base types. Returns null when
        /// neither exists.
        /// </summary>
        private static object GetStaticMember(Type type, string name)
        {
            var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
            var field = type.GetField(name, flags);
            if (field != null)
                return field.GetValue(null);
            var prop = type.GetProperty(name, flags);
            if (prop != null && prop.CanRead && prop.GetIndexParameters().Length == 0)
                return prop.GetValue(null, null);
            return null;
        }

        /// <summary>
        /// Same lookup order for public instance members, with null for a null target or no match.
        /// A member that exists but holds null also returns null, so callers cannot tell those two
        /// cases apart.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            if (target == null)
                return null;
            var type = target.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
            var field = type.GetField(name, flags);
            if (field != null)
                return field.GetValue(target);
            var prop = type.GetProperty(name, flags);
            if (prop != null && prop.CanRead && prop.GetIndexParameters().Length == 0)
                return prop.GetValue(target, null);
            return null;
        }

        /// <summary>
        /// Returns the declared type even for a property without a getter. RestoreTerrainState
        /// relies on that to learn the settings type before writing.
        /// </summary>
        private static Type GetMemberType(object target, string name)
        {
            if (target == null)
                return null;
            var type = target.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
            var field = type.GetField(name, flags);
            if (field != null)
                return field.FieldType;
            var prop = type.GetProperty(name, flags);
            if (prop != null && prop.GetIndexParameters().Length == 0)
                return prop.PropertyType;
            return null;
        }

        /// <summary>
        /// Returns true once a field or writable property has been assigned. A value of the wrong
        /// type makes SetValue throw rather than return false, which is why callers wrap it.
        /// </summary>
        private static bool SetMember(object target, string name, object value)
        {
            if (target == null)
                return false;
            var type = target.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Public;
            var field = type.GetField(name, flags);
            if (field != null)
            {
                field.SetValue(target, value);
                return true;
            }
            var prop = type.GetProperty(name, flags);
            if (prop != null && prop.CanWrite && prop.GetIndexParameters().Length == 0)
            {
                prop.SetValue(target, value, null);
                return true;
            }
            return false;
        }
    }
}
