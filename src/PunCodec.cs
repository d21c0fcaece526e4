/*
 * Converts RPC arguments and data payloads to and from bytes with one shared Photon Protocol18
 * instance, created on first use. Every call into the protocol is made while holding _gate.
 * Failures return null instead of throwing, and Serialize and Deserialize log a warning once per
 * failure key. On the way back, the array helpers unwrap StructWrapper values so callers receive
 * the plain struct values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;

namespace PeakRecord
{
    /// <summary>
    /// PeakRecord - 用 Photon 的 Protocol18 序列化/反序列化 RPC 参数与数据载荷。
    /// </summary>
    internal static class PunCodec
    {
        private static readonly object _gate = new object();
        private static readonly HashSet<string> _loggedErrors = new HashSet<string>();

        /// <summary>
        /// Created lazily by the Protocol getter, which in this class is only reached while _gate
        /// is held.
        /// </summary>
        private static IProtocol? _protocol;

        private static IProtocol Protocol
        {
            get
            {
                if (_protocol == null) _protocol = new Protocol18();
                return _protocol;
            }
        }

        public static byte[]? Serialize(object? value)
        {
            // Null input returns null without touching the protocol.
            if (value == null) return null;
            try
            {
                lock (_gate)
                {
                    return Protocol.Serialize(value);
                }
            }
            catch (Exception ex)
            {
                // Keyed by type name, so for example a failing Vector3 is logged once under
                // "ser|Vector3".
                LogOnce("ser|" + value.GetType().Name, $"PunCodec 序列化失败 ({value.GetType().Name}): {ex.Message}");
                return null;
            }
        }

        public static object? Deserialize(byte[]? blob)
        {
            if (blob == null || blob.Length == 0) return null;
            try
            {
                lock (_gate)
                {
                    return Protocol.Deserialize(blob);
                }
            }
            catch (Exception ex)
            {
                // Keyed by blob length, so different failing blobs of the same size share one log
                // entry.
                LogOnce("de|" + blob.Length, $"PunCodec 反序列化失败 ({blob.Length} 字节): {ex.Message}");
                return null;
            }
        }

        public static byte[]? SerializeArgs(object[]? args)
        {
            // Zero arguments serialize to null, so a round trip of an empty array yields null
            // rather than an empty array.
            if (args == null || args.Length == 0) return null;
            return Serialize(args);
        }

        public static object[]? DeserializeArgs(byte[]? blob)
        {
            if (blob == null || blob.Length == 0) return null;
            // A blob that decodes to anything other than object[] gives null.
            if (!(Deserialize(blob) is object[] args)) return null;
            return UnwrapStructs(args);
        }

        // Photon 把部分结构体包成 StructWrapper<T>, 取出其 Value 还原成原值
        public static object[]? UnwrapStructs(object[]? args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                object item = args[i];
                if (item == null) continue;
                Type type = item.GetType();
                // The generic wrapper's Type.Name is "StructWrapper`1", so the FullName substring
                // check is what matches it.
                bool wrapped = type.Name == "StructWrapper"
                    || (type.FullName != null && type.FullName.IndexOf("StructWrapper", StringComparison.Ordinal) >= 0);
                if (!wrapped) continue;
                try
                {
                    PropertyInfo valueProp = type.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
                    // Elements are replaced in place, and the same array instance is returned.
                    if (valueProp != null) args[i] = valueProp.GetValue(item, null);
                }
                catch { }
            }
            return args;
        }

        /// <summary>
        /// Unlike Serialize, null is passed on to the protocol and failures are not logged.
        /// </summary>
        public static byte[]? SerializeValue(object? value)
        {
            try
            {
                lock (_gate)
                {
                    return Protocol.Serialize(value);
                }
            }
            catch
            {
                return null;
            }
        }

        public static byte[]? SerializePayload(object[]? payload)
        {
            if (payload == null || payload.Length == 0) return null;
            return Serialize(payload);
        }

        public static object[]? DeserializePayload(byte[]? blob)
        {
            // Identical to DeserializeArgs, including struct unwrapping.
            return DeserializeArgs(blob);
        }

        private static void LogOnce(string key, string message)
        {
            // A key is recorded even when its message is suppressed, and messages stop once more
            // than 20 distinct keys have been seen.
            if (!_loggedErrors.Add(key) || _loggedErrors.Count > 20) return;
            Plugin.Log?.LogWarning(message);
        }
    }
}
