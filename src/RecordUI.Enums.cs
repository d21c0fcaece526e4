/*
 * Defines two private enums for the partial RecordUI class: one names a UI context, the other
 * names a tab.
 */
using System;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PeakRecord {
    public static partial class RecordUI {
        private enum Context {
            MainMenu,
            Recording,
            Replay
        }

        /// <summary>
        /// Seven members, four of them prefixed with Replay.
        /// </summary>
        private enum Tab {
            Files,
            Settings,
            Record,
            ReplayInfo,
            ReplayVoice,
            ReplayKeys,
            ReplayPlayback
        }
    }
}
