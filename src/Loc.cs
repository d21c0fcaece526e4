/*
 * Localization for two languages, each held in an ordinal string dictionary. English is filled
 * from en.json and Chinese from zh.json in LanguageDirectory. Initialize and Reload run the same
 * three steps in order: write any missing JSON file from embedded resources, load both files, then
 * resolve the active language. T looks text up by key. Tr takes hardcoded Chinese text and maps it
 * back to its key through a reverse table built from zh.json, so the English text can be shown.
 * Every lookup catches its own errors and returns its input when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;

namespace PeakRecord
{
    // ============================================================
    // 本地化: 默认跟随游戏语言, 可在设置里强制切换.
    //
    // 文件位置: 设置文件所在目录下的 lang/ (取不到时为 <BepInEx 配置目录>/PeakRecord/lang/).
    // 从该目录读取 en.json 与 zh.json; 缺失的文件会先从 DLL 内嵌资源释放出来, 便于玩家直接编辑.
    // ============================================================
    internal static class Loc
    {
        /// <summary>
        /// These values are matched against RecordSettings.LanguageMode. Any value other than 1 or
        /// 2 behaves like auto.
        /// </summary>
        internal const int ModeAuto = 0;
        internal const int ModeEnglish = 1;
        internal const int ModeChinese = 2;

        /// <summary>
        /// Ordinal comparison makes keys exact and case-sensitive, so "Menu" and "menu" are
        /// different entries.
        /// </summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> Chinese = new Dictionary<string, string>(StringComparer.Ordinal);
        // 中文文案 -> 键 的反向表, 供 Tr("带中文的硬编码文本") 使用.
        static readonly Dictionary<string, string> ChineseToEnglish = new Dictionary<string, string>(StringComparer.Ordinal);

        // lang 目录放在设置文件所在目录下, 取不到时退回 BepInEx/config/PeakRecord/lang.
        internal static string LanguageDirectory
        {
            get
            {
                try
                {
                    string settingsPath = RecordSettings.SettingsPath;
                    // An empty settings path gives a null directory, which leads to the fallback
                    // below.
                    string settingsDir = string.IsNullOrEmpty(settingsPath) ? null : Path.GetDirectoryName(settingsPath);
                    if (!string.IsNullOrEmpty(settingsDir))
                        return Path.Combine(settingsDir, "lang");
                }
                catch { }

                // Reached when the settings path is empty or reading it throws.
                return Path.Combine(BepInEx.Paths.ConfigPath, "PeakRecord", "lang");
            }
        }

        /// <summary>
        /// Stays "en" until ResolveLanguage runs. T called before Initialize looks in an empty
        /// English table and returns the key.
        /// </summary>
        internal static string Language { get; private set; } = "en";

        internal static void Initialize()
        {
            // The flag is set before the steps run, so a Reload after a partly failed Initialize
            // reruns the steps rather than calling Initialize again.
            _initialized = true;
            // Extraction comes first so that a file written just now is picked up by LoadFiles in
            // the same call.
            ExtractDefaultFiles();
            LoadFiles();
            ResolveLanguage();
        }

        // 重新释放/读取语言文件并重新判断语言.
        internal static void Reload()
        {
            // Reload called before Initialize simply initializes.
            if (!_initialized)
            {
                Initialize();
                return;
            }

            ExtractDefaultFiles();
            LoadFiles();
            ResolveLanguage();
        }

        internal static void ResolveLanguage()
        {
            string language = "en";
            try
            {
                // If reading the setting throws, the catch below falls back to English.
                int mode = RecordSettings.LanguageMode;
                if (mode == ModeChinese)
                    language = "zh";
                else if (mode == ModeEnglish)
                    language = "en";
                else
                    language = DetectGameLanguage();
            }
            catch
            {
                language = "en";
            }

            Language = language;
            // Logs only when the result changes. _lastResolved starts as "", so the first call
            // always logs, and repeated reloads with the same language stay quiet.
            if (!string.Equals(_lastResolved, language, StringComparison.Ordinal))
            {
                _lastResolved = language;
                Plugin.Log?.LogInfo("[本地化] 语言=" + language
                    + " (" + DescribeGameLanguage() + ", 设置=" + SafeModeName()
                    + "), 文件目录=" + LanguageDirectory);
            }
        }

        static string DetectGameLanguage()
        {
            // 游戏语言为简体/繁体中文时用中文文案, 其余用英文.
            try
            {
                LocalizedText.Language gameLanguage = LocalizedText.CURRENT_LANGUAGE;
                // Only the two Chinese game languages map to "zh". Every other game language, or a
                // failure reading it, gives "en".
                if (gameLanguage == LocalizedText.Language.SimplifiedChinese || gameLanguage == LocalizedText.Language.TraditionalChinese)
                    return "zh";
            }
            catch
            {
            }

            return "en";
        }

        static string DescribeGameLanguage()
        {
            try
            {
                return "游戏语言=" + LocalizedText.CURRENT_LANGUAGE.ToString();
            }
            catch
            {
                return "游戏语言=未知";
            }
        }

        static string SafeModeName()
        {
            try
            {
                int mode = RecordSettings.LanguageMode;
                if (mode == ModeEnglish)
                    return "English";
                if (mode == ModeChinese)
                    return "中文";
                return "自动";
            }
            catch
            {
                return "?";
            }
        }

        // 用键取文案. 找不到就返回键名; 绝不返回 null.
        // 只对翻译文件里的 UI 键使用; 带中文原文的硬编码文本用 Tr().
        internal static string T(string key)
        {
            if (string.IsNullOrEmpty(key))
                return key;

            try
            {
                string value;
                // There is no fallback between languages. A key missing from zh.json returns the
                // key name itself even if en.json has it.
                if (Language == "zh")
                {
                    return Chinese.TryGetValue(key, out value) ? value : key;
                }
                return English.TryGetValue(key, out value) ? value : key;
            }
            catch
            {
                return key;
            }
        }

        internal static string F(string key, params object[] args)
        {
            string format = T(key);
            // With no arguments the text is returned without string.Format, so literal braces in
            // it survive.
            if (args == null || args.Length == 0)
                return format;
            try
            {
                // A bad format throws and the raw text is shown instead. For example, "{1}" with a
                // single argument.
                return string.Format(format, args);
            }
            catch
            {
                return format;
            }
        }

        /// <summary>
        /// Starts empty so that no real language equals it and the first resolution is logged.
        /// </summary>
        static string _lastResolved = "";
        static bool _initialized = false;

        // 把硬编码的中文(或英文)原文按当前语言显示: 当前英文 -> 经反向表取键再查英文; 当前中文 -> 直接查中文.
        internal static string Tr(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            try
            {
                // In Chinese mode the text itself is used as a key into the Chinese table, so a
                // Chinese literal that is not a key comes back unchanged.
                if (Language == "zh")
                {
                    string translated;
                    return Chinese.TryGetValue(text, out translated) ? translated : text;
                }

                string englishKey;
                // Example: zh.json maps "rec" to "录制" and en.json maps "rec" to "Record". Tr("录制")
                // finds "rec" in the reverse table and returns "Record". If en.json lacked "rec",
                // it would return "rec".
                if (ChineseToEnglish.TryGetValue(text, out englishKey))
                {
                    string translated;
                    return English.TryGetValue(englishKey, out translated) ? translated : englishKey;
                }

                string selfTranslated;
                // Text that is not a known Chinese value is tried as an English key, and otherwise
                // returned as is.
                return English.TryGetValue(text, out selfTranslated) ? selfTranslated : text;
            }
            catch
            {
                return text;
            }
        }

        static void LoadFiles()
        {
            // All three tables are cleared so that entries deleted from a file disappear on
            // Reload.
            English.Clear();
            Chinese.Clear();
            ChineseToEnglish.Clear();

            LoadOne("en.json", English);
            LoadOne("zh.json", Chinese);

            // 构建反向表: zh.json 里的中文文案 -> 键.
            foreach (var entry in Chinese)
            {
                // Empty values are skipped, and only the first key seen for a given Chinese value
                // is kept. Later keys sharing that text cannot be reached through Tr.
                if (!string.IsNullOrEmpty(entry.Value) && !ChineseToEnglish.ContainsKey(entry.Value))
                    ChineseToEnglish[entry.Value] = entry.Key;
            }
        }

        static void LoadOne(string fileName, Dictionary<string, string> target)
        {
            try
            {
                string filePath = Path.Combine(LanguageDirectory, fileName);
                // A missing file leaves its table empty, so lookups return keys.
                if (!File.Exists(filePath))
                    return;

                string json = File.ReadAllText(filePath);
                // The file must be a flat JSON object of string values. Any other shape throws and
                // is logged below, leaving the table empty.
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (data == null)
                    return;

                foreach (var kv in data)
                {
                    // Entries with an empty key are skipped.
                    if (string.IsNullOrEmpty(kv.Key))
                        continue;
                    // A null value becomes "", so that key then shows empty text rather than
                    // falling back to the key name.
                    target[kv.Key] = kv.Value ?? "";
                }
                // The logged count is the number of entries parsed, including any skipped for an
                // empty key.
                Plugin.Log?.LogInfo("[本地化] 已载入 " + filePath + " (" + data.Count + " 条)。");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[本地化] 读取 " + fileName + " 失败: " + ex.Message);
            }
        }

        static void ExtractDefaultFiles()
        {
            try
            {
                Directory.CreateDirectory(LanguageDirectory);
                ExtractOne("en.json");
                ExtractOne("zh.json");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[本地化] 释放默认语言文件失败: " + ex.Message);
            }
        }

        static void ExtractOne(string fileName)
        {
            string filePath = Path.Combine(LanguageDirectory, fileName);
            // Existing files are never overwritten, so a player's edits survive. Deleting a file
            // restores the embedded default on the next Initialize or Reload.
            if (File.Exists(filePath))
                return;

            try
            {
                Assembly assembly = typeof(Loc).Assembly;
                // 按 ".<文件名>" 后缀匹配内嵌资源名.
                string resourceName = null;
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    // Matches any resource name ending in ".en.json" or ".zh.json", ignoring case.
                    // The first match wins.
                    if (name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        resourceName = name;
                        break;
                    }
                }

                if (resourceName == null)
                {
                    Plugin.Log?.LogWarning("[本地化] DLL 内没有内嵌 " + fileName);
                    return;
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return;

                    // FileMode.Create writes the whole embedded stream to the new file.
                    using (FileStream file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.CopyTo(file);
                    }
                }
                Plugin.Log?.LogInfo("[本地化] 已释放默认语言文件: " + filePath);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[本地化] 释放 " + fileName + " 失败: " + ex.Message);
            }
        }
    }
}
