using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Zorro.Settings;
using ExitGames.Client.Photon;
using System.Globalization;

namespace PeakRecord
{
    // ---------------------------------------------------------------------
    // Independent plugin log
    // ---------------------------------------------------------------------
    internal sealed class PeakLog
    {
        private const int LevelError = 1;
        private const int LevelWarning = 2;
        private const int LevelInfo = 3;

        private const string FileName = "PeakRecord.log";
        private const long MaxBytes = 64L * 1024L * 1024L;
        private const int MaxArchives = 5;

        private static readonly object Gate = new object();
        private static StreamWriter _writer;
        private static long _written;
        private static bool _headerWritten;

        /// <summary>
        /// The source parameter is ignored, so nothing is forwarded to the BepInEx log and every
        /// instance writes to the same static file.
        /// </summary>
        public PeakLog(ManualLogSource source)
        {
            // no-op: all output flows through the independent file log
        }

        public static string LogDirectory
        {
            get
            {
                // A null or blank config path falls back to the game root. Any exception yields an
                // empty string, which LogPath passes on and EnsureWriter treats as "no file", so
                // logging silently stops.
                try
                {
                    var data = (BepInEx.Paths.ConfigPath ?? "").Trim();
                    if (data.Length == 0)
                    {
                        data = BepInEx.Paths.GameRootPath;
                    }
                    return Path.Combine(data, "PeakRecord", "logs");
                }
                catch
                {
                    return "";
                }
            }
        }

        public static string LogPath
        {
            get
            {
                var dir = LogDirectory;
                return string.IsNullOrEmpty(dir) ? "" : Path.Combine(dir, FileName);
            }
        }

        private static int CurrentLevel
        {
            get
            {
                // Levels are ordered so a larger setting is more verbose: a setting of 2 passes
                // Error (1) and Warning (2) but drops Info (3). If the setting can't be read, Info
                // is assumed, which passes all three.
                try
                {
                    return RecordSettings.LogLevelValue;
                }
                catch
                {
                    return LevelInfo;
                }
            }
        }

        private static bool IsEnabled(int minimumLevel)
        {
            return CurrentLevel >= minimumLevel;
        }

        public void LogInfo(string message) => Write(LevelInfo, "INFO", message);
        public void LogWarning(string message) => Write(LevelWarning, "WARN", message);
        public void LogError(string message) => Write(LevelError, "ERROR", message);

        /// <summary>
        /// LogMessage and LogDebug have no level of their own and are written with the INFO tag.
        /// </summary>
        public void LogMessage(string message) => LogInfo(message);

        public void LogDebug(string message) => LogInfo(message);

        private static void Write(int level, string tag, string message)
        {
            // Empty or null messages are dropped before the lock is taken.
            if (!IsEnabled(level) || string.IsNullOrEmpty(message))
            {
                return;
            }

            try
            {
                // The lock serialises callers on any thread around opening, writing and rotation,
                // because the writer and its state are static.
                lock (Gate)
                {
                    EnsureWriter();
                    if (_writer == null)
                    {
                        return;
                    }

                    var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    _writer.WriteLine("[" + ts + "] [" + tag + "] " + message);
                    _writer.Flush();
                }
            }
            catch
            {
                // Never let logging failures break gameplay.
                CloseWriter();
            }
        }

        private static void EnsureWriter()
        {
            // The file size is checked for rotation only when a writer is being opened, that is on
            // the first write or after a failure, not on each line.
            if (_writer != null)
            {
                return;
            }

            var path = LogPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            RotateIfNeeded(path);

            // Append mode continues an existing file. The share flags let other processes read or
            // delete the file while it is held open.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 16 * 1024);
            _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            _writer.AutoFlush = true;
            _written = stream.Length;
            // The header is written at most once per process, and only into an empty file.
            if (!_headerWritten && _written == 0L)
            {
                _headerWritten = true;
                _writer.WriteLine("# PeakRecord 0.3.2 独立日志（不写入 BepInEx/LogOutput.log）");
            }
        }

        private static void RotateIfNeeded(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // Rotation starts only at 64 MiB or more. A missing file or a smaller one is left
                // alone.
                if (!fi.Exists || fi.Length < MaxBytes)
                {
                    return;
                }

                // The open writer is released first so the file can be moved.
                CloseWriter();

                // PeakRecord.log -> PeakRecord.log.1 -> ... -> .5
                for (int index = MaxArchives - 1; index >= 1; index--)
                {
                    var older = path + "." + index;
                    var newer = path + "." + (index + 1);
                    if (File.Exists(older))
                    {
                        if (File.Exists(newer))
                        {
                            File.Delete(newer);
                        }
                        File.Move(older, newer);
                    }
                }

                var first = path + ".1";
                if (File.Exists(first))
                {
                    File.Delete(first);
                }
                File.Move(path, first);
            }
            catch
            {
                // Ignore rotation errors.
            }
        }

        private static void CloseWriter()
        {
            try
            {
                _writer?.Dispose();
            }
            catch
            {
                // ignored
            }

            // The writer is set to null even when Dispose throws, so a broken writer is never
            // reused.
            _writer = null;
        }
    }
}
