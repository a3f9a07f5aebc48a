// Plain stand-in for the game (not the real thing): items, the item database, item instances and pickups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>An item asset: what it is, what it costs and the prefab (itemObject) spawned for it.</summary>
public class Item : ScriptableObject
{
    public enum ItemType { Tool, Consumable, Artifact }

    /// <summary>Localised texts by key (the host fills it).</summary>
    public static readonly Dictionary<string, string> localizedNames = new Dictionary<string, string>();

    public byte id;
    public string displayName;
    public string persistentID;
    public ItemType itemType;
    public ShopItemCategory Category;
    public GameObject itemObject;
    public Sprite icon;
    public int price;
    public int quantity = 1;
    public bool purchasable;
    public bool spawnable = true;
    public int budgetCost;
    public float rarity = 1f;
    public float mass = 1f;

    /// <summary>The text for the item's key (its asset name), or the key itself when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizedDisplayName() => localizedNames.TryGetValue(name, out string text) ? text : name;
}

/// <summary>Every item; the host sets <c>Instance</c>. Runtime entries get the next free id.</summary>
public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();

    public void AddRuntimeEntry(Item item)
    {
        item.id = (byte)(Objects.Count == 0 ? 0 : Objects.Max(i => i != null ? i.id : 0) + 1);
        Objects.Add(item);
    }

    public static bool TryGetItemFromID(byte id, out Item item)
    {
        item = Instance?.Objects.FirstOrDefault(i => i != null && i.id == id);
        return item != null;
    }
}

/// <summary>One item's own data, shared by all its copies.</summary>
public class ItemInstanceData
{
    public Guid m_guid;

    public ItemInstanceData(Guid guid)
    {
        m_guid = guid;
    }
}

/// <summary>An item with its data, as it sits in a slot.</summary>
public class ItemDescriptor
{
    public Item item;
    public ItemInstanceData data;

    public ItemDescriptor(Item item, ItemInstanceData data)
    {
        this.item = item;
        this.data = data;
    }
}

/// <summary>On a spawned item object: which item and data it is.</summary>
public class ItemInstance : MonoBehaviour
{
    public Item item;
    public ItemInstanceData instanceData;
}

/// <summary>A behaviour of an item object; told its data when held.</summary>
public abstract class ItemInstanceBehaviour : MonoBehaviour
{
    /// <summary>True while the local player holds it.</summary>
    public bool isHeldByMe;

    public abstract void ConfigItem(ItemInstanceData data, PhotonView playerView);
}

/// <summary>An item lying in the world.</summary>
public class Pickup : MonoBehaviour
{
    public ItemInstance itemInstance;
    public PhotonView m_photonView;

    public Rigidbody Rigidbody => GetComponent<Rigidbody>();

    private void Awake()
    {
        itemInstance = gameObject.Need<ItemInstance>();
        m_photonView = gameObject.Need<PhotonView>();
    }

    /// <summary>Sends where the body is to the other clients at once.</summary>
    public void ForceSync() => m_photonView.RPC("RPC_Sync", RpcTarget.Others, Rigidbody.position, Rigidbody.rotation, Rigidbody.linearVelocity);

    [PunRPC]
    public void RPC_Sync(Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        Rigidbody.position = position;
        Rigidbody.rotation = rotation;
        Rigidbody.linearVelocity = velocity;
    }

    /// <summary>Launches the body with that velocity and spin.</summary>
    [PunRPC]
    public void RPC_SetVelocity(Vector3 velocity, Vector3 angularVelocity)
    {
        Rigidbody.linearVelocity = velocity;
        Rigidbody.angularVelocity = angularVelocity;
    }

    [PunRPC]
    public void RPC_Remove() => PhotonNetwork.Destroy(gameObject);
}

/// <summary>Puts items into the world.</summary>
public static class PickupHandler
{
    /// <summary>A copy of the item's object at pos as a pickup; null for an unknown id.</summary>
    public static Pickup CreatePickup(byte itemID, ItemInstanceData data, Vector3 pos, Quaternion rot)
    {
        if (!ItemDatabase.TryGetItemFromID(itemID, out Item item) || item.itemObject == null)
            return null;
        GameObject go = UnityEngine.Object.Instantiate(item.itemObject, pos, rot);
        go.SetActive(true);
        Pickup pickup = go.Need<Pickup>();
        pickup.itemInstance.item = item;
        pickup.itemInstance.instanceData = data;
        if (go.GetComponent<Rigidbody>() == null)
            go.AddComponent<Rigidbody>().mass = item.mass;
        return pickup;
    }
}

/// <summary>A held lamp: a click turns its light on or off.</summary>
public class Flashlight : ItemInstanceBehaviour
{
    public Light m_light;

    public override void ConfigItem(ItemInstanceData data, PhotonView playerView)
    {
    }

    private void Update()
    {
        Player me = Player.localPlayer;
        if (isHeldByMe && m_light != null && me != null && me.input.clickWasPressed)
            m_light.enabled = !m_light.enabled;
    }
}

/// <summary>A plain artifact: it does nothing but be filmed and sold.</summary>
public class ArtifactGeneric : ItemInstanceBehaviour
{
    public override void ConfigItem(ItemInstanceData data, PhotonView playerView)
    {
    }
}
