/*
 * Answers identification queries from other players in the same Photon room over RaiseEvent code
 * 220. HandleIncoming takes the event content, reads sub-code key 1, and only for a QUERY (2)
 * calls SendReply, which sends a REPLY (3) to that one actor. BuildPayload builds a byte-keyed
 * Hashtable holding the sub-code, mod version and Plus flag. When record info is requested it adds
 * the recording state, and only while recording the session prefix, duration, event count and
 * sample count. CanSend gates every send, and send failures are logged once.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace PeakRecord
{
    // 同房间玩家识别: 确认对方是否装了本 mod, 并看它是不是在录 (及录了多久).
    //
    // 发送走 RaiseEvent, 事件码 220. 收到 QUERY 时回复一条只发给对方的 REPLY.
    //
    // ---- 载荷的键 ----
    //   Key1=子码(1 INFO,2 QUERY,3 REPLY) Key2=mod 版本 Key3=Plus 构建
    //   Key4=是否录制 Key5=录制时长ms Key6=录屏事件数 Key7=录屏采样数 Key8=会话号
    internal static class Identify
    {
        /// <summary>
        /// Set on the first send failure so that later failures stay silent instead of logging a
        /// warning every time.
        /// </summary>
        static bool _sendErrorLogged;

        internal sealed class Entry
        {
            public int Actor;
            public string ModVersion = "";
            public bool Plus;
            public bool Recording;
            public int DurationMs;
            public int NetEvents;
            public int Samples;
            public string Session = "";
            public float LastSeenAt;
            public int Replies;
        }

        internal static bool Enabled => RecordSettings.IdentifyEnabled;

        // 是否为 Plus 构建.
        internal static bool IsPlusBuild
        {
            get { return false; }
        }

        internal static List<Entry> Detected
        {
            get { return new List<Entry>(); }
        }

        internal static void OnNewPlayerDetected(int actor) { }
        static void QueryAll() { }

        static void SendReply(int targetActor)
        {
            // Photon actor numbers in a room are positive, so zero or a negative number means
            // there is no one to reply to.
            if (targetActor <= 0)
                return;
            // TargetActors limits delivery to the actor that asked, so other players in the room
            // do not receive this REPLY.
            Send(3, true, new RaiseEventOptions { TargetActors = new[] { targetActor } });
        }

        static void Send(byte sub, bool withRecordInfo, RaiseEventOptions options)
        {
            // Checked before building the payload, so nothing is built during replay or outside an
            // online room.
            if (!CanSend()) return;
            try
            {
                var payload = BuildPayload(sub, withRecordInfo);
                // Sent reliably, so Photon resends it if it is lost.
                PhotonNetwork.RaiseEvent(220, payload, options, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                if (!_sendErrorLogged)
                {
                    _sendErrorLogged = true;
                    Plugin.Log?.LogWarning("[识别] 发送失败: " + ex.Message);
                }
            }
        }

        // 回放期间以及不在联机房间时不发送.
        static bool CanSend()
        {
            try
            {
                // Checked first, so a replay blocks sending even while the client is still in a
                // room.
                if (PeakRecorder.ReplayActive)
                    return false;
                // Offline mode can report being in a room, so both conditions are needed. Any
                // exception reading this state makes the method return false.
                return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
            }
            catch { return false; }
        }

        static ExitGames.Client.Photon.Hashtable BuildPayload(byte sub, bool withRecordInfo)
        {
            var table = new ExitGames.Client.Photon.Hashtable();
            // Keys are bytes, not ints. The receiver reads them back with the same byte keys.
            table[(byte)1] = sub;
            table[(byte)2] = Plugin.Version ?? "";
            table[(byte)3] = IsPlusBuild;
            // Without record info the payload stops at keys 1 to 3.
            if (!withRecordInfo)
                return table;

            var recorder = PeakRecorder.Instance;
            // A missing recorder counts as not recording, so key 4 is still written as false.
            bool recording = recorder != null && recorder.IsRecording;
            table[(byte)4] = recording;
            // When not recording, keys 5 to 8 are left out entirely rather than sent as zeros.
            if (!recording)
                return table;

            table[(byte)8] = ShortSession(recorder.SessionId);
            table[(byte)5] = recorder.DurationMs;
            table[(byte)6] = recorder.NetEventCount;
            table[(byte)7] = recorder.SampleCount;
            return table;
        }

        // 会话号取前 8 位.
        static string ShortSession(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return "";
            // For example, a session id of "abcdef123456" becomes "abcdef12", and "abc" stays
            // "abc".
            return sessionId.Length > 8 ? sessionId.Substring(0, 8) : sessionId;
        }

        // 接到一条 QUERY (子码 2): 单独回一条 REPLY (子码 3), 只发给它.
        internal static void HandleIncoming(int sender, object content)
        {
            try
            {
                var table = content as ExitGames.Client.Photon.Hashtable;
                // Content that is not a Photon Hashtable, or a non-positive sender, is ignored.
                if (table == null || sender <= 0) return;
                // A missing or unconvertible key 1 reads as 0, which matches no sub-code.
                byte sub = ReadByte(table, 1);
                // Only a QUERY gets an answer. Replying to a REPLY would let two clients answer
                // each other without end.
                if (sub == 2)
                    SendReply(sender);
            }
            catch { }
        }

        internal static void Tick() { }

        internal static string Describe()
        {
            return "";
        }

        static string FormatDuration(int ms)
        {
            if (ms <= 0) return "0:00";
            int totalSec = ms / 1000;
            return (totalSec / 60) + ":" + (totalSec % 60).ToString("00");
        }

        static byte ReadByte(ExitGames.Client.Photon.Hashtable table, byte key)
        {
            object v;
            // Convert.ToByte accepts any numeric boxed type. Values outside 0 to 255 or
            // non-numeric values throw, and the method returns 0.
            if (!table.TryGetValue(key, out v) || v == null) return 0;
            try { return Convert.ToByte(v); } catch { return 0; }
        }

        static bool ReadBool(ExitGames.Client.Photon.Hashtable table, byte key)
        {
            object v;
            if (!table.TryGetValue(key, out v) || v == null) return false;
            try { return Convert.ToBoolean(v); } catch { return false; }
        }

        static int ReadInt(ExitGames.Client.Photon.Hashtable table, byte key)
        {
            object v;
            if (!table.TryGetValue(key, out v) || v == null) return 0;
            try { return Convert.ToInt32(v); } catch { return 0; }
        }

        static string ReadString(ExitGames.Client.Photon.Hashtable table, byte key)
        {
            object v;
            if (!table.TryGetValue(key, out v) || v == null) return "";
            try { return Convert.ToString(v) ?? ""; } catch { return ""; }
        }
    }
}
