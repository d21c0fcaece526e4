// Stand-in for BepInEx.Logging: the log sources BepInEx hands to a plug-in.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub's ManualLogSource has no LogInfo, LogError or other log methods, unlike BepInEx's.
    /// </summary>
    public class ManualLogSource : IDisposable
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }

    public static class Logger
    {
        public static ICollection<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}
