/*
 * After the hat shop restocks, swaps non-modded shelf hats for unshown modded ones, from the last
 * shelf back, until at most two modded hats show.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CWRepoMonsters;

[HarmonyPatch(typeof(HatShop), "Restock")]
static class HatShopPatch
{
    // at most this many modded hats on the shelves at once
    const int Shelves = 2;

    static void Postfix(HatShop __instance)
    {
        if (ModHats.Hats.Count == 0 || __instance.hatBuyInteractables.Count == 0) return;

        System.Collections.Generic.List<Hat> shown = __instance.hatBuyInteractables
            .Select(b => b.hatPrefab != null ? b.hatPrefab.GetComponent<Hat>() : null).ToList();
        // Seeded from the shop's saved seed, so the shuffle and prices come out the same for the
        // same seed.
        var rng = new System.Random(__instance.savedSeed);
        var pool = ModHats.Hats.Where(h => !shown.Contains(h)).OrderBy(_ => rng.Next()).ToList();

        // free places for modded hats, filled from the last shelf back
        var empty = Mathf.Min(Shelves, __instance.hatBuyInteractables.Count)
                    - shown.Count(h => h != null && ModHats.Hats.Contains(h));
        for (var i = __instance.hatBuyInteractables.Count - 1; i >= 0 && empty > 0 && pool.Count > 0; i--)
        {
            if (shown[i] != null && ModHats.Hats.Contains(shown[i])) continue;     // here already
            var hat = pool[0];
            pool.RemoveAt(0);
            // The base price is scaled by 0.5 to 2.0, then rounded to tens; for example, base 100
            // times 1.37 gives 137, which becomes 140.
            var price = Mathf.RoundToInt(hat.GetBasePrice() * (0.5f + 1.5f * (float)rng.NextDouble()) / 10f) * 10;
            __instance.hatBuyInteractables[i].LoadHat(hat.gameObject, price);
            empty--;
        }
    }
}
