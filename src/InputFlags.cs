/*
 * Defines a 16-bit flag set of button inputs for each input frame, one bit per button.
 */
using System;
using Photon.Voice;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>
    /// 输入帧按钮位：回放时驱动角色姿态。
    /// </summary>
    [Flags]
    public enum InputFlags : ushort
    {
        None = 0,
        Jump = 1 << 0,
        Sprint = 1 << 1,
        Crouch = 1 << 2,
        Interact = 1 << 3,
        Drop = 1 << 4,
        UsePrimary = 1 << 5,
        UseSecondary = 1 << 6,
        Ping = 1 << 7,
        Emote = 1 << 8,
        PushToTalk = 1 << 9,
        ScrollForward = 1 << 10,
        ScrollBackward = 1 << 11,
        SlotForward = 1 << 12,
        SlotBackward = 1 << 13,
        UnselectSlot = 1 << 14,
        /// <summary>
        /// SelectBackpack takes bit 15, so all 16 bits of the ushort are used.
        /// </summary>
        SelectBackpack = 1 << 15,
    }
}
