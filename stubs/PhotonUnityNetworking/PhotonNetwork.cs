// Stand-in for PUN's PhotonNetwork (Photon.Pun): offline mode with a local room, view ids,
// Instantiate/Destroy, RPCs through ExecuteRpc, events through RaiseEventInternal and the
// client's OnEvent, and observation streams. ConnectUsingSettings/CreateRoom give an online
// room with no server behind it: what is sent to this client comes back, the rest goes nowhere.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    /// <summary>
    /// This stub's ServerSettings is a plain class holding only RpcList, and each Init replaces it
    /// with an empty list; PUN's PhotonServerSettings is an asset that also holds the app settings
    /// used to connect.
    /// </summary>
    public class ServerSettings
    {
        public List<string> RpcList = new List<string>();
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);

        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject LoadPrefab(string prefabId)
        {
            if (ResourceCache.TryGetValue(prefabId, out var cached) && cached != null)
            {
                return cached;
            }
            var loaded = Resources.Load<GameObject>(prefabId);
            if (loaded != null)
            {
                ResourceCache[prefabId] = loaded;
            }
            return loaded;
        }

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            var res = LoadPrefab(prefabId);
            if (res == null)
            {
                Debug.LogError("DefaultPool failed to load \"" + prefabId + "\". Make sure it's in a \"Resources\" folder.");
                return null;
            }
            bool wasActive = res.activeSelf;
            if (wasActive)
            {
                res.SetActive(false);
            }
            var instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive)
            {
                res.SetActive(true);
            }
            return instance;
        }

        public void Destroy(GameObject gameObject)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;

        private const byte RpcEvent = 200;
        private const byte SendSerializeEvent = 201;
        private const byte InstantiateEvent = 202;
        private const byte DestroyEvent = 204;
        private const byte SendSerializeReliableEvent = 206;

        private static bool offlineMode;
        private static Room offlineModeRoom;
        private static Dictionary<int, PhotonView> photonViewList = new Dictionary<int, PhotonView>();
        private static int lastUsedViewSubId;

        static PhotonNetwork()
        {
            Init();
            StandInLoop.Resetting += Init;
        }

        public static LoadBalancingClient NetworkingClient { get; private set; }

        public static ServerSettings PhotonServerSettings { get; private set; }

        public static IPunPrefabPool PrefabPool { get; set; }

        /// <summary>
        /// Nothing in this stub sends updates at these rates, so setting them changes nothing; in
        /// PUN the handler sends OnPhotonSerializeView updates at SerializationRate and packages at
        /// SendRate.
        /// </summary>
        public static int SendRate { get; set; }

        public static int SerializationRate { get; set; }

        /// <summary>
        /// Setting this to false has no effect in this stub, because OnEvent never checks it; in
        /// PUN, false holds incoming messages back until it is set to true again.
        /// </summary>
        public static bool IsMessageQueueRunning { get; set; }

        private static void Init()
        {
            offlineMode = false;
            offlineModeRoom = null;
            photonViewList = new Dictionary<int, PhotonView>();
            lastUsedViewSubId = 0;
            NetworkingClient = new LoadBalancingClient();
            NetworkingClient.EventReceived += OnEvent;
            PhotonServerSettings = new ServerSettings();
            PrefabPool = new DefaultPool();
            SendRate = 30;
            SerializationRate = 10;
            IsMessageQueueRunning = true;
        }

        public static bool OfflineMode
        {
            get => offlineMode;
            // This stub enters an offline room as soon as offline mode is switched on. PUN only
            // raises OnConnectedToMaster there and waits for CreateRoom or JoinRoom to make the
            // offline room. PUN also refuses to start offline mode while connected, and this stub
            // does not.
            set
            {
                if (value == offlineMode)
                {
                    return;
                }
                offlineMode = value;
                if (value)
                {
                    NetworkingClient.Dispatch<IConnectionCallbacks>(target => target.OnConnectedToMaster());
                    EnterOfflineRoom("offline room", null);
                }
                else
                {
                    bool wasInOfflineRoom = offlineModeRoom != null;
                    if (wasInOfflineRoom)
                    {
                        LocalCleanupAnythingInstantiated();
                    }
                    offlineModeRoom = null;
                    NetworkingClient.CurrentRoom = null;
                    NetworkingClient.ChangeLocalID(-1, false);
                    if (wasInOfflineRoom)
                    {
                        NetworkingClient.Dispatch<IMatchmakingCallbacks>(target => target.OnLeftRoom());
                    }
                }
            }
        }

        public static Room CurrentRoom => offlineMode ? offlineModeRoom : NetworkingClient.CurrentRoom;

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;

        public static bool IsConnected => offlineMode || NetworkingClient.IsConnected;

        public static bool InRoom => CurrentRoom != null;

        public static bool IsMasterClient
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (offlineMode)
                {
                    return true;
                }
                var room = CurrentRoom;
                return room != null && room.MasterClientId == LocalPlayer.ActorNumber;
            }
        }

        public static Player[] PlayerList
        {
            get
            {
                var room = CurrentRoom;
                return room == null ? new Player[0] : room.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
            }
        }

        /// <summary>
        /// This stub derives the timestamp from local realtimeSinceStartup in milliseconds, cast
        /// down to int; in PUN it follows the server's clock, so all clients in a room share it.
        /// </summary>
        public static int ServerTimestamp => (int)(long)(UnityEngine.Time.realtimeSinceStartup * 1000.0);

        public static void AddCallbackTarget(object target)
        {
            NetworkingClient.AddCallbackTarget(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            NetworkingClient.RemoveCallbackTarget(target);
        }

        /// <summary>
        /// In this stub, connecting happens at once: OnConnected and OnConnectedToMaster fire
        /// inside this call. In PUN they fire later, after the name and master servers answer. PUN
        /// also switches offline mode off here, where this stub just returns false.
        /// </summary>
        public static bool ConnectUsingSettings()
        {
            if (offlineMode || NetworkingClient.IsConnected)
            {
                return false;
            }
            NetworkingClient.IsConnected = true;
            NetworkingClient.Dispatch<IConnectionCallbacks>(target => target.OnConnected());
            NetworkingClient.Dispatch<IConnectionCallbacks>(target => target.OnConnectedToMaster());
            return true;
        }

        /// <summary>
        /// This stub enters the room inside this call, with the local player as actor 1 and master
        /// client, and fires OnCreatedRoom and OnJoinedRoom before returning. PUN sends the request
        /// to the server and gets the actor number back later. PUN also creates the offline room
        /// here when in offline mode, where this stub logs an error.
        /// </summary>
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null)
        {
            if (offlineMode || !NetworkingClient.IsConnected || NetworkingClient.CurrentRoom != null)
            {
                Debug.LogError("CreateRoom failed. Client is not on Master Server or not yet ready to call operations.");
                return false;
            }
            EnterRoom(new Room(roomName, roomOptions));
            return true;
        }

        /// <summary>
        /// In this stub, OnLeftRoom and OnDisconnected fire inside this call; in PUN the disconnect
        /// is asynchronous and the callbacks follow later.
        /// </summary>
        public static void Disconnect()
        {
            if (offlineMode)
            {
                OfflineMode = false;
            }
            else if (NetworkingClient.IsConnected)
            {
                if (NetworkingClient.CurrentRoom != null)
                {
                    LocalCleanupAnythingInstantiated();
                    NetworkingClient.CurrentRoom = null;
                    NetworkingClient.ChangeLocalID(-1, false);
                    NetworkingClient.Dispatch<IMatchmakingCallbacks>(target => target.OnLeftRoom());
                }
                NetworkingClient.IsConnected = false;
            }
            else
            {
                return;
            }
            NetworkingClient.Dispatch<IConnectionCallbacks>(target => target.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
        }

        private static void EnterOfflineRoom(string roomName, RoomOptions roomOptions)
        {
            offlineModeRoom = new Room(roomName, roomOptions, true);
            EnterRoom(offlineModeRoom);
        }

        private static void EnterRoom(Room room)
        {
            NetworkingClient.ChangeLocalID(1, false);
            room.masterClientId = 1;
            room.AddPlayer(LocalPlayer);
            room.LoadBalancingClient = NetworkingClient;
            NetworkingClient.CurrentRoom = room;
            NetworkingClient.Dispatch<IMatchmakingCallbacks>(target => target.OnCreatedRoom());
            NetworkingClient.Dispatch<IMatchmakingCallbacks>(target => target.OnJoinedRoom());
        }

        /// <summary>
        /// A view id that was never registered gives null here. PUN also searches the loaded scene
        /// for a PhotonView with that id before giving up.
        /// </summary>
        public static PhotonView GetPhotonView(int viewID)
        {
            photonViewList.TryGetValue(viewID, out var result);
            return result;
        }

        /// <summary>
        /// This stub registers a view with id 0 like any other, where PUN ignores it. On a
        /// duplicate id it only overwrites the map entry, although the log says the old entry is
        /// destroyed; PUN does remove the old object.
        /// </summary>
        internal static void RegisterPhotonView(PhotonView netView)
        {
            if (photonViewList.TryGetValue(netView.ViewID, out var listedView) && listedView != null && !ReferenceEquals(listedView, netView))
            {
                Debug.LogError($"PhotonView ID duplicate found: {netView.ViewID}. New: {netView} old: {listedView}. Destroying old entry, adding new.");
            }
            photonViewList[netView.ViewID] = netView;
        }

        internal static void LocalCleanPhotonView(PhotonView view)
        {
            if (photonViewList.TryGetValue(view.ViewID, out var listedView) && ReferenceEquals(listedView, view))
            {
                photonViewList.Remove(view.ViewID);
            }
        }

        /// <summary>
        /// One sub-id counter is shared by every owner in this stub; PUN keeps a separate counter
        /// for scene views (owner 0). For example, a first allocation for actor 1 gives 1001, and a
        /// later one for actor 0 then gives 2, not 1.
        /// </summary>
        public static int AllocateViewID(int ownerId)
        {
            int newSubId = lastUsedViewSubId;
            for (int i = 1; i < MAX_VIEW_IDS; i++)
            {
                newSubId = (newSubId + 1) % MAX_VIEW_IDS;
                if (newSubId == 0)
                {
                    continue;
                }
                int newViewId = newSubId + ownerId * MAX_VIEW_IDS;
                if (!photonViewList.ContainsKey(newViewId))
                {
                    lastUsedViewSubId = newSubId;
                    return newViewId;
                }
            }
            throw new Exception($"AllocateViewID() failed. The client is out of view IDs for actor {ownerId}.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (CurrentRoom == null)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects when in a room. Client should call CreateRoom, JoinRoom or JoinRandomRoom first.");
                return null;
            }
            return NetworkInstantiate(prefabName, position, rotation, group, data, null, LocalPlayer.ActorNumber, ServerTimestamp, 0, true);
        }

        private static GameObject NetworkInstantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data,
            int[] viewIds, int creatorActor, int timestamp, int prefix, bool sendEvent)
        {
            var go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null)
            {
                Debug.LogError("Failed to network-Instantiate: " + prefabName);
                return null;
            }
            var views = go.GetComponentsInChildren<PhotonView>(true);
            if (viewIds == null)
            {
                viewIds = new int[views.Length];
                for (int i = 0; i < views.Length; i++)
                {
                    viewIds[i] = AllocateViewID(creatorActor);
                }
            }
            else if (viewIds.Length != views.Length)
            {
                PrefabPool.Destroy(go);
                throw new Exception("Error in Instantiation! The resource's PhotonView count is not the same as in incoming data. Resource: " + prefabName);
            }
            for (int i = 0; i < views.Length; i++)
            {
                views[i].ViewID = viewIds[i];
                views[i].Prefix = prefix;
                views[i].Group = group;
                views[i].InstantiationData = data;
                views[i].isRuntimeInstantiated = true;
            }
            if (sendEvent)
            {
                var content = new Hashtable();
                content[(byte)0] = prefabName;
                if (position != Vector3.zero)
                {
                    content[(byte)1] = position;
                }
                if (rotation != Quaternion.identity)
                {
                    content[(byte)2] = rotation;
                }
                if (group != 0)
                {
                    content[(byte)3] = group;
                }
                content[(byte)4] = viewIds;
                if (data != null)
                {
                    content[(byte)5] = data;
                }
                content[(byte)6] = timestamp;
                if (viewIds.Length > 0)
                {
                    content[(byte)7] = viewIds[0];
                }
                var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.AddToRoomCache };
                RaiseEventInternal(InstantiateEvent, content, options, SendOptions.SendReliable);
            }
            go.SetActive(true);
            var info = new PhotonMessageInfo(CurrentRoom?.GetPlayer(creatorActor), timestamp, views.Length > 0 ? views[0] : null);
            foreach (var behaviour in go.GetComponents<MonoBehaviour>())
            {
                if (behaviour is IPunInstantiateMagicCallback callback)
                {
                    callback.OnPhotonInstantiate(info);
                }
            }
            return go;
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null)
            {
                RemoveInstantiatedGO(targetView.gameObject, !InRoom);
            }
        }

        public static void Destroy(GameObject targetGo)
        {
            RemoveInstantiatedGO(targetGo, !InRoom);
        }

        private static void RemoveInstantiatedGO(GameObject go, bool localOnly)
        {
            if (go == null)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because it's null.");
                return;
            }
            var views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because has no PhotonView components: " + go);
                return;
            }
            var viewZero = views[0];
            // This stub only raises the destroy event to others. PUN also clears the object's
            // instantiate event and buffered RPCs from the room cache, so late joiners don't
            // recreate it.
            if (!localOnly)
            {
                if (!viewZero.IsMine)
                {
                    Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: " + viewZero);
                    return;
                }
                var content = new Hashtable();
                content[(byte)0] = viewZero.ViewID;
                RaiseEventInternal(DestroyEvent, content, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            foreach (var view in views)
            {
                LocalCleanPhotonView(view);
            }
            PrefabPool.Destroy(go);
        }

        private static void LocalCleanupAnythingInstantiated()
        {
            foreach (var view in photonViewList.Values.ToArray())
            {
                if (view != null && view.isRuntimeInstantiated)
                {
                    RemoveInstantiatedGO(view.gameObject, true);
                }
            }
        }

        internal static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, object[] parameters)
        {
            if (view == null || view.ViewID == 0)
            {
                Debug.LogError("Illegal view ID:0 method: " + methodName + " GO:" + (view == null ? "null" : view.gameObject.name));
                return;
            }
            if (CurrentRoom == null)
            {
                Debug.LogWarning("RPCs can only be sent in rooms. Call of \"" + methodName + "\" gets executed locally only, if at all.");
                return;
            }
            // This stub always sends the method name under key 3 and never the RpcList index under
            // key 5; PUN sends the index when the name is in RpcList.
            var rpcEvent = new Hashtable();
            rpcEvent[(byte)0] = view.ViewID;
            if (view.Prefix > 0)
            {
                rpcEvent[(byte)1] = (short)view.Prefix;
            }
            rpcEvent[(byte)2] = ServerTimestamp;
            rpcEvent[(byte)3] = methodName;
            if (parameters != null && parameters.Length > 0)
            {
                rpcEvent[(byte)4] = parameters;
            }

            if (player != null)
            {
                if (player.ActorNumber == LocalPlayer.ActorNumber)
                {
                    ExecuteRpc(rpcEvent, player);
                }
                else
                {
                    RaiseEventInternal(RpcEvent, rpcEvent, new RaiseEventOptions { TargetActors = new[] { player.ActorNumber } }, SendOptions.SendReliable);
                }
                return;
            }

            switch (target)
            {
                case RpcTarget.All:
                case RpcTarget.AllBuffered:
                    RaiseEventInternal(RpcEvent, rpcEvent, OthersOptions(target == RpcTarget.AllBuffered), SendOptions.SendReliable);
                    ExecuteRpc(rpcEvent, LocalPlayer);
                    break;
                case RpcTarget.Others:
                case RpcTarget.OthersBuffered:
                    RaiseEventInternal(RpcEvent, rpcEvent, OthersOptions(target == RpcTarget.OthersBuffered), SendOptions.SendReliable);
                    break;
                case RpcTarget.MasterClient:
                    if (IsMasterClient)
                    {
                        ExecuteRpc(rpcEvent, LocalPlayer);
                    }
                    else
                    {
                        RaiseEventInternal(RpcEvent, rpcEvent, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
                    }
                    break;
                case RpcTarget.AllViaServer:
                case RpcTarget.AllBufferedViaServer:
                    var options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                    if (target == RpcTarget.AllBufferedViaServer)
                    {
                        options.CachingOption = EventCaching.AddToRoomCache;
                    }
                    RaiseEventInternal(RpcEvent, rpcEvent, options, SendOptions.SendReliable);
                    break;
            }
        }

        private static RaiseEventOptions OthersOptions(bool buffered)
        {
            return new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = buffered ? EventCaching.AddToRoomCache : EventCaching.DoNotCache };
        }

        private static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || !rpcData.ContainsKey((byte)0))
            {
                Debug.LogError("Malformed RPC; this should never occur. Content: " + rpcData);
                return;
            }
            int netViewID = (int)rpcData[(byte)0];
            int otherSidePrefix = rpcData[(byte)1] is short prefix ? prefix : 0;
            string inMethodName;
            if (rpcData.ContainsKey((byte)5))
            {
                int rpcIndex = (byte)rpcData[(byte)5];
                if (rpcIndex >= PhotonServerSettings.RpcList.Count)
                {
                    Debug.LogError("Could not find RPC with index: " + rpcIndex + ". Going to ignore! Check PhotonServerSettings.RpcList");
                    return;
                }
                inMethodName = PhotonServerSettings.RpcList[rpcIndex];
            }
            else
            {
                inMethodName = (string)rpcData[(byte)3];
            }
            var arguments = rpcData[(byte)4] as object[] ?? new object[0];
            int serverTimestamp = rpcData[(byte)2] is int ts ? ts : 0;

            var photonNetview = GetPhotonView(netViewID);
            if (photonNetview == null)
            {
                Debug.LogWarning("Received RPC \"" + inMethodName + "\" for viewID " + netViewID + " but this PhotonView does not exist!");
                return;
            }
            if (photonNetview.Prefix != otherSidePrefix)
            {
                Debug.LogError("Received RPC \"" + inMethodName + "\" on viewID " + netViewID + " with a prefix of " + otherSidePrefix + ", our prefix is " + photonNetview.Prefix + ". The RPC has been ignored.");
                return;
            }

            var info = new PhotonMessageInfo(sender, serverTimestamp, photonNetview);
            int receivers = 0;
            foreach (var monob in photonNetview.GetComponents<MonoBehaviour>())
            {
                if (monob == null)
                {
                    continue;
                }
                foreach (var method in RpcMethods(monob.GetType()))
                {
                    if (method.Name != inMethodName)
                    {
                        continue;
                    }
                    var call = MatchArguments(method.GetParameters(), arguments, info);
                    if (call == null)
                    {
                        continue;
                    }
                    receivers++;
                    var result = method.Invoke(monob, call);
                    if (result is IEnumerator routine)
                    {
                        monob.StartCoroutine(routine);
                    }
                }
            }
            if (receivers == 0)
            {
                Debug.LogError("PhotonView with ID " + netViewID + " has no (non-static) method \"" + inMethodName + "\" marked with the [PunRPC] attribute that takes "
                    + arguments.Length + " argument(s): " + string.Join(", ", arguments.Select(a => a == null ? "null" : a.GetType().Name)));
            }
        }

        private static IEnumerable<MethodInfo> RpcMethods(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.IsDefined(typeof(PunRPC), true))
                    {
                        yield return method;
                    }
                }
            }
        }

        private static object[] MatchArguments(ParameterInfo[] parameters, object[] arguments, PhotonMessageInfo info)
        {
            if (parameters.Length == arguments.Length && TypesMatch(parameters, arguments))
            {
                return arguments;
            }
            if (parameters.Length == arguments.Length + 1 && parameters[parameters.Length - 1].ParameterType == typeof(PhotonMessageInfo) && TypesMatch(parameters, arguments))
            {
                var call = new object[parameters.Length];
                Array.Copy(arguments, call, arguments.Length);
                call[arguments.Length] = info;
                return call;
            }
            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(object[]))
            {
                return new object[] { arguments };
            }
            return null;
        }

        private static bool TypesMatch(ParameterInfo[] parameters, object[] arguments)
        {
            for (int i = 0; i < arguments.Length; i++)
            {
                var type = parameters[i].ParameterType;
                var argument = arguments[i];
                if (argument == null)
                {
                    if (type.IsValueType)
                    {
                        return false;
                    }
                    continue;
                }
                if (type.IsInstanceOfType(argument))
                {
                    continue;
                }
                if (type.IsEnum && Enum.GetUnderlyingType(type) == argument.GetType())
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room.");
                return false;
            }
            return RaiseEventInternal(eventCode, eventContent, raiseEventOptions, sendOptions);
        }

        /// <summary>
        /// Only this client can receive an event here. If the options target it (in TargetActors,
        /// ReceiverGroup.All, or MasterClient while it is master), the event is delivered inside
        /// this call; otherwise the event is dropped and sendOptions are ignored. Either way, this
        /// returns true while in a room. PUN sends events through the server to the other players.
        /// </summary>
        private static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            raiseEventOptions = raiseEventOptions ?? RaiseEventOptions.Default;
            if (CurrentRoom == null)
            {
                return false;
            }
            int local = LocalPlayer.ActorNumber;
            bool toSelf = raiseEventOptions.TargetActors != null
                ? Array.IndexOf(raiseEventOptions.TargetActors, local) >= 0
                : raiseEventOptions.Receivers == ReceiverGroup.All || (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toSelf)
            {
                var evData = new EventData { Code = eventCode };
                evData.Parameters[evData.CustomDataKey] = eventContent;
                evData.Parameters[evData.SenderKey] = local;
                NetworkingClient.OnEvent(evData);
            }
            return true;
        }

        private static void OnEvent(EventData photonEvent)
        {
            var room = CurrentRoom;
            var originatingPlayer = room?.GetPlayer(photonEvent.Sender);
            switch (photonEvent.Code)
            {
                case RpcEvent:
                    ExecuteRpc(photonEvent.CustomData as Hashtable, originatingPlayer);
                    break;
                case SendSerializeEvent:
                case SendSerializeReliableEvent:
                    if (photonEvent.CustomData is object[] pack && pack.Length > 2)
                    {
                        int networkTime = pack[0] is int time ? time : 0;
                        int levelPrefix = pack[1] is byte b ? b : pack[1] is short s ? s : 0;
                        for (int i = 2; i < pack.Length; i++)
                        {
                            if (pack[i] is object[] data)
                            {
                                OnSerializeRead(data, originatingPlayer, networkTime, levelPrefix);
                            }
                        }
                    }
                    break;
                case InstantiateEvent:
                    if (photonEvent.CustomData is Hashtable instantiation)
                    {
                        var viewIds = instantiation[(byte)4] as int[] ?? (instantiation[(byte)7] is int id ? new[] { id } : new int[0]);
                        NetworkInstantiate(
                            (string)instantiation[(byte)0],
                            instantiation[(byte)1] is Vector3 position ? position : Vector3.zero,
                            instantiation[(byte)2] is Quaternion rotation ? rotation : Quaternion.identity,
                            instantiation[(byte)3] is byte group ? group : (byte)0,
                            instantiation[(byte)5] as object[],
                            viewIds,
                            photonEvent.Sender,
                            instantiation[(byte)6] is int timestamp ? timestamp : ServerTimestamp,
                            instantiation[(byte)8] is short prefix ? prefix : 0,
                            false);
                    }
                    break;
                case DestroyEvent:
                    if (photonEvent.CustomData is Hashtable destruction && destruction[(byte)0] is int viewId)
                    {
                        var view = GetPhotonView(viewId);
                        if (view != null)
                        {
                            RemoveInstantiatedGO(view.gameObject, true);
                        }
                    }
                    break;
            }
        }

        private static void OnSerializeRead(object[] data, Player sender, int networkTime, int correctPrefix)
        {
            int viewID = (int)data[0];
            var view = GetPhotonView(viewID);
            if (view == null)
            {
                Debug.LogWarning("Received OnSerialization for view ID " + viewID + ". We have no such PhotonView! Ignore this if you're joining or leaving a room.");
                return;
            }
            if (view.Prefix > 0 && correctPrefix != view.Prefix)
            {
                Debug.LogError("Received OnSerialization for view ID " + viewID + " with prefix " + correctPrefix + ". Our prefix is " + view.Prefix);
                return;
            }
            var payload = new object[Math.Max(0, data.Length - 3)];
            Array.Copy(data, data.Length - payload.Length, payload, 0, payload.Length);
            var stream = new PhotonStream(false, payload);
            view.DeserializeView(stream, new PhotonMessageInfo(sender, networkTime, view));
        }

        private static List<object> OnSerializeWrite(PhotonView view)
        {
            if (view.Synchronization == ViewSynchronization.Off)
            {
                return null;
            }
            var stream = new PhotonStream(true, null);
            stream.SendNext(view.ViewID);
            stream.SendNext(false);
            stream.SendNext(null);
            view.SerializeView(stream, new PhotonMessageInfo(LocalPlayer, ServerTimestamp, view));
            return stream.Count <= 3 ? null : stream.WriteData;
        }
    }
}
