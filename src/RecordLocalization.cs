/*
 * Adds this mod's localization keys to the game's main text table so game-side lookups resolve
 * them. Inject exits early when the first and last keys are already present, and Add never
 * overwrites an existing key; each added key gets one entry per language, with the Chinese text at
 * indices 9 and 10 and English elsewhere. Text wraps the game lookup and returns the key itself if
 * that lookup throws.
 */
using System;
using System.Collections.Generic;

namespace PeakRecord {
    public static class RecordLocalization {
        /// <summary>
        /// Number of entries written for each added key.
        /// </summary>
        const int LanguageCount = 15;
        static bool _injected;

        // 把 PeakRecord 用到的本地化键注入到游戏原有文本表里
        public static void Inject() {
            try {
                var table = LocalizedText.mainTable;
                // With no table loaded yet nothing is added and _injected stays false, so a later
                // call can try again.
                if (table == null) return;
                // The first and last keys added below serve as the marker that an earlier call
                // already finished.
                if (table.ContainsKey("PEAKREC_ENABLED") && table.ContainsKey("PEAKREC_TITLE")) {
                    _injected = true;
                    return;
                }
                Add(table, "PEAKREC_ENABLED", "PeakRecord Recording", "PeakRecord 录制");
                Add(table, "PEAKREC_MODE", "PeakRecord Mode", "PeakRecord 模式");
                Add(table, "PEAKREC_FRAMERATE", "PeakRecord Sample Rate", "PeakRecord 采样率");
                Add(table, "PEAKREC_VOICE", "PeakRecord Voice", "PeakRecord 语音录制");
                Add(table, "PEAKREC_PASSWORD", "Pack Password", "打包密码");
                Add(table, "PEAKREC_COMPRESSION_MODE", "Pack Compression Mode", "压缩方式");
                Add(table, "PEAKREC_COMPRESSION_ALGO", "Pack Compression Algorithm", "压缩算法");
                Add(table, "PEAKREC_FREECAM_SPEED", "Free Camera Speed", "自由相机速度");
                Add(table, "PEAKREC_FREECAM_SHIFT", "Free Camera Boost Multiplier", "自由相机加速倍率");
                Add(table, "PEAKREC_REPLAY_SPEED", "Replay Speed", "回放倍速");
                Add(table, "PEAKREC_HUD", "Replay HUD", "回放 HUD");
                Add(table, "PEAKREC_HUD_MAXPLAYERS", "HUD Max Players", "HUD 最大玩家数");
                Add(table, "PEAKREC_HUD_MAXDISTANCE", "HUD Max Distance", "HUD 最大显示距离");
                Add(table, "PEAKREC_TRAJECTORY", "Draw Player Trails", "绘制玩家轨迹");
                Add(table, "PEAKREC_MENUKEY", "PeakRecord Menu Key", "PeakRecord 菜单按键");
                Add(table, "PEAKREC_AUTOEXPORT", "Auto Export After Run", "每局结束后自动打包");
                Add(table, "PEAKREC_MENU", "PEAK RECORD", "PEAK RECORD");
                Add(table, "PEAKREC_TITLE", "PeakRecord", "PeakRecord 记录与回放");
                _injected = true;
            } catch (Exception ex) {
                Plugin.Log?.LogWarning("注入本地化文本失败: " + ex.Message);
            }
        }

        /// <summary>
        /// A key already present keeps its existing values.
        /// </summary>
        static void Add(Dictionary<string, List<string>> table, string key, string english, string chinese) {
            if (table.ContainsKey(key)) return;
            var values = new List<string>(LanguageCount);
            for (int i = 0; i < LanguageCount; i++) {
                // 下标 9、10 用中文, 其它语言没有译名时回退英文
                values.Add(i == 9 || i == 10 ? chinese : english);
            }
            table[key] = values;
        }

        public static string Text(string key) {
            // Any exception from the game lookup returns the raw key, so a missing entry shows up
            // as its key text.
            try { return LocalizedText.GetText(key, false); } catch { return key; }
        }
    }
}
