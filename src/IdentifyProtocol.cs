/*
 * Holds constants for one custom Photon event: its event code, the message kinds carried under
 * KeySub, and the parameter keys for version, recording state and recording counts.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>
    /// All values are bytes, which is the width Photon uses for event codes and parameter keys.
    /// </summary>
    internal static class IdentifyProtocol
    {
        // 身份广播事件码。
        internal const byte EventCode = 220;
        internal const byte SubIdentify = 1;     // 自报
        internal const byte SubQuery = 2;        // 查询：“你们都处在什么状态”
        internal const byte SubReply = 3;        // 自报应答
        // 参数键。
        internal const byte KeySub = 1;
        internal const byte KeyVersion = 2;
        internal const byte KeyPlus = 3;
        internal const byte KeyRecording = 4;
        internal const byte KeyDurationMs = 5;
        internal const byte KeyNetEvents = 6;    // 录制事件数
        internal const byte KeySamples = 7;      // 角色采样条数
        internal const byte KeySession = 8;
    }
}
