// Stand-in for Photon Realtime (Photon.Realtime): players, rooms, the client and its callback
// interfaces. Nothing goes over a network here; the client only knows the room it is in.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(string nickName, int actorNumber, bool isLocal, Hashtable playerProperties)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            CustomProperties = playerProperties ?? new Hashtable();
        }

        public Room RoomReference { get; set; }

        public int ActorNumber { get; private set; }

        public bool IsLocal { get; }

        public string NickName { get; set; }

        public string UserId { get; set; }

        public Hashtable CustomProperties { get; set; }

        /// <summary>
        /// This changes any player's number, not just the local one. Photon's own method does
        /// nothing for a player that is not local.
        /// </summary>
        internal void ChangeLocalID(int newID)
        {
            ActorNumber = newID;
        }

        public override string ToString()
        {
            return $"#{ActorNumber:00} '{NickName}'";
        }

        public override bool Equals(object p)
        {
            return p is Player other && other.ActorNumber == ActorNumber;
        }

        public override int GetHashCode()
        {
            return ActorNumber;
        }
    }

    public class RoomOptions
    {
        public bool IsVisible { get; set; } = true;

        public bool IsOpen { get; set; } = true;

        public int MaxPlayers;

        public Hashtable CustomRoomProperties;
    }

    public class Room
    {
        public int masterClientId;

        public Room(string roomName, RoomOptions options, bool isOffline = false)
        {
            Name = roomName;
            IsOffline = isOffline;
            options = options ?? new RoomOptions();
            MaxPlayers = options.MaxPlayers;
            IsOpen = options.IsOpen;
            IsVisible = options.IsVisible;
            CustomProperties = options.CustomRoomProperties ?? new Hashtable();
        }

        public LoadBalancingClient LoadBalancingClient { get; set; }

        public string Name { get; }

        public bool IsOffline { get; }

        public int MaxPlayers { get; set; }

        public bool IsOpen { get; set; }

        public bool IsVisible { get; set; }

        public Hashtable CustomProperties { get; }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int PlayerCount => Players.Count;

        public int MasterClientId => masterClientId;

        public bool AddPlayer(Player newPlayer)
        {
            if (Players.ContainsKey(newPlayer.ActorNumber))
            {
                return false;
            }
            StorePlayer(newPlayer);
            return true;
        }

        public Player StorePlayer(Player player)
        {
            Players[player.ActorNumber] = player;
            player.RoomReference = this;
            return player;
        }

        /// <summary>
        /// The entry under this actor number is removed only when it holds this very instance, and
        /// RoomReference is cleared either way. Photon's Room removes by actor number alone.
        /// </summary>
        public void RemovePlayer(Player player)
        {
            if (Players.TryGetValue(player.ActorNumber, out var stored) && ReferenceEquals(stored, player))
            {
                Players.Remove(player.ActorNumber);
            }
            player.RoomReference = null;
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            int idToFind = findMaster && id == 0 ? masterClientId : id;
            Players.TryGetValue(idToFind, out var result);
            return result;
        }

        public override string ToString()
        {
            return $"Room: '{Name}' {(IsVisible ? "visible" : "hidden")},{(IsOpen ? "open" : "closed")} {MaxPlayers} players.";
        }
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public enum EventCaching : byte
    {
        DoNotCache = 0,
        AddToRoomCache = 4,
        AddToRoomCacheGlobal = 5,
        RemoveFromRoomCache = 6
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public EventCaching CachingOption;

        public int[] TargetActors;

        public ReceiverGroup Receivers;
    }

    public enum DisconnectCause
    {
        None,
        Exception,
        ServerTimeout,
        ClientTimeout,
        DisconnectByServerLogic,
        DisconnectByClientLogic
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();

        void OnConnectedToMaster();

        void OnDisconnected(DisconnectCause cause);
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();

        void OnJoinedRoom();

        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class LoadBalancingClient
    {
        private readonly List<object> _callbackTargets = new List<object>();

        public Player LocalPlayer { get; } = new Player("", -1, true, null);

        public Room CurrentRoom { get; set; }

        public bool IsConnected { get; internal set; }

        public event Action<EventData> EventReceived;

        public void ChangeLocalID(int newID, bool storeInRoom)
        {
            CurrentRoom?.RemovePlayer(LocalPlayer);
            LocalPlayer.ChangeLocalID(newID);
            if (storeInRoom && CurrentRoom != null)
            {
                CurrentRoom.StorePlayer(LocalPlayer);
            }
        }

        public void AddCallbackTarget(object target)
        {
            if (!_callbackTargets.Contains(target))
            {
                _callbackTargets.Add(target);
            }
        }

        public void RemoveCallbackTarget(object target)
        {
            _callbackTargets.Remove(target);
        }

        internal void Dispatch<T>(Action<T> call)
        {
            foreach (var target in _callbackTargets.ToArray())
            {
                if (target is T callback)
                {
                    call(callback);
                }
            }
        }

        /// <summary>
        /// This only forwards the event, to EventReceived and to every IOnEventCallback target. The
        /// real client also handles its own event codes, such as players joining or leaving, and
        /// updates the room from them, which never happens here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(EventData photonEvent)
        {
            EventReceived?.Invoke(photonEvent);
            Dispatch<IOnEventCallback>(target => target.OnEvent(photonEvent));
        }
    }
}
