// Stand-in for the game's CharacterItems (equipping an inventory slot as the held item, throw
// charge, dropping) and CharacterBackpackHandler (worn-backpack visuals, storing into the worn
// backpack).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class CharacterItems : MonoBehaviour
{
    public Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public bool isChargingThrow;
    public float throwChargeLevel;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        Item held = character.data.currentItem;
        if (held != null)
            held.transform.SetPositionAndRotation(GetItemHoldPos(held, false), GetItemHoldRotation(held));
        if (!character.IsLocal) return;
        CharacterInput input = character.input;
        isChargingThrow = held != null && input.useSecondaryIsPressed;
        throwChargeLevel = isChargingThrow ? Mathf.Min(1f, throwChargeLevel + Time.deltaTime) : 0f;
        if (held != null && input.dropWasPressed && currentSelectedSlot.IsSome)
        {
            Vector3 spawn = GetItemHoldPos(held, false) + character.data.lookDirection_Flat * 0.5f;
            character.photonView.RPC("DropItemRpc", RpcTarget.All, throwChargeLevel, currentSelectedSlot.Value, spawn);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickupAccepted(byte slotID)
    {
        EquipSlot(slotID);
    }

    public void EquipSlot(byte slotID)
    {
        Item old = character.data.currentItem;
        if (old != null) Object.Destroy(old.gameObject);
        character.data.currentItem = null;
        currentSelectedSlot = Optionable<byte>.Some(slotID);
        Player owner = character.player;
        ItemSlot slot = owner != null ? owner.GetItemSlot(slotID) : null;
        if (slot == null || slot.IsEmpty() || slot.prefab == null) return;
        GameObject go = Object.Instantiate(slot.prefab.gameObject, character.Center, Quaternion.identity);
        go.name = slot.prefab.gameObject.name;
        Item item = go.GetComponent<Item>();
        item.data = slot.data;
        item.holderCharacter = character;
        item.trueHolderCharacter = character;
        item.itemState = ItemState.Held;
        if (item.rig != null) item.rig.isKinematic = true;
        go.SetActive(true);
        character.data.currentItem = item;
        go.transform.SetPositionAndRotation(GetItemHoldPos(item, false), GetItemHoldRotation(item));
    }

    [PunRPC]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPosition)
    {
        Player owner = character.player;
        ItemSlot slot = owner != null ? owner.GetItemSlot(slotID) : null;
        Item held = character.data.currentItem;
        if (character.IsLocal && slot != null && !slot.IsEmpty() && slot.prefab != null)
        {
            Quaternion rotation = held != null ? held.transform.rotation : Quaternion.identity;
            GameObject dropped = PhotonNetwork.Instantiate("0_Items/" + slot.prefab.gameObject.name, spawnPosition, rotation);
            Item item = dropped != null ? dropped.GetComponent<Item>() : null;
            if (item != null)
            {
                item.data = slot.data;
                item.itemState = ItemState.Ground;
                if (throwCharge > 0f) item.photonView.RPC("RPC_SetThrownData", RpcTarget.All, character.photonView.ViewID, throwCharge);
            }
        }
        if (held != null) Object.Destroy(held.gameObject);
        if (slot != null)
        {
            slot.SetItem(null, null);
            if (character.IsLocal) owner.SyncInventory();
        }
        currentSelectedSlot = Optionable<byte>.None;
        throwChargeLevel = 0f;
    }

    [PunRPC]
    public void DestroyHeldItemRpc()
    {
        Item held = character.data.currentItem;
        if (held != null) Object.Destroy(held.gameObject);
        character.data.currentItem = null;
        Player owner = character.player;
        if (currentSelectedSlot.IsSome && owner != null)
        {
            ItemSlot slot = owner.GetItemSlot(currentSelectedSlot.Value);
            if (slot != null) slot.SetItem(null, null);
            if (character.IsLocal) owner.SyncInventory();
        }
        currentSelectedSlot = Optionable<byte>.None;
    }

    public Vector3 GetItemHoldPos(Item item, bool useAnimationPose)
    {
        Transform hand = character.refs.animationItemTransform;
        return hand != null ? hand.position : character.Center + character.data.lookDirection_Flat * 0.4f;
    }

    public Quaternion GetItemHoldRotation(Item item)
    {
        return Quaternion.LookRotation(character.data.lookDirection_Flat, Vector3.up);
    }
}

public class CharacterBackpackHandler : MonoBehaviour
{
    public Character character;
    public BackpackOnBackVisuals backpackVisuals;
    public BackpackOnBackVisuals fannypackVisuals;
    public BackpackOnBackVisuals jetpackVisuals;
    public BackpackOnBackVisuals rocketpackVisuals;
    private readonly List<ItemSlot> _storedSlots = new List<ItemSlot>();
    private readonly List<Player> _storedOwners = new List<Player>();

    private void Awake()
    {
        character = GetComponent<Character>();
        backpackVisuals = GetComponentInChildren<BackpackOnBackVisuals>(true);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCAddItemToCharacterBackpack(PhotonView playerView, byte inventorySlotID, byte backpackSlotID)
    {
        Player from = playerView != null ? playerView.GetComponent<Player>() : null;
        Player wearer = character.player;
        ItemSlot slot = from != null ? from.GetItemSlot(inventorySlotID) : null;
        BackpackSlot worn = wearer != null ? wearer.backpackSlot : null;
        if (slot == null || slot.IsEmpty() || worn == null || worn.IsEmpty() || worn.data == null) return;
        BackpackData contents;
        if (!worn.data.TryGetDataEntry(DataEntryKey.Backpack, out contents) || contents == null || contents.itemSlots == null) return;
        if (backpackSlotID >= contents.itemSlots.Length) return;
        contents.itemSlots[backpackSlotID].SetItem(slot.prefab, slot.data);
        _storedSlots.Add(slot);
        _storedOwners.Add(from);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        for (int i = 0; i < _storedSlots.Count; i++)
        {
            _storedSlots[i].SetItem(null, null);
            if (_storedOwners[i].photonView.IsMine) _storedOwners[i].SyncInventory();
        }
        _storedSlots.Clear();
        _storedOwners.Clear();
        if (backpackVisuals == null) return;
        Player wearer = character.player;
        bool wearing = wearer != null && wearer.backpackSlot != null && !wearer.backpackSlot.IsEmpty();
        if (backpackVisuals.gameObject.activeSelf != wearing) backpackVisuals.gameObject.SetActive(wearing);
    }
}
