// Plain stand-in for the game (not the real thing): hats, the hat database, the hat shop and the unlocked hats.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum RARITY { RARITY_COMMON, RARITY_RARE_COLLECTION_BLUE_SPACE_DRIFTER }

/// <summary>A hat prefab: worn on the head, sold in the hat shop.</summary>
public class Hat : MonoBehaviour
{
    public string displayName;
    public RARITY rarity;
    public bool giveContentEvent;
    public int contentValue;
    public string[] comments;

    /// <summary>The price by rarity: 100 for common, 300 for the next tier.</summary>
    public int GetBasePrice() => 100 + 200 * (int)rarity;
}

/// <summary>Every hat; a hat's index in <see cref="hats"/> is how it is worn and unlocked.</summary>
public class HatDatabase
{
    public static HatDatabase instance;

    public Hat[] hats = new Hat[0];
}

/// <summary>The hat shop's shelves, restocked from the hat database with <see cref="savedSeed"/>.</summary>
public class HatShop : MonoBehaviour
{
    public List<HatBuyInteractable> hatBuyInteractables = new List<HatBuyInteractable>();
    public int savedSeed;

    private void Start()
    {
        Restock();
    }

    /// <summary>Puts different random hats on the shelves at their base price (the same for the same seed).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Restock()
    {
        List<Hat> pool = new List<Hat>(HatDatabase.instance?.hats ?? new Hat[0]);
        pool.RemoveAll(h => h == null);
        System.Random rng = new System.Random(savedSeed);
        foreach (HatBuyInteractable shelf in hatBuyInteractables)
        {
            if (pool.Count == 0)
                break;
            Hat hat = pool[rng.Next(pool.Count)];
            pool.Remove(hat);
            shelf.LoadHat(hat.gameObject, hat.GetBasePrice());
        }
    }
}

/// <summary>A shelf holding one hat for sale; using it buys the hat with meta coins.</summary>
public class HatBuyInteractable : Interactable
{
    public GameObject hatPrefab;
    public int price;
    private GameObject shown;

    /// <summary>Shows a copy of the hat on the shelf at that price.</summary>
    public void LoadHat(GameObject hat, int price)
    {
        if (shown != null)
            Destroy(shown);
        hatPrefab = hat;
        this.price = price;
        shown = Instantiate(hat, transform);
    }

    public override void Interact(Player player)
    {
        MetaProgressionHandler meta = RetrievableSingleton<MetaProgressionHandler>.Instance;
        int index = hatPrefab != null && HatDatabase.instance != null ? Array.IndexOf(HatDatabase.instance.hats, hatPrefab.GetComponent<Hat>()) : -1;
        if (meta == null || index < 0 || meta.unlockedHats.Contains(index) || meta.metaCoins < price)
            return;
        meta.metaCoins -= price;
        meta.UnlockHat(index);
    }
}

/// <summary>What carries over between runs: meta coins and the unlocked hats (by index).</summary>
public class MetaProgressionHandler : RetrievableSingleton<MetaProgressionHandler>
{
    public int metaCoins;
    public HashSet<int> unlockedHats = new HashSet<int>();

    private void Start()
    {
        OnLoadedMetaData();
    }

    /// <summary>Called once the saved meta data is in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLoadedMetaData()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockHat(int hat)
    {
        unlockedHats.Add(hat);
    }
}
