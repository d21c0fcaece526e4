/*
 * Harmony patches hook game and Photon networking methods to feed a running PeakRecorder, and
 * change some game behavior while a replay is active. The recording hooks fetch
 * PeakRecorder.Instance and return unless it is recording. Gameplay hooks then build a RecordEvent
 * stamped with session-relative milliseconds and pass it to QueueCooldown. The network hooks
 * instead hand spawns, RPCs, sync streams and events to dedicated Add/Note methods, and exceptions
 * inside these hook bodies are caught and dropped. RPC capture is split: sends that will not run
 * locally are recorded after PhotonView.RPC, while locally executed RPCs are recorded in the
 * ExecuteRpc prefix, which reads the thread-static LocalSendInProgress flag set by the RPC
 * prefixes. Replay-time prefixes force IsMasterClient false unless replaying as host, force an
 * inventory-sync argument, and skip spectate, ping and achievement methods that need a local
 * character or progress data.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Zorro.UI;

namespace PeakRecord
{
    // 角色开始背人。
    [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")]
    internal static class Patch_CarryStart
    {
        /// <summary>
        /// Runs after the RPC body, so carriedPlayer is read from the carrier's data as it stands
        /// once the start-carry RPC has been applied.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(CharacterCarrying __instance)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording
                    || __instance == null) return;
                Character carrier = __instance.GetComponent<Character>();
                if (carrier == null || carrier.data == null) return;
                RecordEvent rec = new RecordEvent();
                rec.Type = RecordEventType.CarryStart;
                // Session-relative time: network time plus the recorder's offset minus the session
                // start, clamped at zero. For example 105000 + 200 - 100000 gives 5200, and a
                // session start later than the adjusted clock gives 0 rather than a negative
                // stamp. Every recording hook below uses the same expression.
                rec.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + recorder.TimeOffsetMs - recorder.SessionStartServerMs);
                rec.Actor = PeakRecorder.ActorToSbyte(carrier);
                rec.TargetActor = PeakRecorder.ActorToSbyte(carrier.data.carriedPlayer);
                // Keyed by actor and event type, with 0.5 as this hook's window value, the largest
                // any hook in this file passes.
                recorder.QueueCooldown(rec.Actor, RecordEventType.CarryStart, 0.5f, rec);
            }
            catch { }
        }
    }

    // 物品进入物品栏。
    [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
    internal static class Patch_ItemPickup
    {
        /// <summary>
        /// The slotID argument is the inventory slot the accepted item went into, and the postfix
        /// reads that slot after the pickup has been applied.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(CharacterItems __instance, byte slotID)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording || __instance == null) return;
                Character holder = __instance.character;
                if (holder == null) return;
                Item prefab = null;
                // A failing slot lookup is swallowed, leaving prefab null so the event is still
                // queued with only time, actor and slot filled in.
                try
                {
                    ItemSlot itemSlot = holder.player.GetItemSlot(slotID);
                    if (itemSlot != null) prefab = itemSlot.prefab;
                }
                catch { }
                RecordEvent rec = new RecordEvent();
                rec.Type = RecordEventType.ItemPickedUp;
                rec.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + recorder.TimeOffsetMs - recorder.SessionStartServerMs);
                rec.Actor = PeakRecorder.ActorToSbyte(holder);
                rec.Slot = slotID;
                if (prefab != null)
                {
                    rec.ItemId = prefab.itemID;
                    // The guid comes from the prefab's data here, whereas the backpack hook takes
                    // it from the slot's own data.
                    rec.ItemGuid = prefab.data != null ? prefab.data.guid : Guid.Empty;
                    rec.Text = prefab.UIData != null ? prefab.UIData.itemName : "";
                    // Position is taken from the prefab object's transform, not from the holder.
                    rec.Position = prefab.transform.position;
                }
                recorder.QueueCooldown(rec.Actor, RecordEventType.ItemPickedUp, 0.2f, rec);
            }
            catch { }
        }
    }

    // 物品在真正存入背包格子时记录目标格。
    [HarmonyPatch(typeof(Backpack), "RPCAddItemToBackpack")]
    internal static class Patch_BackpackStore
    {
        /// <summary>
        /// A prefix so that the inventory slot is read while it still holds the item being moved;
        /// both backpack RPC patches forward to the same helper.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PhotonView playerView, byte slotID, byte backpackSlotID)
        {
            BackpackStoreRecorder.Record(playerView, slotID, backpackSlotID);
        }
    }

    /// <summary>
    /// Same capture for the character-side backpack RPC, whose inventory slot parameter is named
    /// inventorySlotID but is passed as the helper's slotID.
    /// </summary>
    [HarmonyPatch(typeof(CharacterBackpackHandler), "RPCAddItemToCharacterBackpack")]
    internal static class Patch_BackpackStoreHandler
    {
        [HarmonyPrefix]
        private static void Prefix(PhotonView playerView, byte inventorySlotID, byte backpackSlotID)
        {
            BackpackStoreRecorder.Record(playerView, inventorySlotID, backpackSlotID);
        }
    }

    /// <summary>
    /// Shared body for both backpack-store patches so the two RPC paths produce identical
    /// BackpackStored events.
    /// </summary>
    internal static class BackpackStoreRecorder
    {
        internal static void Record(PhotonView playerView, byte slotID, byte backpackSlotID)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                // Unlike the carry and pickup hooks, this also returns while a replay is active.
                if (recorder == null || !recorder.IsRecording || PeakRecorder.ReplayActive || playerView == null) return;
                Player player = playerView.GetComponent<Player>();
                if (player == null) return;
                ItemSlot slot = player.GetItemSlot(slotID);
                // The slot is read before the RPC has run, and an empty or prefab-less slot gives
                // no event.
                if (slot == null || slot.IsEmpty() || slot.prefab == null) return;

                RecordEvent rec = new RecordEvent();
                rec.Type = RecordEventType.BackpackStored;
                rec.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + recorder.TimeOffsetMs - recorder.SessionStartServerMs);
                // A player without a character is recorded with actor -1 instead of calling
                // ActorToSbyte.
                rec.Actor = player.character != null ? PeakRecorder.ActorToSbyte(player.character) : (sbyte)-1;
                rec.Slot = slotID;
                // Slot holds the source inventory slot and Slot2 the destination backpack slot.
                rec.Slot2 = backpackSlotID;
                rec.ItemId = slot.prefab.itemID;
                rec.ItemGuid = slot.data != null ? slot.data.guid : Guid.Empty;
                rec.Text = slot.prefab.UIData != null ? slot.prefab.UIData.itemName : "";
                recorder.QueueCooldown(rec.Actor, RecordEventType.BackpackStored, 0.2f, rec);
            }
            catch { }
        }
    }

    // 玩家设置 ping —— 同样是 RPC,录下来就能回放
    [HarmonyPatch(typeof(PointPinger), "ReceivePoint_Rpc")]
    internal static class Patch_PlayerPing
    {
        /// <summary>
        /// Patch_PointPingerReceivePoint also prefixes this RPC; this postfix returns while a
        /// replay is active, so pings are only recorded outside replay.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PointPinger __instance, Vector3 point, Vector3 hitNormal)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording || PeakRecorder.ReplayActive || __instance == null) return;
                RecordEvent rec = new RecordEvent();
                rec.Type = RecordEventType.Ping;
                rec.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + recorder.TimeOffsetMs - recorder.SessionStartServerMs);
                Character c = __instance.character;
                rec.Actor = c != null ? PeakRecorder.ActorToSbyte(c) : (sbyte)-1;
                rec.Position = point;
                // The Velocity field is reused to carry the surface normal of the pinged point.
                rec.Velocity = hitNormal;
                recorder.QueueCooldown(rec.Actor, RecordEventType.Ping, 0.2f, rec);
            }
            catch { }
        }
    }

    // 物品被投出(雪球/火药桶/炸弹/冰块等) —— RPC_SetThrownData
    [HarmonyPatch(typeof(Item), "RPC_SetThrownData")]
    internal static class Patch_ItemThrown
    {
        [HarmonyPostfix]
        private static void Postfix(Item __instance, float thrownAmount)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording || __instance == null) return;
                RecordEvent rec = new RecordEvent();
                rec.Type = RecordEventType.ItemThrown;
                rec.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + recorder.TimeOffsetMs - recorder.SessionStartServerMs);
                rec.Actor = PeakRecorder.ActorToSbyte(__instance.trueHolderCharacter);
                rec.ItemId = __instance.itemID;
                rec.ItemGuid = __instance.data != null ? __instance.data.guid : Guid.Empty;
                // thrownAmount is stored in hundredths and clamped to the ushort range, so 0.734
                // becomes 73, a negative amount becomes 0 and anything above 655.35 becomes 65535.
                rec.Value = (ushort)Mathf.Clamp(Mathf.RoundToInt(thrownAmount * 100f), 0, 65535);
                rec.Position = __instance.transform.position;
                recorder.QueueCooldown(rec.Actor, RecordEventType.ItemThrown, 0.15f, rec);
                // A scene census is requested after each throw event, as after drops, so the
                // recorder can pick up objects the throw created or moved.
                recorder.RequestSceneCensus();
            }
            catch { }
        }
    }

    // 背包/旅行箱被打开。
    [HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
    internal static class Patch_LuggageOpened
    {
        private static int _replayOpenLogged;
        private const int ReplayOpenLogLimit = 40;

        [HarmonyPrefix]
        private static void Prefix(Luggage __instance, bool spawnItems)
        {
        }

        /// <summary>
        /// Builds a short caller chain for log output. StackTrace(1, false) starts above this
        /// method, frames from this patch class and from Luggage are skipped, and the next two
        /// frames are joined as "Type.Method &lt;- Type.Method". No usable frame or any exception
        /// yields "?".
        /// </summary>
        private static string DescribeReplayLuggageCaller()
        {
            try
            {
                var st = new System.Diagnostics.StackTrace(1, false);
                string found = "";
                for (int i = 0, shown = 0; i < st.FrameCount && shown < 2; i++)
                {
                    var m = st.GetFrame(i)?.GetMethod();
                    if (m == null) continue;
                    string t = m.DeclaringType != null ? m.DeclaringType.Name : "?";
                    if (t == "Patch_LuggageOpened" || t == "Luggage") continue;
                    found += (found.Length > 0 ? " <- " : "") + t + "." + m.Name;
                    shown++;
                }
                return found.Length > 0 ? found : "?";
            }
            catch { return "?"; }
        }

        [HarmonyPostfix]
        private static void Postfix(Luggage __instance, bool spawnItems)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording || __instance == null) return;
                RecordEvent rec = new RecordEvent();
                rec.Type = RecordEventType.LuggageOpened;
                rec.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + recorder.TimeOffsetMs - recorder.SessionStartServerMs);
                // Luggage opening has no character argument, so the actor is -1 and the cooldown
                // below is keyed on -1 for every luggage.
                rec.Actor = -1;
                rec.Slot = spawnItems ? (byte)1 : (byte)0;  // 1=生成道具, 0=不生成
                // The object name identifies which luggage opened, since no item or actor data is
                // attached.
                rec.Text = __instance.gameObject.name;      // 行李对象名
                rec.Position = __instance.transform.position;
                recorder.QueueCooldown(-1, RecordEventType.LuggageOpened, 0.2f, rec);
            }
            catch { }
        }
    }

    // 角色主动丢弃/投掷当前物品。Value 存投掷力度百分比。
    [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
    internal static class Patch_ItemDropRpc
    {
        [HarmonyPostfix]
        private static void Postfix(CharacterItems __instance, float throwCharge, byte slotID)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording || __instance == null) return;
                Character holder = __instance.character;
                RecordEvent rec = new RecordEvent();
                // A charge above 0.05 counts as a throw, otherwise a drop; a charge of 0.04 gives
                // ItemDropped with Value 4, and 0.6 gives ItemThrown with Value 60.
                rec.Type = throwCharge > 0.05f ? RecordEventType.ItemThrown : RecordEventType.ItemDropped;
                rec.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + recorder.TimeOffsetMs - recorder.SessionStartServerMs);
                rec.Actor = PeakRecorder.ActorToSbyte(holder);
                // 用 Slot 携带物品栏位。
                rec.Slot = slotID;
                rec.Value = (ushort)Mathf.Clamp(Mathf.RoundToInt(throwCharge * 100f), 0, 65535);
                if (holder != null && holder.data != null)
                {
                    // Read in a postfix, so this is the holder's current item after the drop RPC
                    // has run; if it is null only time, actor, slot and charge are set.
                    Item current = holder.data.currentItem;
                    if (current != null)
                    {
                        rec.ItemId = current.itemID;
                        rec.ItemGuid = current.data != null ? current.data.guid : Guid.Empty;
                        rec.Position = current.transform.position;
                        // The item name lookup has its own catch so a failure there still leaves
                        // the rest of the event to be queued.
                        try { rec.Text = current.UIData != null ? current.UIData.itemName : ""; } catch { }
                    }
                }
                // rec.Type is passed rather than a fixed type, so throws and drops from the same
                // actor are rate-limited under separate keys.
                recorder.QueueCooldown(rec.Actor, rec.Type, 0.15f, rec);
                recorder.RequestSceneCensus();
            }
            catch { }
        }
    }

    // ItemCooking.SyncCookingStateRPC:物品烹饪状态同步。
    [HarmonyPatch(typeof(ItemCooking), "SyncCookingStateRPC")]
    internal static class Patch_ItemCooking
    {
        [HarmonyPostfix]
        private static void Postfix(ItemCooking __instance)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording || __instance == null) return;
                Item item = __instance.item;
                RecordEvent rec = new RecordEvent();
                rec.Type = RecordEventType.ItemCooked;
                rec.TimeMs = Mathf.Max(0, PeakRecorder.NetworkTimeMs() + recorder.TimeOffsetMs - recorder.SessionStartServerMs);
                rec.Actor = PeakRecorder.ActorToSbyte(item != null ? item.trueHolderCharacter : null);
                // Value holds the item's local cook count clamped to the ushort range.
                rec.Value = (ushort)Mathf.Clamp(__instance.timesCookedLocal, 0, 65535);
                if (item != null)
                {
                    rec.ItemId = item.itemID;
                    rec.ItemGuid = item.data != null ? item.data.guid : Guid.Empty;
                    rec.Position = item.transform.position;
                    try { rec.Text = item.UIData != null ? item.UIData.itemName : ""; } catch { }
                }
                recorder.QueueCooldown(rec.Actor, RecordEventType.ItemCooked, 0.3f, rec);
            }
            catch { }
        }
    }

    /// <summary>
    /// Targets the Instantiate overload taking prefab name, position, rotation, group byte and data
    /// array; the postfix binds arguments by position and leaves out the group (__3).
    /// </summary>
    [HarmonyPatch(typeof(PhotonNetwork), "Instantiate", new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[]) })]
    internal static class Patch_PhotonInstantiate
    {
        [HarmonyPostfix]
        private static void Postfix(string __0, Vector3 __1, Quaternion __2, object[] __4, GameObject __result)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording) return;
                recorder.AddPrefabSpawn(__0, __1, __2, __result, __4);
            }
            catch { }
        }
    }

    /// <summary>
    /// Only the Object.Instantiate(original, position, rotation) overload is hooked; results that
    /// are not GameObjects arrive at the recorder as null.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.Object), "Instantiate", new Type[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion) })]
    internal static class Patch_ObjectInstantiatePositional
    {
        [HarmonyPostfix]
        private static void Postfix(UnityEngine.Object __result)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording) return;
                recorder.AddInstantiatedObject(__result as GameObject);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.RPC), new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) })]
    internal static class Patch_PhotonViewRpc
    {
        // 记录本机发起、但本机不会执行的 RPC;本机会执行的由 ExecuteRpc 补丁录制。
        [ThreadStatic]
        internal static bool LocalSendInProgress;
        // Written by the prefix with the latest RpcTarget as a byte; it is a plain static field,
        // shared by all threads, unlike LocalSendInProgress.
        internal static byte PendingTarget = 8;

        [HarmonyPrefix]
        private static void Prefix(PhotonView __instance, string __0, RpcTarget __1, object[] __2)
        {
            // While this stays true, an ExecuteRpc on the same thread nested inside this send sees
            // the call as local; the finalizer or the ExecuteRpc prefix clears it.
            LocalSendInProgress = true;
            PendingTarget = (byte)__1;
        }

        // Harmony runs finalizers even when the original throws, so the flag cannot remain set
        // after a failed send.
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            LocalSendInProgress = false;
        }

        [HarmonyPostfix]
        private static void Postfix(PhotonView __instance, string __0, RpcTarget __1, object[] __2)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording) return;
                // The All variants run on the sender as well, so they are left to the ExecuteRpc
                // hook to avoid recording the call twice.
                bool executesLocally = __1 == RpcTarget.All || __1 == RpcTarget.AllBuffered
                    || __1 == RpcTarget.AllViaServer || __1 == RpcTarget.AllBufferedViaServer;
                // 发往 MasterClient 且本机就是主机:由 ExecuteRpc 路径录制。
                if (__1 == RpcTarget.MasterClient)
                {
                    // A MasterClient send only runs locally when this machine is the master; if
                    // that check throws, the call is treated as remote and recorded here.
                    try { executesLocally = PhotonNetwork.IsMasterClient; }
                    catch { executesLocally = false; }
                }
                if (executesLocally) return;
                // Recorded with the local actor as source, -1 as target, no extra argument, the
                // current server timestamp and the RpcTarget value as a byte.
                recorder.AddRpcCall(__instance, __0, __2, PeakRecorder.LocalActorNumber(), -1, null,
                    PhotonNetwork.ServerTimestamp, (byte)__1);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.RPC), new Type[] { typeof(string), typeof(Photon.Realtime.Player), typeof(object[]) })]
    internal static class Patch_PhotonViewRpcTargeted
    {
        [HarmonyPrefix]
        private static void Prefix(Photon.Realtime.Player __1)
        {
            try
            {
                Photon.Realtime.Player local = PhotonNetwork.LocalPlayer;
                // For a player-targeted send the call only runs locally when the target is this
                // player, so the flag is set only in that case.
                Patch_PhotonViewRpc.LocalSendInProgress = __1 != null && local != null
                    && __1.ActorNumber == local.ActorNumber;
            }
            catch { Patch_PhotonViewRpc.LocalSendInProgress = false; }
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            Patch_PhotonViewRpc.LocalSendInProgress = false;
        }

        [HarmonyPostfix]
        private static void Postfix(PhotonView __instance, string __0, Photon.Realtime.Player __1, object[] __2)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording) return;
                // A null target player is recorded as -1; in the line below it matches only if
                // LocalActorNumber also returns -1.
                int target = __1 == null ? -1 : __1.ActorNumber;
                int localActor = PeakRecorder.LocalActorNumber();
                if (target == localActor) return; // 目标是本机，由 ExecuteRpc 路径录制。
                // The fixed byte 7 takes the place of the RpcTarget value used by the
                // broadcast-send hook.
                recorder.AddRpcCall(__instance, __0, __2, localActor, target, null,
                    PhotonNetwork.ServerTimestamp, (byte)7);
            }
            catch { }
        }
    }

    // 本机执行的 RPC(包括本机发送后自己执行的)在这里录制。
    [HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc", new Type[] { typeof(ExitGames.Client.Photon.Hashtable), typeof(Photon.Realtime.Player) })]
    internal static class Patch_PhotonNetworkExecuteRpc
    {
        // Prefix so every executed RPC is noted before its method runs, whether it arrived from
        // the network or was sent locally.
        [HarmonyPrefix]
        private static void Prefix(ExitGames.Client.Photon.Hashtable rpcData, Photon.Realtime.Player sender)
        {
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording || rpcData == null) return;
                // A locally started RPC not already seen by WasRaisedJustNow is also noted as a
                // local net event, attributed to the sender when known and otherwise to the local
                // actor.
                if (Patch_PhotonViewRpc.LocalSendInProgress && !recorder.WasRaisedJustNow(rpcData))
                {
                    int localSource = PeakRecorder.LocalActorNumber();
                    try { if (sender != null) localSource = sender.ActorNumber; } catch { }
                    recorder.NoteNetEventLocalRpc(rpcData, localSource);
                }
                // Every RPC reaching execution while recording is passed on, along with whether it
                // began as a local send.
                recorder.NoteRpcExecuted(rpcData, sender, Patch_PhotonViewRpc.LocalSendInProgress);
            }
            catch { }
            finally
            {
                // Clearing the flag here means only the first ExecuteRpc within one send is
                // treated as local.
                Patch_PhotonViewRpc.LocalSendInProgress = false;
            }
        }
    }

    // 本机序列化 PhotonView 时记录写出的同步数据。
    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.SerializeView))]
    internal static class Patch_PhotonViewSerializeView
    {
        [HarmonyPostfix]
        private static void Postfix(PhotonView __instance, PhotonStream stream)
        {
            // Timing starts before the recording checks and Leave sits in finally, so early
            // returns and exceptions are still measured.
            long probeStart = PerfProbe.Enter();
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                // Only writing streams are captured here; incoming data is handled by the
                // DeserializeView prefix.
                if (recorder == null || !recorder.IsRecording || stream == null || !stream.IsWriting) return;
                recorder.NoteSyncSent(__instance, stream);
            }
            catch { }
            finally { PerfProbe.Leave(PerfProbe.SerializeView, probeStart); }
        }
    }

    // 入样本: 接收前先抓 ViewID 与同步流。
    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.DeserializeView))]
    internal static class Patch_PhotonViewDeserializeView
    {
        [HarmonyPrefix]
        private static void Prefix(PhotonView __instance, PhotonStream stream, PhotonMessageInfo info)
        {
            long probeStart = PerfProbe.Enter();
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                // Runs before the original reads the stream, so ToArray captures the incoming data
                // for this view ID before the view applies it.
                if (recorder == null || !recorder.IsRecording || stream == null || stream.IsWriting) return;
                int viewId = __instance.ViewID;
                int sender = -1;
                // The sender stays -1 when the message info has no sender or reading it throws.
                try { if (info.Sender != null) sender = info.Sender.ActorNumber; } catch { }
                recorder.NoteSyncPayload(viewId, stream.ToArray(), sender);
            }
            catch { }
            finally { PerfProbe.Leave(PerfProbe.DeserializeView, probeStart); }
        }
    }

    // 出事件: 在事件层捕获本机发出的事件。
    [HarmonyPatch(typeof(PhotonNetwork), "RaiseEventInternal", new Type[] { typeof(byte), typeof(object), typeof(RaiseEventOptions), typeof(ExitGames.Client.Photon.SendOptions) })]
    internal static class Patch_PhotonNetworkRaiseEventInternal
    {
        [HarmonyPrefix]
        private static void Prefix(byte __0, object __1)
        {
            long probeStart = PerfProbe.Enter();
            try
            {
                PeakRecorder recorder = PeakRecorder.Instance;
                // Outgoing events are not recorded while a replay is active.
                if (recorder == null || !recorder.IsRecording || PeakRecorder.ReplayActive) return;
                recorder.NoteNetEventRaised(__0, __1);
            }
            catch { }
            finally { PerfProbe.Leave(PerfProbe.RaiseEventInternal, probeStart); }
        }
    }

    // 入事件: 捕获收到的事件。
    [HarmonyPatch(typeof(LoadBalancingClient), "OnEvent")]
    internal static class Patch_LoadBalancingClientOnEvent
    {
        [HarmonyPrefix]
        private static void Prefix(ExitGames.Client.Photon.EventData photonEvent)
        {
            long probeStart = PerfProbe.Enter();
            try
            {
                if (photonEvent == null) return;
                // This check comes before the recorder checks, so incoming username events reach
                // Identify even when nothing is being recorded or a replay is running.
                if (photonEvent.Code == 220)
                {
                    // 用户名事件交给 Identify 处理,不作为录制事件。
                    Identify.HandleIncoming(photonEvent.Sender, photonEvent[photonEvent.CustomDataKey]);
                    return;
                }

                PeakRecorder recorder = PeakRecorder.Instance;
                if (recorder == null || !recorder.IsRecording || PeakRecorder.ReplayActive) return;
                recorder.NoteNetEventReceived(photonEvent.Code, photonEvent[photonEvent.CustomDataKey], photonEvent.Sender);
            }
            catch { }
            finally { PerfProbe.Leave(PerfProbe.OnEvent, probeStart); }
        }
    }

    // 回放时本机不被视为主机,主机模式回放除外。
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.IsMasterClient), MethodType.Getter)]
    internal static class Patch_PhotonNetworkIsMasterClient
    {
        /// <summary>
        /// Returning true lets the real getter run; returning false after setting __result makes
        /// every caller see false.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            long probeStart = PerfProbe.Enter();
            if (!PeakRecorder.ReplayActive)
            {
                // There is no finally here, so each return path calls Leave itself to close the
                // timing probe.
                PerfProbe.Leave(PerfProbe.IsMasterClient, probeStart);
                return true;
            }
            // 主机模式回放：直接交还真实值。
            if (RecordSettings.ReplayAsHost)
            {
                PerfProbe.Leave(PerfProbe.IsMasterClient, probeStart);
                return true;
            }
            __result = false;
            PerfProbe.Leave(PerfProbe.IsMasterClient, probeStart);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "SyncInventoryRPC")]
    internal static class Patch_PlayerSyncInventoryRpcForce
    {
        /// <summary>
        /// During replay the second parameter of SyncInventoryRPC is forced to true before the
        /// original runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ref bool __1)
        {
            if (PeakRecorder.ReplayActive) __1 = true;
        }
    }

    // ── 回放中缺少本地角色或成就数据时跳过的游戏方法 ──────

    [HarmonyPatch(typeof(GUIManager), "UpdateSpectate")]
    internal static class Patch_GuiManagerUpdateSpectate
    {
        /// <summary>
        /// During replay, spectate updates are skipped whenever no local character exists; outside
        /// replay they always run.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!PeakRecorder.ReplayActive) return true;
            return Character.localCharacter != null;
        }
    }

    [HarmonyPatch(typeof(AchievementManager), "AddToRunBasedInt")]
    internal static class Patch_AchievementAddToRunBasedInt
    {
        /// <summary>
        /// Skips the increment during replay when the manager's run-based dictionary is missing.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(AchievementManager __instance)
        {
            if (!PeakRecorder.ReplayActive) return true;
            return ReplayGuards.AchievementDataReady(__instance);
        }
    }

    [HarmonyPatch(typeof(AchievementManager), "GetRunBasedInt")]
    internal static class Patch_AchievementGetRunBasedInt
    {
        // 数据未就绪时返回 0。
        [HarmonyPrefix]
        private static bool Prefix(AchievementManager __instance, ref int __result)
        {
            // Outside replay, or when the data is ready, the original method runs and supplies the
            // value.
            if (!PeakRecorder.ReplayActive) return true;
            if (ReplayGuards.AchievementDataReady(__instance)) return true;
            __result = 0;
            return false;
        }
    }

    /// <summary>
    /// During replay without a local character, the received ping is skipped entirely.
    /// </summary>
    [HarmonyPatch(typeof(PointPinger), "ReceivePoint_Rpc")]
    internal static class Patch_PointPingerReceivePoint
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!PeakRecorder.ReplayActive) return true;
            return Character.localCharacter != null;
        }
    }

    internal static class ReplayGuards
    {
        /// 返回当前是否存在可用的本地进度字典。
        public static bool AchievementDataReady(AchievementManager manager)
        {
            // A null manager, a null dictionary or any exception while reading them all count as
            // not ready.
            try { return manager != null && manager.runBasedValueData.runBasedInts != null; }
            catch { return false; }
        }

        /// 记录本次加载实例化出的主地图 seed，用于跨录制比较地形(同 seed ⇒ 同地图)。
        public static void LogMapSeed(string phase)
        {
            try
            {
                // int.MinValue marks that no LevelGeneration instance was found, and the log
                // prints a placeholder instead of a number.
                int fromField = int.MinValue;
                LevelGeneration level = UnityEngine.Object.FindObjectOfType<LevelGeneration>();
                if (level != null)
                {
                    fromField = level.seed;
                }

                // The third-party seed is appended to the log only when one could be read.
                int externalSeed = ReadExternalMapSeed();
                Plugin.Log?.LogInfo($"地图 seed [{phase}]: LevelGeneration.seed={(fromField == int.MinValue ? "无实例" : fromField.ToString())}" +
                                    (externalSeed == int.MinValue ? "" : $", 第三方地图 mod seed={externalSeed}") +
                                    (level == null ? "" : $", 网格={level.updateLightmap}"));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("读取地图 seed 失败: " + ex.Message);
            }
        }

        /// 通过反射读取第三方地图 mod 的 seed,不存在时返回 int.MinValue。
        private static int ReadExternalMapSeed()
        {
            try
            {
                System.Reflection.BindingFlags fieldFlags = System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                // Searches every loaded assembly by type name, then reads the static Instance
                // property, its mapSettings field and that object's seed field. Any missing step
                // moves on to the next assembly, and the first int seed found is returned.
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type pluginType = assembly.GetType("TerrainRandomiser.Plugin", false);
                    if (pluginType == null) continue;
                    object plugin = pluginType.GetProperty("Instance",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null, null);
                    if (plugin == null) continue;
                    object settings = plugin.GetType().GetField("mapSettings", fieldFlags)?.GetValue(plugin);
                    if (settings == null) continue;
                    object seed = settings.GetType().GetField("seed", fieldFlags)?.GetValue(settings);
                    if (seed is int value) return value;
                }
            }
            catch { }
            // Reached when no assembly yields an int seed or reflection throws; callers treat
            // int.MinValue as absent.
            return int.MinValue;
        }

        /// 标记 MapHandler 的初始生成已完成 —— 用于 Host 模式。
        public static void MarkInitialSpawnersDone()
        {
            try
            {
                // Without a MapHandler in the scene this does nothing; the flag is set through
                // reflection because it may be non-public.
                MapHandler handler = UnityEngine.Object.FindObjectOfType<MapHandler>();
                if (handler == null) return;
                System.Reflection.FieldInfo field = typeof(MapHandler).GetField("hasSpawnedInitialSpawners",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // A missing field is only logged, and the method returns without changing the
                // handler.
                if (field == null)
                {
                    Plugin.Log?.LogWarning("回放(主机模式): 找不到 MapHandler.hasSpawnedInitialSpawners —— 初始物品可能被重复生成。");
                    return;
                }
                field.SetValue(handler, true);
                Plugin.Log?.LogInfo("回放(主机模式): 已标记 MapHandler 初始物品生成完毕 —— 世界物品只由录制事件重建，不会被主机分支重复生成。");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("标记初始生成完毕失败: " + ex.Message);
            }
        }

    }
}
