/*
 * Defines the byte-sized codes and small value types used in recording files, along with lossy
 * converters that make floats smaller. HalfUtil packs a 32-bit float into a 16-bit half and
 * unpacks it, rounding to the nearest representable value with ties going to even. Quantize maps
 * the range 0..1 to a byte and turns stored centimetres back into metres. The decode functions do
 * not recover the exact input, only the nearest value the smaller format can hold.
 */
using System;

namespace PeakRecord
{
    /// <summary>
    /// 事件类型。数值写进文件(一个字节), 0 不用; 已有的值不能改。
    /// </summary>
    public enum RecordEventType : byte
    {
        RecordStarted = 1,
        RecordStopped = 2,
        RunEnded = 3,
        Marker = 4,
        PlayerJoined = 5,
        PlayerLeft = 6,
        PlayerDied = 7,
        PlayerRevived = 8,
        PassedOut = 9,
        WokeUp = 10,
        SegmentChanged = 11,
        CampfireLit = 12,
        CampfireExtinguished = 13,
        ItemEquipped = 14,
        ItemUnequipped = 15,
        ItemConsumed = 16,
        ItemUsedPrimary = 17,
        ItemUsedSecondary = 18,
        ItemDropped = 19,
        ItemThrown = 20,
        ItemPickedUp = 21,
        ItemCooked = 22,
        ItemCookFailed = 23,
        CarryStart = 24,
        CarryDrop = 25,
        VoiceStart = 26,
        VoiceStop = 27,
        Ping = 28,
        BackpackStored = 29,
        BackpackTaken = 30,
        LuggageOpened = 31,
        Achievement = 32,
        Damage = 33,
        Warped = 34,
        DayChanged = 35,
    }

    /// <summary>录制模式(清单 recordMode)。</summary>
    public enum RecordMode
    {
        Full = 2,
    }

    /// <summary>语音录制: 0 不录, 1 只记说话区间, 2 完整音频。</summary>
    public enum VoiceRecordMode : byte
    {
        Off = 0,
        SpeechOnly = 1,
        Full = 2,
    }

    /// <summary>
    /// 回放按键动作, 顺序同 RecordSettings.ReplayKeyActions; (int) 值是按键表的下标。
    /// </summary>
    public enum ReplayKeyAction
    {
        TogglePlay = 0,
        SeekBackward = 1,
        SeekForward = 2,
        SpeedDown = 3,
        SpeedUp = 4,
        SpeedReset = 5,
        ReloadState = 6,
        ToggleTrajectory = 7,
        ToggleHud = 8,
        CycleView = 9,
        PrevPlayer = 10,
        NextPlayer = 11,
        JumpStart = 12,
        MoveForward = 13,
        MoveBack = 14,
        MoveLeft = 15,
        MoveRight = 16,
        MoveUp = 17,
        MoveDown = 18,
        FlyUp = 19,
        FlyDown = 20,
        Sprint = 21,
    }

    /// <summary>
    /// 一个类型化的 RPC 参数。Kind: 0 int, 1 float, 2 string, 3 bool, 4 Vector3, 5 Quaternion,
    /// 6 long, 7 double, 8 short, 9 byte, 10 null, 11 PhotonView, 12 Item, 13 enum, 14 Character。
    /// </summary>
    public struct RpcArg
    {
        public byte Kind;
        public long Int;
        public float Float;
        public string Text;
        public float X;
        public float Y;
        public float Z;
        public float W;
    }

    /// <summary>FromActor 看到的 SubjectActor 在 TimeMs 的样本摘要(RecordFile.ComputeDigest)。</summary>
    public struct WitnessDigest
    {
        public sbyte SubjectActor;
        public sbyte FromActor;
        public int TimeMs;
        public ulong Hash;
    }

