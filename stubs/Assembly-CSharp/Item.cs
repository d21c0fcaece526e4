// Stand-in for the game's item classes (Item, its slots, instance data and database),
// written from PeakRecord's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum ItemState
{
    Ground,
    Held
}

[Serializable]
public class ItemUIData
{
    public string itemName = "";
    public Texture2D icon;

    public Texture2D GetIcon()
    {
        return icon;
    }
}

/// <summary>Base of the behaviours an item carries (actions, cooking, amulets...).</summary>
public class ItemComponent : MonoBehaviourPun
{
    public Item item;

    protected virtual void Awake()
    {
        item = GetComponent<Item>();
    }
}

/// <summary>An item action that runs when the item is used up.</summary>
public abstract class ItemActionBase : ItemComponent
{
    public abstract void RunAction();
}

public class Item : MonoBehaviourPun
{
    public static List<Item> ALL_ITEMS = new List<Item>();
    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public ItemState itemState;
    public Character holderCharacter;
    public Character trueHolderCharacter;
    public Rigidbody rig;
    public ItemComponent[] itemComponents;
    // Uses a fresh item starts with; -1 for an item without uses.
    public int totalUses = -1;
    public float lastThrownAmount;

    protected virtual void Awake()
    {
        rig = GetComponent<Rigidbody>();
        itemComponents = GetComponents<ItemComponent>();
        if (!ALL_ITEMS.Contains(this)) ALL_ITEMS.Add(this);
    }

    protected virtual void OnEnable()
    {
        if (!ALL_ACTIVE_ITEMS.Contains(this)) ALL_ACTIVE_ITEMS.Add(this);
    }

    protected virtual void OnDisable()
    {
        ALL_ACTIVE_ITEMS.Remove(this);
    }

    protected virtual void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
        ALL_ACTIVE_ITEMS.Remove(this);
    }

    protected virtual void Start()
    {
        EnsureData();
    }

    private void EnsureData()
    {
        if (data != null) return;
        data = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        InitializeData(data);
    }

    /// <summary>A player picks this item up from the ground into a free inventory slot and holds it.</summary>
    public void Interact(Character interactor)
    {
        if (itemState != ItemState.Ground || interactor == null) return;
        EnsureData();
        Player player = interactor.player;
        if (player == null || !player.AddItem(itemID, data, out byte slotID)) return;
        PhotonNetwork.Destroy(gameObject);
        interactor.photonView.RPC("OnPickupAccepted", RpcTarget.All, slotID);
    }

    /// <summary>Fills the entries a new instance of this item starts with.</summary>
    public virtual void InitializeData(ItemInstanceData instance)
    {
        if (totalUses > 0)
        {
            OptionableIntItemData uses = instance.RegisterEntry<OptionableIntItemData>(DataEntryKey.ItemUses);
            uses.HasData = true;
            uses.Value = totalUses;
        }
    }

    public bool HasData(DataEntryKey key)
    {
        return data != null && data.HasData(key);
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (data == null) return null;
        if (data.TryGetDataEntry(key, out T entry)) return entry;
        return data.RegisterEntry<T>(key);
    }

    public void Move(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rig != null)
        {
            rig.position = position;
            rig.rotation = rotation;
        }
    }

    /// <summary>Throw data sent to everyone after a character lets go of the item with force.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetThrownData(int throwerViewID, float thrownAmount)
    {
        lastThrownAmount = thrownAmount;
        PhotonView thrower = PhotonView.Find(throwerViewID);
        if (thrower != null) trueHolderCharacter = thrower.GetComponent<Character>();
        itemState = ItemState.Ground;
        if (rig != null)
        {
            rig.isKinematic = false;
            Vector3 direction = trueHolderCharacter != null ? trueHolderCharacter.transform.forward : transform.forward;
            rig.linearVelocity = (direction + Vector3.up * 0.3f) * (thrownAmount * 20f);
        }
    }

    /// <summary>
    /// Uses the item once: the item's actions run, one use is spent, and an item with no uses
    /// left (or none to begin with) is destroyed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Consume()
    {
        for (int i = 0; itemComponents != null && i < itemComponents.Length; i++)
        {
            if (itemComponents[i] is ItemActionBase action) action.RunAction();
        }
        int left = 0;
        if (HasData(DataEntryKey.ItemUses))
        {
            OptionableIntItemData uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            if (uses.HasData && uses.Value > 0) uses.Value--;
            left = uses.HasData ? uses.Value : 0;
        }
        if (left > 0) return;
        if (holderCharacter != null)
        {
            if (holderCharacter.IsLocal) holderCharacter.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
        }
        else if (photonView.ViewID == 0) Destroy(gameObject);
        else if (photonView.IsMine) PhotonNetwork.Destroy(gameObject);
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID)
    {
        itemSlotID = slotID;
    }

    public bool IsEmpty()
    {
        return prefab == null;
    }

    public void SetItem(Item itemPrefab, ItemInstanceData instanceData)
    {
        prefab = itemPrefab;
        data = instanceData;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType
    {
        None,
        Backpack,
        Fannypack
    }

    public BackpackType backpackType;

    public BackpackSlot(byte slotID) : base(slotID)
    {
    }
}

