using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The plug-in, the stand-ins and the game keep static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakRecord.Tests
{
    /// <summary>
    /// Boots the plug-in the way examples/PeakHost does: a temporary game root, the game's start,
    /// the "Title" scene, Plugin on a new GameObject, frames at a simulated 60 fps.
    /// </summary>
    public sealed class Boot : IDisposable
    {
        public const float Frame = 1f / 60f;

        public string Root { get; }
        public Plugin Plugin { get; }

        public Boot(Action<string> prepareRoot = null)
        {
            StandInLoop.Reset();
            CloseLog();
            ResetSettings();
            Root = Path.Combine(Path.GetTempPath(), "peakrec-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            BepInEx.Paths.GameRootPath = Root;
            prepareRoot?.Invoke(Root);
            GameStandIn.Boot();
            SceneManager.LoadScene("Title");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
            Run(0.1f);
        }

        public string LogText => File.Exists(PeakLog.LogPath) ? ReadShared(PeakLog.LogPath) : "";

        public static string ReadShared(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        public void Run(float seconds)
        {
            for (int i = 0; i < (int)Math.Round(seconds * 60f); i++) StandInLoop.Step(Frame);
        }

        /// <summary>Runs frames until the condition holds; false when the cap passes first.</summary>
        public bool RunUntil(Func<bool> condition, float capSeconds = 60f)
        {
            for (int i = 0; i < capSeconds * 60f; i++)
            {
                if (condition()) return true;
                StandInLoop.Step(Frame);
            }
            return condition();
        }

        /// <summary>Enters a level offline with the local character and one remote player, recording.</summary>
        public (Character me, Character bob) EnterLevel()
        {
            PhotonNetwork.OfflineMode = true;
            SceneManager.LoadScene("Level_1");
            Run(0.2f);
            MapHandler.InitializeMap();
            Character me = GameStandIn.SpawnLocalCharacter(new Vector3(0f, 1f, 0f));
            Character bob = GameStandIn.SpawnRemoteCharacter(2, "Bob", new Vector3(2f, 1f, 0f));
            RunManager.Instance.StartRun();
            Run(0.2f);
            return (me, bob);
        }

        // Settings are static: each boot, and each test after one, starts from the defaults, as a new
        // process would. The defaults are taken when the test assembly loads, before any test runs; a
        // readonly array (the replay keys) is refilled in place, since compiled code may hold on to it.
        private static (FieldInfo Field, object Value)[] DefaultSettings;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void TakeDefaultSettings() => DefaultSettings = typeof(RecordSettings)
            .GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => !f.IsLiteral && (!f.IsInitOnly || f.FieldType.IsArray))
            .Select(f => (f, f.GetValue(null) is Array a ? a.Clone() : f.GetValue(null))).ToArray();

        private static void ResetSettings()
        {
            foreach (var (field, value) in DefaultSettings)
            {
                if (field.IsInitOnly) Array.Copy((Array)value, (Array)field.GetValue(null), ((Array)value).Length);
                else field.SetValue(null, value is Array a ? a.Clone() : value);
            }
        }

        // The plug-in's log keeps one writer open for the process; a new game root needs a new one.
        private static void CloseLog() =>
            typeof(PeakLog).GetMethod("CloseWriter", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        public void Dispose()
        {
            StandInLoop.Quit();
            StandInLoop.Reset();
            new Harmony(Plugin.Id).UnpatchAll();
            CloseLog();
            ResetSettings();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
