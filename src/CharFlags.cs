/*
 * Defines a 32-bit set of character states, one bit per state, so each sample can store any
 * combination of them in a single value.
 */
using System;

namespace PeakRecord
{
    /// <summary>角色状态位字段:采样时记录,用来驱动回放姿态</summary>
    [Flags]
    public enum CharFlags : uint
    {
        None = 0,
        Sprinting = 1u << 0,
        Climbing = 1u << 1,
        RopeClimbing = 1u << 2,
        VineClimbing = 1u << 3,
        Grounded = 1u << 4,
        Crouching = 1u << 5,
        Reaching = 1u << 6,
        Kicking = 1u << 7,
        Jumping = 1u << 8,
        ChargingJump = 1u << 9,
        Dead = 1u << 10,
        PassedOut = 1u << 11,
        FullyPassedOut = 1u << 12,
        Carried = 1u << 13,
        Zombified = 1u << 14,
        InWater = 1u << 15,
        Blind = 1u << 16,
        Sunscreen = 1u << 17,
        ChargingThrow = 1u << 18,
        RopeHeld = 1u << 19,
        VineHeld = 1u << 20,
        HasParachute = 1u << 21,
        CannonLaunched = 1u << 22,
        Scoutmaster = 1u << 23,
        Skeleton = 1u << 24,
        EmoteWheel = 1u << 25,
        BackpackWheel = 1u << 26,
        Petrified = 1u << 27,
        UsingItem = 1u << 28,
        InFog = 1u << 29,
        Cooking = 1u << 30,
        /// <summary>
        /// HasBackpack takes bit 31, so all 32 bits of the uint are in use and a new state would
        /// need a wider underlying type.
        /// </summary>
        HasBackpack = 1u << 31,
    }
}