public enum DataEntryKey
{
    ItemUses,
    Cooking,
    Fuel,
    Durability,
    Color,
    PowerEnabled,
    Backpack,
    BackpackEnum = Backpack
}

public abstract class DataEntryValue
{
}

public class IntItemData : DataEntryValue
{
    public int Value;
}

public class FloatItemData : DataEntryValue
{
    public float Value;
}

public class BoolItemData : DataEntryValue
{
    public bool Value;
}

public class ColorItemData : DataEntryValue
{
    public Color Value;
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
}

public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots = new ItemSlot[4];

    public BackpackData()
    {
        for (int i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot((byte)i);
    }
}

/// <summary>The data one item instance carries, kept under its guid while it changes hands.</summary>
public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }

    public bool HasData(DataEntryKey key)
    {
        return data.ContainsKey(key);
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = null;
        if (data.TryGetValue(key, out DataEntryValue entry)) value = entry as T;
        return value != null;
    }

    public T RegisterEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        T entry = new T();
        data[key] = entry;
        return entry;
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> Instances = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData instance)
    {
        Instances[instance.guid] = instance;
    }

    internal static void Clear()
    {
        Instances.Clear();
    }
}

/// <summary>Every item prefab by its id; the world stand-in fills it when it registers the prefabs.</summary>
public static class ItemDatabase
{
    private static readonly Dictionary<ushort, Item> Items = new Dictionary<ushort, Item>();

    public static void Add(Item prefab)
    {
        Items[prefab.itemID] = prefab;
    }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        return Items.TryGetValue(itemID, out item) && item != null;
    }

    internal static void Clear()
    {
        Items.Clear();
    }
}

/// <summary>Cooking state of a food item; a lit campfire cooks the food held near it.</summary>
public class ItemCooking : ItemComponent
{
    public int timesCookedLocal;
    public float cookProgress;

    public static Color GetCookColor(int timesCooked)
    {
        float t = Mathf.Clamp01(timesCooked / 4f);
        return Color.Lerp(Color.white, new Color(0.25f, 0.15f, 0.05f), t);
    }

    /// <summary>One more round of cooking, sent to everyone (a held copy without a view id applies it here).</summary>
    public void FinishCooking()
    {
        if (photonView.ViewID != 0) photonView.RPC("SyncCookingStateRPC", RpcTarget.All, timesCookedLocal + 1);
        else SyncCookingStateRPC(timesCookedLocal + 1);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncCookingStateRPC(int timesCooked)
    {
        timesCookedLocal = timesCooked;
        cookProgress = 0f;
        if (item != null && item.data != null)
        {
            if (!item.data.TryGetDataEntry(DataEntryKey.Cooking, out IntItemData cooked))
                cooked = item.data.RegisterEntry<IntItemData>(DataEntryKey.Cooking);
            cooked.Value = timesCooked;
        }
    }
}

/// <summary>Sends an item's rigidbody over the observation stream and follows it on other clients.</summary>
public class ItemPhysicsSyncer : MonoBehaviourPun, IPunObservable
{
    private Item _item;
    private bool _hasRemote;
    private Vector3 _remotePosition;
    private Quaternion _remoteRotation;

    private void Awake()
    {
        _item = GetComponent<Item>();
    }

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext(transform.position);
            stream.SendNext(transform.rotation);
        }
        else
        {
            _remotePosition = (Vector3)stream.ReceiveNext();
            _remoteRotation = (Quaternion)stream.ReceiveNext();
            _hasRemote = true;
        }
    }

    private void FixedUpdate()
    {
        if (photonView.IsMine || !_hasRemote || _item == null || _item.itemState == ItemState.Held) return;
        float t = Mathf.Clamp01(Time.fixedDeltaTime * 10f);
        _item.Move(Vector3.Lerp(transform.position, _remotePosition, t),
            Quaternion.Slerp(transform.rotation, _remoteRotation, t));
    }
}

