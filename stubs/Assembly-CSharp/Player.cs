// Stand-in for the game's Player component (one per actor: the inventory and worn backpack),
// PlayerHandler (actor -> Player / Character lookups), PlayerGhost (the spectator ghost) and
// PlayerShaderParams (writes the local character's position to the global shader state).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using PhotonPlayer = Photon.Realtime.Player;

public class Player : MonoBehaviourPun
{
    public static Player localPlayer;

    public ItemSlot[] itemSlots;
    public BackpackSlot backpackSlot;
    public Action<ItemSlot[]> itemsChangedAction;

    public Character character => photonView != null ? PlayerHandler.GetPlayerCharacter(photonView.Owner) : null;

    static Player()
    {
        StandInLoop.Resetting += () => localPlayer = null;
    }

    private void Awake()
    {
        itemSlots = new ItemSlot[3];
        for (byte i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot(i);
        backpackSlot = new BackpackSlot(3);
        if (photonView != null && photonView.IsMine && photonView.Owner != null) localPlayer = this;
        PlayerHandler.RegisterPlayer(this);
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(localPlayer, this)) localPlayer = null;
    }

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID == backpackSlot.itemSlotID) return backpackSlot;
        return slotID < itemSlots.Length ? itemSlots[slotID] : null;
    }

    public BackpackSlot GetBackpackSlot()
    {
        return backpackSlot;
    }

    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out byte slotID)
    {
        slotID = 0;
        Item prefab;
        if (!ItemDatabase.TryGetItem(itemID, out prefab) || prefab == null) return false;
        Backpack backpack = prefab as Backpack;
        if (backpack != null && backpackSlot.IsEmpty())
        {
            backpackSlot.backpackType = backpack.backpackType;
            backpackSlot.SetItem(prefab, instanceData);
            slotID = backpackSlot.itemSlotID;
        }
        else
        {
            int free = Array.FindIndex(itemSlots, s => s.IsEmpty());
            if (free < 0) return false;
            itemSlots[free].SetItem(prefab, instanceData);
            slotID = (byte)free;
        }
        if (photonView.IsMine) SyncInventory();
        return true;
    }

    public void SyncInventory()
    {
        if (itemsChangedAction != null) itemsChangedAction(itemSlots);
        photonView.RPC("SyncInventoryRPC", RpcTarget.Others, SerializeInventory(), false);
    }

    private byte[] SerializeInventory()
    {
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            for (byte i = 0; i <= itemSlots.Length; i++)
            {
                ItemSlot slot = GetItemSlot(i);
                bool empty = slot.IsEmpty() || slot.prefab == null;
                writer.Write(empty ? (ushort)0 : slot.prefab.itemID);
                writer.Write((!empty && slot.data != null ? slot.data.guid : Guid.Empty).ToByteArray());
            }
            return stream.ToArray();
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncInventoryRPC(byte[] newInventory, bool forceSync)
    {
        if (photonView.IsMine && !forceSync) return;
        using (BinaryReader reader = new BinaryReader(new MemoryStream(newInventory)))
        {
            for (byte i = 0; i <= itemSlots.Length && reader.BaseStream.Position + 18 <= reader.BaseStream.Length; i++)
            {
                ushort itemID = reader.ReadUInt16();
                Guid guid = new Guid(reader.ReadBytes(16));
                ItemSlot slot = GetItemSlot(i);
                Item prefab;
                if (itemID == 0 || !ItemDatabase.TryGetItem(itemID, out prefab)) slot.SetItem(null, null);
                else if (slot.prefab == null || slot.prefab.itemID != itemID) slot.SetItem(prefab, new ItemInstanceData(guid));
            }
        }
        if (itemsChangedAction != null) itemsChangedAction(itemSlots);
    }
}

public class PlayerHandler
{
    private static PlayerHandler _instance;

    private readonly Dictionary<int, Character> m_playerCharacterLookup = new Dictionary<int, Character>();
    private readonly Dictionary<int, Player> m_playerLookup = new Dictionary<int, Player>();

    public static PlayerHandler Instance
    {
        get
        {
            if (_instance == null) _instance = new PlayerHandler();
            return _instance;
        }
    }

    static PlayerHandler()
    {
        StandInLoop.Resetting += () => _instance = null;
    }

    public static void RegisterCharacter(Character character)
    {
        if (character.photonView != null && character.photonView.Owner != null && !character.isBot)
            Instance.m_playerCharacterLookup[character.photonView.Owner.ActorNumber] = character;
    }

    public static void RegisterPlayer(Player player)
    {
        if (player.photonView != null && player.photonView.Owner != null)
            Instance.m_playerLookup[player.photonView.Owner.ActorNumber] = player;
    }

    public static Player GetPlayer(int actorNumber)
    {
        Player player;
        return Instance.m_playerLookup.TryGetValue(actorNumber, out player) && player != null ? player : null;
    }

    public static Player GetPlayer(PhotonPlayer photonPlayer)
    {
        return photonPlayer != null ? GetPlayer(photonPlayer.ActorNumber) : null;
    }

    public static Character GetPlayerCharacter(PhotonPlayer photonPlayer)
    {
        Character character;
        if (photonPlayer == null) return null;
        return Instance.m_playerCharacterLookup.TryGetValue(photonPlayer.ActorNumber, out character) && character != null ? character : null;
    }
}

public class PlayerGhost : MonoBehaviourPun
{
    public PhotonView m_view;
    public Character m_owner;

    private void Awake()
    {
        m_view = GetComponent<PhotonView>();
    }

    [PunRPC]
    public void RPCA_InitGhost(PhotonView character, PhotonView player)
    {
        m_owner = character != null ? character.GetComponent<Character>() : null;
        if (m_owner != null) m_owner.Ghost = this;
    }

    private void Update()
    {
        if (m_owner != null) transform.position = m_owner.GetSpectatePosition();
    }
}

public class PlayerShaderParams : MonoBehaviour
{
    private static readonly int PlayerPosId = Shader.PropertyToID("PlayerPos");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Character character = Character.localCharacter;
        if (character == null) return;
        Shader.SetGlobalVector(PlayerPosId, character.Center);
    }
}
