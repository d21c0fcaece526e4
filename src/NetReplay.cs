/*
 * Replays recorded Photon network traffic into the local client by building a fake offline room.
 * EnsureRoom must succeed first: it creates a hidden room with fabricated players from the
 * recording's roster and moves the local player to a spare observer actor. Recorded RPCs are then
 * sent through the reflected PhotonNetwork.ExecuteRpc (DispatchRpc), sync payloads through
 * PhotonView.DeserializeView (ApplySync), and raw events through the client's OnEvent
 * (InjectEvent). Between BeginCatchUpSession and EndCatchUpSession, events whose target view does
 * not exist yet are queued, and PumpRetryQueue retries them each frame until they succeed or reach
 * a deadline. All state is static and shared. Shutdown detaches and clears the room, and
 * RestoreOnlineMode leaves offline mode only if EnsureOfflineMode entered it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace PeakRecord {
    internal static class NetReplay {
        private const string ReplayRoomName = "PeakRecord-Replay";
        /// <summary>
        /// The fabricated room, kept across EnsureRoom calls while Photon still reports a current
        /// room; it is installed both as PhotonNetwork's offline room and as the client's current
        /// room.
        /// </summary>
        private static Photon.Realtime.Room _room;
        private static bool _triedRoom;
        /// <summary>
        /// Set only at the end of a successful EnsureRoom; every dispatch and injection path
        /// returns early while it is false.
        /// </summary>
        private static bool _roomOk;
        /// <summary>
        /// Reflected PhotonNetwork.ExecuteRpc(Hashtable, Player), resolved once and cached; Ready
        /// and DispatchRpc both require it.
        /// </summary>
        private static MethodInfo _executeRpc;
        private static MethodInfo _userIdSetter;
        private static ConstructorInfo _playerCtor;
        /// <summary>
        /// Diagnostic counters for direct RPC and sync replay; EnsureRoom zeroes them and
        /// LogDiagnostics prints them.
        /// </summary>
        public static int RpcDispatched;
        public static int RpcFailed;
        public static int SyncApplied;
        public static int SyncFailed;
        /// <summary>
        /// A queued retry expires after 120 pumped frames or 2 unscaled seconds, whichever comes
        /// first.
        /// </summary>
        private const int RetryDeadlineFrames = 120;
        private const float RetryDeadlineSeconds = 2f;
        /// <summary>
        /// Once the queue holds 4096 entries, new deferrals are dropped and counted in
        /// CatchUpRetryDropped instead.
        /// </summary>
        private const int MaxRetryQueue = 4096;
        /// <summary>
        /// Within a catch-up session, one instantiate view ID is delivered at most twice before
        /// InjectEventCore gives up on it.
        /// </summary>
        private const int MaxInstantiateAttempts = 2;
        /// <summary>
        /// At most four distinct failure descriptions are kept as examples for the end-of-session
        /// summary.
        /// </summary>
        private const int RetrySampleLimit = 4;
        private static bool _retrySession;
        private static int _retryFrame;
        private static bool _sawScoutmasterInstantiate;
        /// <summary>
        /// Per-session counters, reset by BeginCatchUpSession and reported by EndCatchUpSession;
        /// Shutdown leaves them unchanged.
        /// </summary>
        public static int RetryEnqueued;
        public static int CatchUpRetried;
        public static int CatchUpRetryExpired;
        public static int CatchUpRetryDropped;
        public static int CatchUpFailed;
        public static int CatchUpDeferred;
        public static int CatchUpInjected;
        public static int CatchUpSkipped;
        public static int CatchUpInstantiateCreateFailed;
        public static int CatchUpInstantiateGiveUp;
        public static int CatchUpEmptyPrefab;
        public static int CatchUpMissingViews;
        /// <summary>
        /// Running totals of InjectEventCore outcomes; they are only ever incremented in this
        /// class.
        /// </summary>
        public static int EventInjected;
        public static int EventFailed;
        public static int EventSkipped;
        private const int RecentEventLimit = 16;
        private static int _timelineLogged;
        internal static int ItemSpawnDelivered;
        private static int _luggageProbed;
        private const int LuggageProbeLimit = 40;
        private const int TimelineLogLimit = 400;
        private static int _destroyProbed;
        private const int DestroyProbeLimit = 300;
        /// <summary>
        /// True only when EnsureOfflineMode switched offline mode on. RestoreOnlineMode uses it to
        /// leave a player's own offline session alone. The switch made inside EnsureRoom does not
        /// set it.
        /// </summary>
        private static bool WeEnabledOfflineMode;

        /// <summary>
        /// Fabricated Player objects keyed by actor number, filled from the roster in EnsureRoom
        /// and lazily by GetOrCreatePlayer.
        /// </summary>
        private static readonly Dictionary<int, Photon.Realtime.Player> _players = new Dictionary<int, Photon.Realtime.Player>();
        /// <summary>
        /// -1 means no observer has been chosen; IsObserverActor treats any value below 1 as no
        /// observer.
        /// </summary>
        private static int _observerActor = -1;
        /// <summary>
        /// Keys already reported by LogOnce; the set is cleared whenever a room is built.
        /// </summary>
        private static readonly HashSet<string> _loggedErrors = new HashSet<string>();
        private static readonly List<RetryEntry> _retryQueue = new List<RetryEntry>();
        /// <summary>
        /// Delivery attempts per instantiate view ID, counted only while a catch-up session is
        /// active.
        /// </summary>
        private static readonly Dictionary<int, int> _instantiateAttempts = new Dictionary<int, int>();
        /// <summary>
        /// View IDs whose retry expired, was dropped or failed; its size becomes
        /// CatchUpMissingViews at session end.
        /// </summary>
        private static readonly HashSet<int> _retryMissingViews = new HashSet<int>();
        private static readonly List<string> _retryMissingSamples = new List<string>();
        /// <summary>
        /// Maps each prefab name to its number of instantiate failures, listed in the session
        /// summary.
        /// </summary>
        private static readonly Dictionary<string, int> _instantiateFailurePrefabs = new Dictionary<string, int>();
        /// <summary>
        /// View IDs that have had at least one sync payload applied, queried by HasSync.
        /// </summary>
        private static readonly HashSet<int> _syncedViews = new HashSet<int>();
        /// <summary>
        /// Rolling log of the last 16 injected non-stream events, oldest first.
        /// </summary>
        public static readonly List<string> RecentEvents = new List<string>();

        public static int RetryPendingCount {
            get { return _retryQueue.Count; }
        }

        public static bool RetrySessionActive {
            get { return _retrySession; }
        }

        public static bool SawScoutmasterInstantiate {
            get { return _sawScoutmasterInstantiate; }
        }

        public static bool HasSync(int viewId) {
            return viewId > 0 && _syncedViews.Contains(viewId);
        }

        /// <summary>
        /// Requires a built room, the reflected ExecuteRpc and a current room reported by Photon;
        /// any exception from that query counts as not ready.
        /// </summary>
        public static bool Ready {
            get {
                if (!_roomOk || _executeRpc == null) return false;
                try {
                    return PhotonNetwork.CurrentRoom != null;
                } catch {
                    return false;
                }
            }
        }

        public static bool IsObserverActor(int actor) {
            return _observerActor > 0 && actor == _observerActor;
        }

        public static Photon.Realtime.Room CurrentRoom {
            get { return _room; }
        }

        /// <summary>
        /// Returns true when the fake room is usable: it reuses the room while Photon still has a
        /// current room and otherwise rebuilds it. A false result means the caller falls back to
        /// the legacy replay path, and each failure branch logs why. Offline mode is required: if
        /// the client is still connected or in a room, the method gives up rather than
        /// disconnecting.
        /// </summary>
        public static bool EnsureRoom(RecordData data) {
            if (!RecordSettings.NativeReplayEnabled) {
                Plugin.Log?.LogInfo("原生回放已在设置里关闭(nativeReplay=0), 使用旧版回放方式。");
                return false;
            }
            // A previously built room whose Photon current room has disappeared is discarded,
            // together with its players, synced views and observer, and then rebuilt below.
            if (_roomOk && _room != null) {
                bool inRoom = false;
                try {
                    inRoom = PhotonNetwork.CurrentRoom != null;
                } catch {
                }
                if (inRoom) return true;
                Plugin.Log?.LogInfo("[原生回放] 上一局的房间已经不在(CurrentRoom 为空), 正在重建回放房间……");
                _room = null;
                _players.Clear();
                _syncedViews.Clear();
                _observerActor = -1;
                _roomOk = false;
            }
            try {
                if (!PhotonNetwork.OfflineMode) {
                    if (PhotonNetwork.IsConnected || PhotonNetwork.CurrentRoom != null) {
                        Plugin.Log?.LogWarning("原生回放需要离线模式, 但客户端仍连着 Photon(或还在房间里) —— 已放弃原生回放, 改用旧版方式。");
                        return false;
                    }
                    PhotonNetwork.OfflineMode = true;
                }
                if (_executeRpc == null) {
                    _executeRpc = AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc", new Type[] { typeof(PhotonHashtable), typeof(Photon.Realtime.Player) });
                }
                if (_executeRpc == null) {
                    Plugin.Log?.LogWarning("找不到 PhotonNetwork.ExecuteRpc, 无法启用原生 RPC 回放。");
                    return false;
                }

                // Actors come from the roster when it has entries; otherwise they are the distinct
                // actors of the recorded tracks, in first-seen order.
                List<int> actors = new List<int>();
                ReplayRoster roster = data.Roster;
                if (roster != null && roster.Count > 0) {
                    actors.AddRange(roster.Actors);
                } else {
                    foreach (ActorTrack track in data.Tracks) {
                        if (!actors.Contains(track.Actor)) actors.Add(track.Actor);
                    }
                }
                if (actors.Count == 0) {
                    Plugin.Log?.LogInfo("记录里没有任何玩家 actor, 不启用原生回放。");
                    return false;
                }
                // Non-positive actor numbers are removed, and a list left empty aborts the setup.
                actors.RemoveAll(a => a <= 0);
                if (actors.Count == 0) return false;

                // The roster's master is used when it is positive, otherwise the first actor. If
                // it is missing from the list it is inserted at the front so that it also gets a
                // fabricated player.
                int masterActor = roster != null && roster.MasterActor > 0 ? roster.MasterActor : actors[0];
                if (!actors.Contains(masterActor)) actors.Insert(0, masterActor);

                // 观察者 actor 取 200 起第一个未被占用的编号
                int observerActor = 200;
                while (actors.Contains(observerActor) || observerActor == masterActor) observerActor++;

                // Example for the observer search above: actors {1, 200, 201} with master 1 skip
                // 200 and 201, giving observer 202. The room itself is created once, hidden and
                // closed, and reused on later rebuilds.
                if (_room == null) {
                    _room = new Photon.Realtime.Room(ReplayRoomName, new Photon.Realtime.RoomOptions { MaxPlayers = 32, IsVisible = false, IsOpen = false }, true);
                }
                Photon.Realtime.LoadBalancingClient client = PhotonNetwork.NetworkingClient;
                if (client == null) {
                    Plugin.Log?.LogWarning("PhotonNetwork.NetworkingClient 为空, 无法启用原生回放。");
                    return false;
                }
                _room.LoadBalancingClient = client;
                // The room is emptied before installation so fabricated players from an earlier
                // recording do not remain.
                _room.Players.Clear();
                _room.masterClientId = masterActor;
                // The room is installed both as PhotonNetwork's offline room and as the client's
                // CurrentRoom; if either reflective step fails, setup aborts.
                if (!SetOfflineRoom(_room)) return false;
                if (!SetClientRoom(client, _room)) return false;

                // The local player takes the observer actor number so it cannot collide with a
                // recorded actor; if the ID switch fails, a warning is logged and setup continues.
                _observerActor = observerActor;
                try {
                    client.ChangeLocalID(observerActor, false);
                } catch (Exception e) {
                    Plugin.Log?.LogWarning("把本地玩家切换成观察者 actor 失败: " + e.Message);
                }

                _players.Clear();
                // Names and user IDs are taken from the roster by list position. Missing names
                // become "Player <actor>" and missing user IDs become empty. A player that cannot
                // be fabricated is left out of both the table and the room.
                for (int i = 0; i < actors.Count; i++) {
                    string nickName;
                    if (roster == null || roster.Names.Count <= i) {
                        nickName = "Player " + actors[i].ToString();
                    } else {
                        nickName = roster.Names[i];
                    }
                    string userId = roster != null && roster.UserIds.Count > i ? roster.UserIds[i] : "";
                    Photon.Realtime.Player player = CreatePlayer(nickName, actors[i], userId);
                    if (player != null) {
                        _players[actors[i]] = player;
                        try {
                            _room.AddPlayer(player);
                        } catch (Exception e) {
                            LogOnce("addplayer|" + actors[i].ToString(), "往回放房间添加玩家失败: " + e.Message);
                        }
                    }
                }
                // masterClientId is set again after the players are added, and the run's counters
                // and logged-error keys start fresh.
                _room.masterClientId = masterActor;
                _roomOk = true;
                RpcDispatched = 0;
                RpcFailed = 0;
                SyncApplied = 0;
                SyncFailed = 0;
                _loggedErrors.Clear();
                Plugin.Log?.LogInfo(string.Format("原生回放房间已就绪: 房间=\"{0}\" 主机 actor={1} 观察者 actor={2} 伪造玩家 {3} 名 [{4}] 离线={5} 本地actor={6} 当前房间={7}",
                    ReplayRoomName, masterActor, observerActor, _players.Count,
                    string.Join(",", actors.ConvertAll(a => a.ToString()).ToArray()),
                    PhotonNetwork.OfflineMode,
                    PhotonNetwork.LocalPlayer == null ? -1 : PhotonNetwork.LocalPlayer.ActorNumber,
                    PhotonNetwork.CurrentRoom == null ? "空" : PhotonNetwork.CurrentRoom.Name));
                return true;
            } catch (Exception e) {
                // Any unexpected exception leaves the room marked unusable, so Ready and the
                // dispatch methods refuse work.
                Plugin.Log?.LogWarning("搭建原生回放房间失败: " + e.Message);
                _roomOk = false;
                return false;
            }
        }

        /// <summary>
        /// Writes the non-public static PhotonNetwork.offlineModeRoom through reflection; passing
        /// null clears it, as Shutdown does.
        /// </summary>
        private static bool SetOfflineRoom(Photon.Realtime.Room room) {
            try {
                FieldInfo field = AccessTools.Field(typeof(PhotonNetwork), "offlineModeRoom");
                if (field == null) {
                    Plugin.Log?.LogWarning("找不到 PhotonNetwork.offlineModeRoom 字段。");
                    return false;
                }
                field.SetValue(null, room);
                return true;
            } catch (Exception e) {
                Plugin.Log?.LogWarning("设置离线房间失败: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Invokes the non-public setter of LoadBalancingClient.CurrentRoom; passing null detaches
        /// the room.
        /// </summary>
        private static bool SetClientRoom(Photon.Realtime.LoadBalancingClient client, Photon.Realtime.Room room) {
            try {
                PropertyInfo property = AccessTools.Property(typeof(Photon.Realtime.LoadBalancingClient), "CurrentRoom");
                MethodInfo setter = property != null ? property.GetSetMethod(true) : null;
                if (setter == null) {
                    Plugin.Log?.LogWarning("找不到 LoadBalancingClient.CurrentRoom 的 setter。");
                    return false;
                }
                setter.Invoke(client, new object[] { room });
                return true;
            } catch (Exception e) {
                Plugin.Log?.LogWarning("设置 CurrentRoom 失败: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a Photon Player through its non-public (string, int, bool, Hashtable)
        /// constructor, passing false and a null property table, then sets NickName. When a user ID
        /// is given, UserId is set through its non-public setter. The constructor and setter are
        /// looked up once and cached. If setting UserId fails, the error is ignored and the player
        /// is still returned.
        /// </summary>
        private static Photon.Realtime.Player CreatePlayer(string nickName, int actor, string userId) {
            try {
                if (_playerCtor == null) {
                    _playerCtor = typeof(Photon.Realtime.Player).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                        new Type[] { typeof(string), typeof(int), typeof(bool), typeof(PhotonHashtable) }, null);
                }
                if (_playerCtor == null) {
                    LogOnce("ctor", "找不到 Photon.Realtime.Player 的 (string,int,bool,Hashtable) 构造器。");
                    return null;
                }
                Photon.Realtime.Player player = _playerCtor.Invoke(new object[] { nickName ?? "", actor, false, null }) as Photon.Realtime.Player;
                if (player == null) return null;
                player.NickName = nickName ?? "";
                if (!string.IsNullOrEmpty(userId) && _userIdSetter == null) {
                    PropertyInfo property = AccessTools.Property(typeof(Photon.Realtime.Player), "UserId");
                    _userIdSetter = property != null ? property.GetSetMethod(true) : null;
                }
                if (_userIdSetter != null && !string.IsNullOrEmpty(userId)) {
                    try {
                        _userIdSetter.Invoke(player, new object[] { userId });
                    } catch {
                    }
                }
                return player;
            } catch (Exception e) {
                LogOnce("createplayer", "伪造玩家失败: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the fabricated player for an actor. For a sender missing from the roster it
        /// creates "Player &lt;actor&gt;" on first use and adds it to the room, ignoring errors
        /// from the add. Non-positive actors yield null, which DispatchRpc and ApplySync then pass
        /// on as the sender.
        /// </summary>
        public static Photon.Realtime.Player GetOrCreatePlayer(int actor) {
            if (actor <= 0) return null;
            Photon.Realtime.Player player;
            if (_players.TryGetValue(actor, out player) && player != null) return player;
            player = CreatePlayer("Player " + actor.ToString(), actor, "");
            if (player == null) return null;
            _players[actor] = player;
            try {
                if (_room != null) _room.AddPlayer(player);
            } catch {
            }
            return player;
        }

        public static int ObserverActor {
            get { return _observerActor; }
        }

        /// <summary>
        /// Adds the local player (the observer after EnsureRoom) to the room's player table when
        /// absent, preferring Photon's current room over the cached one.
        /// </summary>
        public static void EnsureLocalPlayerInRoom() {
            try {
                Photon.Realtime.Room room = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom : _room;
                Photon.Realtime.Player local = PhotonNetwork.LocalPlayer;
                if (room == null || local == null || local.ActorNumber <= 0) return;
                if (room.GetPlayer(local.ActorNumber, false) == null) {
                    room.StorePlayer(local);
                    Plugin.Log?.LogInfo(string.Format("回放房间: 已把本机玩家(actor {0}) 登记进玩家表。", local.ActorNumber));
                }
            } catch (Exception e) {
                Plugin.Log?.LogWarning("把本机玩家登记进回放房间失败: " + e.Message);
            }
        }

        /// <summary>
        /// Forces a view onto a recorded view ID. The view first releases its own ID, any other
        /// view holding the target ID is reset to 0, and then the ID is assigned. The prefix is
        /// applied only within 1..255, and owner and controller only for a positive actor. Example:
        /// moving a view to 2001 while another view holds 2001 leaves that other view at ID 0.
        /// </summary>
        public static bool AssignViewId(PhotonView view, int viewId, int prefix, int ownerActor) {
            if (view == null || viewId <= 0) return false;
            try {
                if (view.ViewID != viewId) {
                    if (view.ViewID != 0) {
                        try {
                            view.ViewID = 0;
                        } catch {
                        }
                    }
                    PhotonView existing = PhotonNetwork.GetPhotonView(viewId);
                    if (existing != null && existing != view) {
                        try {
                            existing.ViewID = 0;
                        } catch {
                        }
                    }
                    view.ViewID = viewId;
                }
                if (prefix > 0 && prefix <= 255 && view.Prefix != prefix) {
                    view.Prefix = prefix;
                }
                if (ownerActor > 0) {
                    try {
                        view.OwnerActorNr = ownerActor;
                        view.ControllerActorNr = ownerActor;
                    } catch {
                    }
                }
                return true;
            } catch (Exception e) {
                LogOnce("assign|" + viewId.ToString(), string.Format("分配 ViewID {0} 失败: {1}", viewId, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Collects component type names on the view's object for failure messages; on error it
        /// returns whatever was collected so far.
        /// </summary>
        private static List<string> GetComponentNames(PhotonView view) {
            List<string> names = new List<string>();
            try {
                UnityEngine.Component[] components = view.GetComponents<UnityEngine.Component>();
                for (int i = 0; i < components.Length; i++) {
                    if (components[i] != null) names.Add(components[i].GetType().Name);
                }
            } catch {
            }
            return names;
        }

        /// <summary>
        /// Converts any exception from the Photon lookup into null, so callers can treat it as
        /// "view missing".
        /// </summary>
        public static PhotonView FindView(int viewId) {
            try {
                return PhotonNetwork.GetPhotonView(viewId);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the hashtable that ExecuteRpc reads: key 0 view ID, 1 prefix as short when
        /// positive, 2 timestamp, 3 method, 4 arguments when non-empty. It is invoked with the
        /// fabricated sender. Returns false without counting a failure when the room is not ready
        /// or the target view does not exist.
        /// </summary>
        public static bool DispatchRpc(RpcRecord rpc, object[] args) {
            if (!_roomOk || rpc == null || _executeRpc == null) return false;
            try {
                if (rpc.ViewId <= 0 || FindView(rpc.ViewId) == null) return false;
                PhotonHashtable table = new PhotonHashtable();
                table[(byte)0] = rpc.ViewId;
                if (rpc.Prefix > 0) table[(byte)1] = (short)rpc.Prefix;
                table[(byte)2] = rpc.Timestamp;
                table[(byte)3] = rpc.Method;
                if (args != null && args.Length != 0) table[(byte)4] = args;
                Photon.Realtime.Player sender = GetOrCreatePlayer(rpc.SenderActor);
                _executeRpc.Invoke(null, new object[] { table, sender });
                RpcDispatched++;
                return true;
            } catch (Exception ex) {
                // Reflection wraps the callee's exception, so the innermost one is reported. The
                // log keeps up to four leading stack lines, minus reflection and Photon.Pun
                // frames, and is written once per method name.
                Exception e = ex;
                while (e.InnerException != null) e = e.InnerException;
                RpcFailed++;
                string target = "?";
                try {
                    PhotonView view = FindView(rpc.ViewId);
                    target = view == null ? "无视图" : view.gameObject.name + "(" + string.Join(",", GetComponentNames(view)) + ")";
                } catch {
                }
                string[] lines = (e.StackTrace ?? "").Split('\n', StringSplitOptions.None);
                string stack = "";
                for (int i = 0; i < lines.Length && i < 4; i++) {
                    string line = lines[i].Trim();
                    if (line.Length > 0 && !line.StartsWith("at System.Reflection") && !line.StartsWith("at Photon.Pun")) {
                        stack = stack + " | " + line;
                    }
                }
                LogOnce("rpc|" + rpc.Method, string.Format("原生回放 RPC 失败: {0} viewID={1} 发送者={2} 参数={3} 目标={4} -> {5}: {6} 栈:{7}",
                    rpc.Method, rpc.ViewId, rpc.SenderActor, args == null ? 0 : args.Length, target, e.GetType().Name, e.Message, stack));
                return false;
            }
        }

        /// <summary>
        /// Feeds a recorded serialization payload into the view as a reading PhotonStream, with the
        /// recorded sender and time in the message info. Missing views and empty payloads return
        /// false without counting as failures.
        /// </summary>
        public static bool ApplySync(SyncRecord record) {
            if (!_roomOk || record == null) return false;
            try {
                PhotonView view = FindView(record.ViewId);
                if (view == null) return false;
                object[] payload = PunCodec.DeserializePayload(record.PayloadBlob);
                if (payload == null || payload.Length == 0) return false;
                Photon.Realtime.Player sender = GetOrCreatePlayer(record.SenderActor);
                PhotonStream stream = new PhotonStream(false, payload);
                PhotonMessageInfo info = new PhotonMessageInfo(sender, record.TimeMs, view);
                view.DeserializeView(stream, info);
                // Only views whose payload was applied without an exception are remembered for
                // HasSync.
                _syncedViews.Add(record.ViewId);
                SyncApplied++;
                return true;
            } catch (Exception ex) {
                Exception e = ex;
                while (e.InnerException != null) e = e.InnerException;
                SyncFailed++;
                LogOnce("sync|" + record.ViewId.ToString(), string.Format("原生回放同步流失败: viewID {0} -> {1}: {2}", record.ViewId, e.GetType().Name, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Starts a catch-up session, after which InjectEvent may defer events and PumpRetryQueue
        /// does work. Clears all retry bookkeeping and per-session counters and resets the retry
        /// frame clock to 0.
        /// </summary>
        public static void BeginCatchUpSession() {
            _retryQueue.Clear();
            _instantiateAttempts.Clear();
            _retryMissingViews.Clear();
            _retryMissingSamples.Clear();
            _instantiateFailurePrefabs.Clear();
            _retrySession = true;
            _retryFrame = 0;
            _sawScoutmasterInstantiate = false;
            RetryEnqueued = 0;
            CatchUpRetried = 0;
            CatchUpRetryExpired = 0;
            CatchUpRetryDropped = 0;
            CatchUpFailed = 0;
            CatchUpDeferred = 0;
            CatchUpInjected = 0;
            CatchUpSkipped = 0;
            CatchUpInstantiateCreateFailed = 0;
            CatchUpInstantiateGiveUp = 0;
            CatchUpEmptyPrefab = 0;
            CatchUpMissingViews = 0;
        }

        /// <summary>
        /// Ends the session: every entry still queued counts as expired and missing, and then a
        /// one-line summary is built. When no session was active it returns an empty string,
        /// although the expiry accounting still runs.
        /// </summary>
        public static string EndCatchUpSession() {
            int pending = _retryQueue.Count;
            for (int i = 0; i < pending; i++) {
                RetryEntry entry = _retryQueue[i];
                CatchUpRetryExpired++;
                _retryMissingViews.Add(entry.ViewId);
                AddRetrySample(entry.Detail);
            }
            _retryQueue.Clear();
            bool wasActive = _retrySession;
            _retrySession = false;
            CatchUpMissingViews = _retryMissingViews.Count;
            if (!wasActive) return "";

            StringBuilder sb = new StringBuilder();
            sb.Append("延迟重试 入队=").Append(RetryEnqueued).Append(" 成功=").Append(CatchUpRetried).Append(" 过期=").Append(CatchUpRetryExpired).Append(" 溢出丢弃=").Append(CatchUpRetryDropped).Append(" 最终缺失view=").Append(_retryMissingViews.Count);
            if (CatchUpInstantiateCreateFailed > 0 || CatchUpInstantiateGiveUp > 0) {
                sb.Append(" 生成失败=").Append(CatchUpInstantiateCreateFailed).Append(" 生成放弃=").Append(CatchUpInstantiateGiveUp);
            }
            if (_instantiateFailurePrefabs.Count > 0) {
                sb.Append(" 失败预制体=[");
                bool first = true;
                foreach (KeyValuePair<string, int> pair in _instantiateFailurePrefabs) {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(pair.Key).Append('x').Append(pair.Value);
                }
                sb.Append(']');
            }
            if (CatchUpEmptyPrefab > 0) {
                sb.Append(" 空prefab跳过=").Append(CatchUpEmptyPrefab);
            }
            if (_retryMissingSamples.Count > 0) {
                sb.Append(" 示例=").Append(string.Join("; ", _retryMissingSamples.ToArray()));
            }
            // Logs a warning when a kept example mentions SetCurrentTarget and no Scoutmaster-like
            // instantiate was injected, because those RPCs then have no view to land on.
            bool missingScoutTarget = false;
            for (int i = 0; i < _retryMissingSamples.Count; i++) {
                if (_retryMissingSamples[i].IndexOf("SetCurrentTarget", StringComparison.OrdinalIgnoreCase) >= 0) {
                    missingScoutTarget = true;
                    break;
                }
            }
            if (missingScoutTarget && !_sawScoutmasterInstantiate) {
                Plugin.Log?.LogWarning("[大跳转] 记录中没有领队生成事件(没有 Character_Scoutmaster 的 202) —— 领队相关 RPC 找不到 view, 事件流无法凭空生成领队(不会伪造)。");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Called once per frame during a session. The frame counter advances even when the queue
        /// is empty, so frame deadlines keep running. Returns the number of entries still queued.
        /// </summary>
        public static int PumpRetryQueue(int maxEvents) {
            if (!_retrySession) return 0;
            _retryFrame++;
            if (_retryQueue.Count == 0) return 0;
            // maxEvents caps removals per call, whether expired or re-injected; zero or less means
            // 512. Entries that are neither ready nor expired are stepped over without counting,
            // so one call can walk the whole queue.
            if (maxEvents <= 0) maxEvents = 512;
            int processed = 0;
            int index = 0;
            long start = Stopwatch.GetTimestamp();
            float now = UnityEngine.Time.unscaledTime;
            while (index < _retryQueue.Count && processed < maxEvents) {
                RetryEntry entry = _retryQueue[index];
                // Instantiate entries are ready at once because their view is what the retry
                // creates; other entries wait for their view to appear. Example: an entry queued
                // at frame 10 and time 5.0 expires at frame 130 or time 7.0.
                bool expired = _retryFrame >= entry.DeadlineFrame || now >= entry.DeadlineTime;
                bool ready = entry.Instantiate || (entry.ViewId > 0 && FindView(entry.ViewId) != null);
                if (!ready) {
                    if (expired) {
                        _retryQueue.RemoveAt(index);
                        CatchUpRetryExpired++;
                        _retryMissingViews.Add(entry.ViewId);
                        AddRetrySample(entry.Detail);
                        processed++;
                    } else {
                        index++;
                    }
                } else {
                    // The entry is removed before re-injection, so the same index now points at
                    // the next entry. Re-injection passes allowDefer false, so each entry leaves
                    // the queue after a single retry.
                    _retryQueue.RemoveAt(index);
                    InjectOutcome outcome = InjectEventCore(entry.Record, false);
                    if (outcome == InjectOutcome.Injected || outcome == InjectOutcome.Skipped) {
                        CatchUpRetried++;
                    } else if (outcome == InjectOutcome.Failed) {
                        CatchUpRetryExpired++;
                        _retryMissingViews.Add(entry.ViewId);
                        AddRetrySample(entry.Detail);
                    }
                    processed++;
                    // After every 32 processed entries the elapsed time is checked, and the call
                    // stops after 8 ms, leaving the rest for later frames.
                    if ((processed & 31) == 0 && Ms(start, Stopwatch.GetTimestamp()) > 8d) break;
                }
            }
            return _retryQueue.Count;
        }

        /// <summary>
        /// Queues an event with deadlines measured from the current retry frame and time. Outside a
        /// session it returns false and the caller delivers the event normally. With a full queue
        /// it still returns true while counting a drop and marking the view missing, so the caller
        /// reports the event as Deferred.
        /// </summary>
        private static bool TryEnqueueRetry(NetEventRecord record, int viewId, bool instantiate, string detail) {
            if (!_retrySession) return false;
            if (_retryQueue.Count >= MaxRetryQueue) {
                CatchUpRetryDropped++;
                _retryMissingViews.Add(viewId);
                AddRetrySample(detail);
                return true;
            }
            RetryEntry entry = new RetryEntry();
            entry.Record = record;
            entry.ViewId = viewId;
            entry.Instantiate = instantiate;
            entry.DeadlineFrame = _retryFrame + RetryDeadlineFrames;
            entry.DeadlineTime = UnityEngine.Time.unscaledTime + RetryDeadlineSeconds;
            entry.Detail = detail ?? "";
            _retryQueue.Add(entry);
            RetryEnqueued++;
            return true;
        }

        private static void AddRetrySample(string detail) {
            if (string.IsNullOrEmpty(detail) || _retryMissingSamples.Count >= RetrySampleLimit) return;
            if (_retryMissingSamples.Contains(detail)) return;
            _retryMissingSamples.Add(detail);
        }

        private static int GetFailureCount(string prefab) {
            int count;
            if (prefab != null && _instantiateFailurePrefabs.TryGetValue(prefab, out count)) return count;
            return 0;
        }

        /// <summary>
        /// Matches any prefab name containing "Scoutmaster" in any case, or any name starting with
        /// "Character_".
        /// </summary>
        private static bool IsScoutmasterPrefab(string prefab) {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (prefab.IndexOf("Scoutmaster", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return prefab.StartsWith("Character_", StringComparison.Ordinal) && prefab != "Character";
        }

        /// <summary>
        /// Reads the RPC payload's view ID from key 0; returns 0 when the payload is not a
        /// hashtable or lacks that key.
        /// </summary>
        private static int GetRpcViewId(object content) {
            try {
                PhotonHashtable table = content as PhotonHashtable;
                if (table == null || !table.ContainsKey((byte)0)) return 0;
                return ToViewId(table[(byte)0]);
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Scans a serialization payload from index 2 on, where each entry is an array whose first
        /// element is a view ID. Returns the first such view that does not exist yet, or 0 when all
        /// are present or the payload is unreadable.
        /// </summary>
        private static int GetSyncMissingView(object content) {
            try {
                object[] items = content as object[];
                if (items == null) return 0;
                for (int i = 2; i < items.Length; i++) {
                    object[] entry = items[i] as object[];
                    if (entry != null && entry.Length != 0) {
                        int viewId = ToViewId(entry[0]);
                        if (viewId > 0 && FindView(viewId) == null) return viewId;
                    }
                }
            } catch {
            }
            return 0;
        }

        /// <summary>
        /// Accepts an int, byte, short or numeric string; anything else, including long, gives 0.
        /// </summary>
        private static int ToViewId(object raw) {
            if (raw is int i) return i;
            if (raw is byte b) return b;
            if (raw is short s) return s;
            string text = raw as string;
            int parsed;
            if (text != null && int.TryParse(text, out parsed)) return parsed;
            return 0;
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the timer frequency.
        /// </summary>
        private static double Ms(long from, long to) {
            return (to - from) * 1000d / Stopwatch.Frequency;
        }

        /// <summary>
        /// Serialization streams (201, 206) are not recorded here. Other events are appended with
        /// their time in seconds, name, code and description, and the oldest entries are dropped
        /// beyond 16.
        /// </summary>
        private static void NoteRecent(NetEventRecord record) {
            try {
                if (record.Code == 201 || record.Code == 206) return;
                RecentEvents.Add(string.Format("{0:F2}s {1}({2}) {3}", record.TimeMs / 1000f, NetEventCode.Name(record.Code), record.Code, DescribeEvent(record)));
                while (RecentEvents.Count > RecentEventLimit) RecentEvents.RemoveAt(0);
            } catch {
            }
        }

        /// <summary>
        /// Normal entry point; it permits deferral while a catch-up session is active.
        /// </summary>
        public static InjectOutcome InjectEvent(NetEventRecord record) {
            return InjectEventCore(record, true);
        }

        /// <summary>
        /// Delivers one recorded event to the client as if it had arrived from the network. The
        /// order of checks is: flagged records are skipped; during a session, RPCs (200) and
        /// streams (201/206) whose view is missing are deferred; instantiate events (202) are
        /// filtered; only then is OnEvent called.
        /// </summary>
        private static InjectOutcome InjectEventCore(NetEventRecord record, bool allowDefer) {
            if (record == null || !_roomOk) return InjectOutcome.Failed;
            if (record.Skip) {
                EventSkipped++;
                if (_retrySession) CatchUpSkipped++;
                return InjectOutcome.Skipped;
            }
            try {
                Photon.Realtime.LoadBalancingClient client = PhotonNetwork.NetworkingClient;
                if (client == null) return InjectOutcome.Failed;
                // The payload is decoded once and reused for the deferral checks, the instantiate
                // filter and delivery.
                object content = record.Content == null ? null : PunCodec.Deserialize(record.Content);

                if (allowDefer && _retrySession) {
                    if (record.Code == 200) {
                        int rpcView = GetRpcViewId(content);
                        if (rpcView > 0 && FindView(rpcView) == null) {
                            PhotonHashtable table = content as PhotonHashtable;
                            string method = table == null ? "RPC" : NetEventCode.GetRpcMethodName(table);
                            // If queuing is refused, the RPC is delivered below anyway.
                            if (TryEnqueueRetry(record, rpcView, false, method + " viewID=" + rpcView.ToString())) {
                                if (_retrySession) CatchUpDeferred++;
                                return InjectOutcome.Deferred;
                            }
                        }
                    } else if (record.Code == 201 || record.Code == 206) {
                        int syncView = GetSyncMissingView(content);
                        if (syncView > 0 && TryEnqueueRetry(record, syncView, false, "观察流 viewID=" + syncView.ToString())) {
                            if (_retrySession) CatchUpDeferred++;
                            return InjectOutcome.Deferred;
                        }
                    }
                }

                int viewId = 0;
                string prefab = null;
                // For instantiate events, an empty prefab name or a view that already exists is
                // skipped, so repeated records for one view do not spawn it twice.
                if (record.Code == 202) {
                    viewId = PeekInstantiateViewId(content);
                    prefab = NetEventCode.GetInstantiatePrefabName(content);
                    if (!string.IsNullOrEmpty(prefab) && IsScoutmasterPrefab(prefab)) {
                        _sawScoutmasterInstantiate = true;
                        LogOnce("scoutspawn|" + prefab, string.Format("[大跳转] 记录中有领队/非玩家角色生成事件: prefab={0} viewID={1}(已放行, 不跳过)。", prefab, viewId));
                    }
                    if (string.IsNullOrEmpty(prefab)) {
                        if (_retrySession) CatchUpEmptyPrefab++;
                        EventSkipped++;
                        return InjectOutcome.Skipped;
                    }
                    if (viewId > 0 && FindView(viewId) != null) {
                        EventSkipped++;
                        return InjectOutcome.Skipped;
                    }
                    // Trace with a limit of 2: the first delivery moves attempts from 0 to 1, and
                    // if no view appears the event is queued. The queued retry moves attempts from
                    // 1 to 2 and, since it cannot defer, fails for good. Any later record for that
                    // view hits this give-up branch.
                    if (viewId > 0 && _retrySession) {
                        int attempts;
                        _instantiateAttempts.TryGetValue(viewId, out attempts);
                        if (attempts >= MaxInstantiateAttempts) {
                            CatchUpInstantiateGiveUp++;
                            CatchUpFailed++;
                            _retryMissingViews.Add(viewId);
                            _instantiateFailurePrefabs[prefab] = GetFailureCount(prefab) + 1;
                            EventFailed++;
                            LogOnce("inst-giveup|" + viewId.ToString(), string.Format("[大跳转] 生成事件 viewID={0} prefab={1} 已投递 {2} 次仍未创建出对象, 不再重试。", viewId, prefab, attempts));
                            return InjectOutcome.Failed;
                        }
                        _instantiateAttempts[viewId] = attempts + 1;
                    }
                    // Item spawns are counted by the "0_Items" prefab prefix.
                    if (!string.IsNullOrEmpty(prefab) && prefab.StartsWith("0_Items")) {
                        ItemSpawnDelivered++;
                    }
                }

                // 245 and 254 are Photon's custom-content and actor-number parameter codes, so
                // OnEvent handles the content as sent by the recorded actor.
                ExitGames.Client.Photon.EventData eventData = new ExitGames.Client.Photon.EventData();
                eventData.Code = record.Code;
                if (content != null) eventData.Parameters[(byte)245] = content;
                eventData.Parameters[(byte)254] = (int)record.Sender;
                ProbeDestroyTarget(record, content);
                ProbeLuggage(record, content);
                client.OnEvent(eventData);

                // An instantiate that produced no view is queued again while attempts remain.
                // Otherwise it is recorded as missing. Outside a session it is only counted and
                // logged.
                if (record.Code == 202 && viewId > 0 && FindView(viewId) == null) {
                    if (_retrySession) {
                        CatchUpInstantiateCreateFailed++;
                        _instantiateFailurePrefabs[prefab ?? "?"] = GetFailureCount(prefab) + 1;
                        if (allowDefer) {
                            int attempts;
                            _instantiateAttempts.TryGetValue(viewId, out attempts);
                            if (attempts < MaxInstantiateAttempts && TryEnqueueRetry(record, viewId, true, "生成 " + prefab + " viewID=" + viewId.ToString())) {
                                return InjectOutcome.Deferred;
                            }
                        }
                        _retryMissingViews.Add(viewId);
                        AddRetrySample("生成 " + prefab + " viewID=" + viewId.ToString());
                        CatchUpFailed++;
                    }
                    EventFailed++;
                    LogOnce("inst-fail|" + viewId.ToString(), string.Format("[大跳转] 生成事件 viewID={0} prefab={1} 投递后仍找不到对象(不会再重复投递)。", viewId, prefab));
                    return InjectOutcome.Failed;
                }

                // Only events that reached OnEvent without failure are added to the recent-event
                // log.
                EventInjected++;
                if (_retrySession) CatchUpInjected++;
                NoteRecent(record);
                NoteTimelineEvent(record, content);
                return InjectOutcome.Injected;
            } catch (Exception ex) {
                // Exceptions during decoding or dispatch count as failures. They are logged once
                // per event code with the innermost exception and up to six leading non-reflection
                // stack frames.
                Exception e = ex;
                while (e.InnerException != null) e = e.InnerException;
                EventFailed++;
                if (_retrySession) CatchUpFailed++;
                LogOnce("evt|" + record.Code.ToString(), string.Format("事件流回放失败: {0}({1}) 发送者={2} 详情={3} -> {4}: {5} 栈:{6}",
                    NetEventCode.Name(record.Code), record.Code, record.Sender, DescribeEvent(record), e.GetType().Name, e.Message, HeadFrames(e, 6)));
                return InjectOutcome.Failed;
            }
        }

        /// <summary>
        /// Renders a hashtable as comma-joined key=value pairs, or "?" on any error.
        /// </summary>
        private static string DescribeKeys(PhotonHashtable table) {
            try {
                StringBuilder sb = new StringBuilder();
                foreach (object key in table.Keys) {
                    if (sb.Length > 0) sb.Append(',');
                    object value = table[key];
                    sb.Append(key).Append('=').Append(value == null ? "null" : value.ToString());
                }
                return sb.ToString();
            } catch {
                return "?";
            }
        }

        private static void ProbeLuggage(NetEventRecord record, object content) {
        }

        /// <summary>
        /// Logs wind-zone state together with the local, observed and spectated characters at the
        /// record's time. The zone comes from WindChillZone.instance or, failing that, the first
        /// RootsWind found in the scene.
        /// </summary>
        private static void LogWindProbe(NetEventRecord record) {
            try {
                WindChillZone zone = WindChillZone.instance;
                if (zone == null) {
                    RootsWind rootsWind = UnityEngine.Object.FindObjectOfType<RootsWind>();
                    zone = rootsWind == null ? null : rootsWind.windZone;
                }
                string local = Character.localCharacter == null ? "null" : Character.localCharacter.gameObject.name;
                string observed = Character.observedCharacter == null ? "null" : Character.observedCharacter.gameObject.name;
                string spec = MainCameraMovement.specCharacter == null ? "null" : MainCameraMovement.specCharacter.gameObject.name;
                string windInfo = zone == null ? "未找到风区" : string.Format("windActive={0} windIntensity={1:F2} StormProgress={2:F2} 本地在内={3} 观察在内={4}",
                    zone.windActive, zone.windIntensity, zone.StormProgress, zone.localCharacterInsideBounds, zone.observedCharacterInsideBounds);
                Plugin.Log?.LogInfo(string.Format("[风体检] 录制={0:F2}s localCharacter={1} observed={2} spec={3} | {4}", record.TimeMs / 1000f, local, observed, spec, windInfo));
            } catch (Exception e) {
                Plugin.Log?.LogWarning("[风体检] 失败: " + e.Message);
            }
        }

        private static void ProbeDestroyTarget(NetEventRecord record, object content) {
        }

        private static void NoteTimelineEvent(NetEventRecord record, object content) {
        }

        /// <summary>
        /// Builds a readable description of an event for logs by decoding the payload again.
        /// Unknown codes give "-", and decoding errors return a message instead of throwing.
        /// </summary>
        private static string DescribeEvent(NetEventRecord record) {
            try {
                object content = record.Content == null ? null : PunCodec.Deserialize(record.Content);
                if (record.Code == 200) {
                    PhotonHashtable table = content as PhotonHashtable;
                    if (table == null) return "载荷非 RPC 表";
                    int viewId = table.ContainsKey((byte)0) ? (int)table[(byte)0] : 0;
                    string method = NetEventCode.GetRpcMethodName(table);
                    object[] args = table.ContainsKey((byte)4) ? table[(byte)4] as object[] : null;
                    int argCount = args != null ? args.Length : 0;
                    string target = "?";
                    try {
                        PhotonView view = FindView(viewId);
                        target = view == null ? "无视图" : view.gameObject.name + "(" + string.Join(",", GetComponentNames(view).ToArray()) + ")";
                    } catch {
                    }
                    return string.Format("RPC {0} viewID={1} 参数={2} 目标={3}", method, viewId, argCount, target);
                }
                if (record.Code == 202) {
                    PhotonHashtable table = content as PhotonHashtable;
                    string prefab = table != null && table.ContainsKey((byte)0) ? table[(byte)0] as string : "?";
                    return string.Format("生成 {0} viewID={1}", prefab, PeekInstantiateViewId(content));
                }
                if (record.Code == 204) {
                    PhotonHashtable table = content as PhotonHashtable;
                    return string.Format("销毁 viewID={0}", table != null && table.ContainsKey((byte)0) ? table[(byte)0] : "?");
                }
                if (record.Code == 201 || record.Code == 206) {
                    object[] items = content as object[];
                    int viewId = 0;
                    if (items != null && items.Length > 2) {
                        object[] first = items[2] as object[];
                        if (first != null && first.Length != 0) viewId = (int)first[0];
                    }
                    return string.Format("观察流 viewID={0}", viewId);
                }
            } catch (Exception e) {
                return "解析失败: " + e.Message;
            }
            return "-";
        }

        /// <summary>
        /// Joins up to max non-empty stack lines, skipping System.Reflection frames, each prefixed
        /// with " | ".
        /// </summary>
        private static string HeadFrames(Exception ex, int max) {
            string[] lines = (ex.StackTrace ?? "").Split('\n', StringSplitOptions.None);
            string result = "";
            for (int taken = 0, i = 0; i < lines.Length && taken < max; i++) {
                string line = lines[i].Trim();
                if (line.Length != 0 && !line.StartsWith("at System.Reflection")) {
                    result = result + " | " + line;
                    taken++;
                }
            }
            return result;
        }

        /// <summary>
        /// The instantiate view ID is the first element of the int array under key 4 when positive,
        /// otherwise the int under key 7, otherwise 0.
        /// </summary>
        private static int PeekInstantiateViewId(object content) {
            try {
                PhotonHashtable table = content as PhotonHashtable;
                if (table == null) return 0;
                if (table.ContainsKey((byte)4)) {
                    int[] viewIds = table[(byte)4] as int[];
                    if (viewIds != null && viewIds.Length != 0 && viewIds[0] > 0) return viewIds[0];
                }
                if (table.ContainsKey((byte)7)) return (int)table[(byte)7];
            } catch {
            }
            return 0;
        }

        /// <summary>
        /// Turns offline mode on only if it is off, and records that this call did so.
        /// </summary>
        internal static void EnsureOfflineMode() {
            try {
                if (PhotonNetwork.OfflineMode) return;
                PhotonNetwork.OfflineMode = true;
                WeEnabledOfflineMode = true;
            } catch (Exception e) {
                Plugin.Log?.LogWarning("切换到离线模式失败: " + e.Message);
            }
        }

        /// <summary>
        /// Leaves offline mode only when EnsureOfflineMode entered it; if offline mode is already
        /// off, the flag is simply cleared.
        /// </summary>
        public static void RestoreOnlineMode() {
            try {
                if (!PhotonNetwork.OfflineMode) {
                    WeEnabledOfflineMode = false;
                    return;
                }
                if (!WeEnabledOfflineMode) {
                    Plugin.Log?.LogInfo("[联机复原] 离线模式不是本 mod 打开的(玩家本来就在离线单人模式), 保持不动。");
                    return;
                }
                WeEnabledOfflineMode = false;
                PhotonNetwork.OfflineMode = false;
                Plugin.Log?.LogInfo("[联机复原] 已退出 Photon 离线模式 —— 恢复成可联机状态(否则 Steam 邀请会被当成“已经在房间里”而拒收)。");
            } catch (Exception e) {
                Plugin.Log?.LogWarning("[联机复原] 退出离线模式失败: " + e.Message);
            }
        }

        public static void LogDiagnostics() {
            Plugin.Log?.LogInfo(string.Format("[原生回放] 房间={0} 观察者={1} 伪造玩家={2} RPC(成功={3}/失败={4}) 同步流(成功={5}/失败={6})",
                _roomOk ? ReplayRoomName : "未启用", _observerActor, _players.Count, RpcDispatched, RpcFailed, SyncApplied, SyncFailed));
        }

        /// <summary>
        /// Detaches the fake room from both PhotonNetwork and the client, resets the local actor to
        /// -1, and clears room and retry state. Errors in the detaching steps are ignored, so the
        /// static state is reset regardless. Session counters are left unchanged.
        /// </summary>
        public static void Shutdown() {
            try {
                if (_roomOk && _room != null) _room.Players.Clear();
                SetOfflineRoom(null);
                if (PhotonNetwork.NetworkingClient != null) {
                    SetClientRoom(PhotonNetwork.NetworkingClient, null);
                    PhotonNetwork.NetworkingClient.ChangeLocalID(-1, false);
                }
            } catch {
            }
            _room = null;
            _players.Clear();
            _syncedViews.Clear();
            _roomOk = false;
            _triedRoom = false;
            _observerActor = -1;
            _retryQueue.Clear();
            _instantiateAttempts.Clear();
            _retryMissingViews.Clear();
            _retryMissingSamples.Clear();
            _instantiateFailurePrefabs.Clear();
            _sawScoutmasterInstantiate = false;
            _retrySession = false;
        }

        /// <summary>
        /// Logs each key's message once, and only for the first 24 distinct keys since the set was
        /// last cleared; the 25th new key is stored but not logged.
        /// </summary>
        private static void LogOnce(string key, string message) {
            if (!_loggedErrors.Add(key) || _loggedErrors.Count > 24) return;
            Plugin.Log?.LogWarning(message);
        }

        /// <summary>
        /// One deferred event with its target view, whether it is an instantiate retry, its frame
        /// and time deadlines, and a summary text for reports.
        /// </summary>
        private sealed class RetryEntry {
            public NetEventRecord Record;
            public int ViewId;
            public int DeadlineFrame;
            public float DeadlineTime;
            public bool Instantiate;
            public string Detail = "";
        }

        /// <summary>
        /// Deferred means queued for PumpRetryQueue; when a queued retry returns Skipped, it counts
        /// as a successful retry.
        /// </summary>
        public enum InjectOutcome {
            Injected = 0,
            Skipped = 1,
            Deferred = 2,
            Failed = 3,
        }
    }
}
