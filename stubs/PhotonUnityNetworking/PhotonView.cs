// Stand-in for PUN's PhotonView and the small PUN types around it (Photon.Pun): MonoBehaviourPun,
// MonoBehaviourPunCallbacks, PunRPC, RpcTarget, PhotonStream, PhotonMessageInfo, IPunObservable.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer
    }

    public enum ViewSynchronization
    {
        Off,
        ReliableDeltaCompressed,
        Unreliable,
        UnreliableOnChange
    }

    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class PunRPC : System.Attribute
    {
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public struct PhotonMessageInfo
    {
        private readonly int timeInt;

        public readonly Player Sender;

        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }
    }

    public class PhotonStream
    {
        private readonly List<object> writeData;
        private readonly object[] readData;
        private int currentItem;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            if (write)
            {
                writeData = incomingData == null ? new List<object>() : new List<object>(incomingData);
            }
            else
            {
                readData = incomingData ?? new object[0];
            }
        }

        public bool IsWriting { get; }

        public int Count => IsWriting ? writeData.Count : readData.Length;

        public object ReceiveNext()
        {
            if (IsWriting)
            {
                Debug.LogError("Error: you cannot read this stream that you are writing!");
                return null;
            }
            return readData[currentItem++];
        }

        public void SendNext(object obj)
        {
            if (!IsWriting)
            {
                Debug.LogError("Error: you cannot write/send to this stream that you are reading!");
                return;
            }
            writeData.Add(obj);
        }

        public object[] ToArray()
        {
            return IsWriting ? writeData.ToArray() : readData;
        }

        internal List<object> WriteData => writeData;
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewIdField;

        public int Prefix;

        public byte Group;

        public object[] InstantiationData;

        public ViewSynchronization Synchronization = ViewSynchronization.UnreliableOnChange;

        public List<Component> ObservedComponents = new List<Component>();

        public bool isRuntimeInstantiated;

        public int ViewID
        {
            get => viewIdField;
            set
            {
                // Here a view that already has an id is cleaned locally before it takes the new
                // one, so one non-zero id can be swapped for another and registered again. PUN's
                // own setter logs a warning and keeps the old id in that case, and cleans up only
                // when the new id is 0.
                if (viewIdField != 0)
                {
                    PhotonNetwork.LocalCleanPhotonView(this);
                }
                viewIdField = value;
                CreatorActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                OwnerActorNr = CreatorActorNr;
                ControllerActorNr = CreatorActorNr;
                if (value != 0)
                {
                    PhotonNetwork.RegisterPhotonView(this);
                }
            }
        }

        public int CreatorActorNr { get; set; }

        public int OwnerActorNr { get; set; }

        public int ControllerActorNr { get; set; }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        public bool IsMine
        {
            get
            {
                if (ControllerActorNr == 0)
                {
                    return PhotonNetwork.IsMasterClient;
                }
                var local = PhotonNetwork.LocalPlayer;
                return local != null && ControllerActorNr == local.ActorNumber;
            }
        }

        public static PhotonView Get(Component component)
        {
            return component == null ? null : Get(component.gameObject);
        }

        public static PhotonView Get(GameObject gameObj)
        {
            for (var t = gameObj == null ? null : gameObj.transform; t != null; t = t.parent)
            {
                var view = t.GetComponent<PhotonView>();
                if (view != null)
                {
                    return view;
                }
            }
            return null;
        }

        public static PhotonView Find(int viewID)
        {
            return PhotonNetwork.GetPhotonView(viewID);
        }

        public void FindObservables(bool force = false)
        {
            if (!force && ObservedComponents.Count > 0)
            {
                return;
            }
            ObservedComponents.Clear();
            foreach (var component in GetComponentsInChildren<Component>(true))
            {
                if (component is IPunObservable && Get(component) == this)
                {
                    ObservedComponents.Add(component);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            foreach (var component in ObservedComponents)
            {
                if (component is IPunObservable observable)
                {
                    observable.OnPhotonSerializeView(stream, info);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeserializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            foreach (var component in ObservedComponents)
            {
                if (component is IPunObservable observable)
                {
                    observable.OnPhotonSerializeView(stream, info);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.RPC(this, methodName, target, null, parameters);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            PhotonNetwork.RPC(this, methodName, RpcTarget.Others, targetPlayer, parameters);
        }

        protected virtual void OnDestroy()
        {
            PhotonNetwork.LocalCleanPhotonView(this);
        }

        public override string ToString()
        {
            return $"View {ViewID} on {(this == null ? "null" : gameObject.name)}";
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null)
                {
                    pvCache = PhotonView.Get(this);
                }
                return pvCache;
            }
        }
    }

    /// <summary>
    /// Only the connection callbacks and the created, joined and left room callbacks exist here,
    /// and IInRoomCallbacks is empty. PUN's class also implements the lobby, WebRPC and error-info
    /// callbacks and has in-room ones such as OnPlayerEnteredRoom and OnMasterClientSwitched, so
    /// overriding those does not compile against this stub.
    /// </summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnConnected()
        {
        }

        public virtual void OnConnectedToMaster()
        {
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }

        public virtual void OnCreatedRoom()
        {
        }

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnLeftRoom()
        {
        }
    }
}