    /// <summary>IEEE 754 半精度浮点(16 位)。</summary>
    public static class HalfUtil
    {
        public static ushort Encode(float value)
        {
            // Reinterprets the float's raw bits without converting them, then moves the sign from
            // bit 31 down to bit 15, where the half format keeps it.
            uint bits = (uint)BitConverter.SingleToInt32Bits(value);
            uint sign = (bits >> 16) & 0x8000u;
            int exponent = (int)((bits >> 23) & 0xFF);
            uint mantissa = bits & 0x7FFFFFu;
            // Inf / NaN
            if (exponent == 0xFF) return (ushort)(sign | 0x7C00u | (mantissa != 0 ? 0x200u : 0u));
            // Rebiases the exponent from the float bias of 127 to the half bias of 15. For
            // example, 1.0f has exponent 127, which becomes e = 15.
            int e = exponent - 127 + 15;
            // Values too large for a half become a signed infinity. For example, 65536 = 2^16
            // gives e = 31.
            if (e >= 0x1F) return (ushort)(sign | 0x7C00u);
            // An exponent of zero or below means the value is only representable as a half
            // subnormal, or not at all.
            if (e <= 0)
            {
                // 非规格化数, 太小的归零
                if (e < -10) return (ushort)sign;
                // Restores the implicit leading 1, so shifting the 24-bit significand yields the
                // subnormal mantissa directly.
                mantissa |= 0x800000u;
                // At e = 0 the shift is 14. For 2^-15 the significand 0x800000 shifted right by 14
                // gives 512, and 512 × 2^-24 = 2^-15.
                int shift = 14 - e;
                uint sub = mantissa >> shift;
                uint rest = mantissa & ((1u << shift) - 1);
                uint halfway = 1u << (shift - 1);
                // Rounds half to even on the shifted-out bits. At e = -10 exactly 2^-25 is a tie
                // with sub = 0, so it rounds to zero, while anything above it becomes the smallest
                // subnormal, 1.
                if (rest > halfway || (rest == halfway && (sub & 1) != 0)) sub++;
                return (ushort)(sign | sub);
            }
            // 就近舍入到偶数; 进位可以一直进到指数(溢出成 Inf)
            uint h = ((uint)e << 10) | (mantissa >> 13);
            // Holds the 13 mantissa bits dropped by the narrowing. 0x1000 is exactly half of one
            // unit in the last place.
            uint low = mantissa & 0x1FFFu;
            // Because the exponent sits directly above the mantissa in h, a mantissa carry
            // increments the exponent naturally.
            if (low > 0x1000u || (low == 0x1000u && (h & 1) != 0)) h++;
            return (ushort)(sign | h);
        }

        /// <summary>
        /// Reverses Encode. Every half is exactly representable as a float, so decoding is
        /// lossless.
        /// </summary>
        public static float Decode(ushort value)
        {
            int sign = (value & 0x8000) << 16;
            int exponent = (value >> 10) & 0x1F;
            int mantissa = value & 0x3FF;
            if (exponent == 0)
            {
                // A half subnormal is mantissa × 2^-24, for example 512 → 2^-15. The sign is
                // applied afterwards, so a negative zero decodes as 0 with its sign.
                float sub = mantissa / 16777216f;
                return sign != 0 ? -sub : sub;
            }
            // Exponent 31 maps to 255 and the mantissa is kept, so infinities and NaNs stay
            // infinities and NaNs.
            int floatExponent = exponent == 0x1F ? 0xFF : exponent - 15 + 127;
            return BitConverter.Int32BitsToSingle(sign | (floatExponent << 23) | (mantissa << 13));
        }
    }

    public static class Quantize
    {
        /// <summary>0..1 (超出的先截断) 映射到 0..255。</summary>
        public static byte Byte01(float value)
        {
            // The negated comparison also sends NaN to 0, because every comparison with NaN is
            // false.
            if (!(value > 0f)) return 0;
            if (value >= 1f) return 255;
            // Math.Round rounds halves to even by default. For example, 0.5 × 255 = 127.5 becomes
            // 128.
            return (byte)Math.Round(value * 255f);
        }

        public static float Byte01Back(byte value)
        {
            // Each step is 1/255. For example, 128 decodes to about 0.502, not exactly 0.5.
            return value / 255f;
        }

        /// <summary>旧版物品坐标: 厘米 -> 米。</summary>
        public static float CmBack(short centimetres)
        {
            // For example, 150 decodes to 1.5 m. The short range limits stored positions to about
            // ±327.67 m.
            return centimetres / 100f;
        }
    }
}
