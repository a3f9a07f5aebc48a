// Plain stand-in for the game (not the real thing): the shop and the crew's shared money and days.
using UnityEngine;

/// <summary>The shop in the surface house; bought items appear at <see cref="m_BoughtItemPosition"/>.</summary>
public class ShopHandler : MonoBehaviour
{
    public Transform m_BoughtItemPosition;
}

/// <summary>The shop's screen, a child of the shop.</summary>
public class ShopViewScreen : MonoBehaviour
{
}

/// <summary>The shop's shelves an item is sold on.</summary>
public enum ShopItemCategory { Items, Cosmetic, Projectiles, Uniques, Misc }

/// <summary>The surface scene's network handler; holds the room's stats while a run goes on.</summary>
public class SurfaceNetworkHandler : MonoBehaviour
{
    /// <summary>The room's stats, or null outside a run (the host sets it).</summary>
    public static RoomStatsHolder RoomStats;
}

/// <summary>The crew's shared money and the day of the run.</summary>
public class RoomStatsHolder
{
    public int Money;
    public int CurrentDay = 1;

    public bool CanAfford(int amount) => Money >= amount;

    /// <summary>Spends money; false (and nothing spent) when there is not enough.</summary>
    public bool RemoveMoney(int amount)
    {
        if (!CanAfford(amount))
            return false;
        Money -= amount;
        return true;
    }
}