/// <summary>A backpack: an item with four slots of its own that players can put items into.</summary>
public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType = BackpackSlot.BackpackType.Backpack;
    public Texture2D carryingIcon;

    public override void InitializeData(ItemInstanceData instance)
    {
        base.InitializeData(instance);
        instance.RegisterEntry<BackpackData>(DataEntryKey.Backpack);
    }

    /// <summary>
    /// A player puts the item of one inventory slot into this backpack: the store goes to
    /// everyone, then the player's own slot is emptied. Returns false when the slot is empty
    /// or the backpack is full.
    /// </summary>
    public bool Stash(PhotonView playerView, byte slotID)
    {
        Player player = playerView.GetComponent<Player>();
        ItemSlot slot = player != null ? player.GetItemSlot(slotID) : null;
        if (slot == null || slot.IsEmpty() || data == null) return false;
        if (!data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData contents)) return false;
        for (byte i = 0; i < contents.itemSlots.Length; i++)
        {
            if (!contents.itemSlots[i].IsEmpty()) continue;
            photonView.RPC("RPCAddItemToBackpack", RpcTarget.All, playerView, slotID, i);
            slot.EmptyOut();
            return true;
        }
        return false;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCAddItemToBackpack(PhotonView playerView, byte slotID, byte backpackSlotID)
    {
        Player player = playerView != null ? playerView.GetComponent<Player>() : null;
        ItemSlot slot = player != null ? player.GetItemSlot(slotID) : null;
        if (slot == null || slot.IsEmpty() || data == null) return;
        if (!data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData contents)) return;
        if (backpackSlotID >= contents.itemSlots.Length) return;
        contents.itemSlots[backpackSlotID].SetItem(slot.prefab, slot.data);
    }
}

/// <summary>The items shown inside an open backpack.</summary>
public class BackpackVisuals : MonoBehaviour
{
    public Dictionary<byte, ValueTuple<GameObject, ushort>> visualItems = new Dictionary<byte, ValueTuple<GameObject, ushort>>();
    public Dictionary<byte, Item> spawnedVisualItems = new Dictionary<byte, Item>();
}

/// <summary>The backpack model on a character's back.</summary>
public class BackpackOnBackVisuals : BackpackVisuals
{
    public GameObject view;

    public void SetViewActive(bool active)
    {
        if (view != null) view.SetActive(active);
    }
}

public class JetpackItem : ItemComponent
{
}

/// <summary>Applies an affliction to each player's own character within range when the item is used.</summary>
public class Action_ApplyMassAffliction : ItemActionBase
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount = 0.2f;
    public float radius = 10f;

    public override void RunAction()
    {
        TryAddAfflictionToLocalCharacter();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryAddAfflictionToLocalCharacter()
    {
        Character local = Character.localCharacter;
        if (local == null || local.refs == null || local.refs.afflictions == null) return;
        if (Vector3.Distance(local.Center, transform.position) > radius) return;
        local.refs.afflictions.AddStatus(statusType, amount);
    }
}

namespace Peak
{
    /// <summary>An amulet item part whose gem lights up.</summary>
    public class AmuletBase : ItemComponent
    {
        public Color UIColor = Color.white;
    }
}

/// <summary>A climbing rope; remote clients rebuild its segments from the synced data.</summary>
public class Rope : MonoBehaviourPun
{
    public GameObject remoteSegmentPrefab;
    public bool creatorLeft;
    private readonly List<Transform> _segments = new List<Transform>();

    public int SegmentCount => _segments.Count;

    public void SetSyncData(RopeSyncData sync)
    {
        if (sync == null || sync.segments == null) return;
        while (_segments.Count < sync.segments.Length)
        {
            GameObject segment = remoteSegmentPrefab != null
                ? Instantiate(remoteSegmentPrefab, transform)
                : new GameObject("RopeSegment");
            segment.transform.SetParent(transform, true);
            _segments.Add(segment.transform);
        }
        for (int i = 0; i < _segments.Count; i++)
        {
            bool used = i < sync.segments.Length;
            _segments[i].gameObject.SetActive(used && sync.isVisible);
            if (used) _segments[i].SetPositionAndRotation(sync.segments[i].position, sync.segments[i].rotation);
        }
    }
}

public class RopeSyncData
{
    public struct SegmentData
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public bool isVisible;
    public bool updateVisualizerManually;
    public SegmentData[] segments;
}

/// <summary>Observation-stream syncers of networked world objects.</summary>
public class RopeSyncer : MonoBehaviourPun
{
}

public class PhysicsSyncer : MonoBehaviourPun
{
}

public class PositionSyncer : MonoBehaviourPun
{
}
