/*
 * Holds one captured network event as a plain record (time in milliseconds, event code, sender,
 * origin tag, raw content bytes and a skip flag), plus the byte constants for the origin tag and a
 * helper that turns a tag into a display label.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using System.Collections.Concurrent;
using System.IO.Compression;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakRecord
{
    // ==============================================================================
    // Core data structures
    // ==============================================================================

    // 录下的一条网络事件.
    public sealed class NetEventRecord
    {
        public int TimeMs;
        public byte Code;
        public sbyte Sender;
        /// <summary>
        /// One of the NetEventOrigin constants.
        /// </summary>
        public byte Origin;
        /// <summary>
        /// May be null: the round-trip self-test stores a null Content and expects null back, not
        /// an empty array.
        /// </summary>
        public byte[] Content;
        public bool Skip;
    }

    internal static class NetEventOrigin
    {
        public const byte Out = 0;
        public const byte In = 1;
        public const byte Local = 2;

        /// <summary>
        /// Maps only the tags 0, 1 and 2 to labels; any other byte gives "?" instead of throwing.
        /// </summary>
        public static string Name(byte origin)
        {
            switch (origin)
            {
                case Out: return "出站";
                case In: return "入站";
                case Local: return "本地";
                // Any other origin value is shown as "?".
                default: return "?";
            }
        }
    }
}
