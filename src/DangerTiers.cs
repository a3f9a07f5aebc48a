/*
 * Adds the monsters listed in the "danger" config to CW's round spawner and decides which monster
 * each budget purchase buys. The first GetMonster call for a new spawner resets the static tier
 * counters and merges this mod's DangerEntry items into its spawnBudgetCosts. After that, each
 * call makes a weighted pick that respects the tier caps and takes the cost out of the budget.
 * SpawnMonster handles only this mod's entries: it places them through MonsterNet and staggers any
 * extra troop members with coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DefaultNamespace;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace CWRepoMonsters;

// Our monsters join CW's round spawner, with caps by tier: big ones grow with the weeks, bosses
// come from a set day, and a secret boss comes once a round when at least two are playing.
public static class DangerTiers
{
    /// <summary>
    /// Built lazily on first use and then reused by every spawner; each entry lives on its own
    /// GameObject under Plugin.Root.
    /// </summary>
    private static List<DangerEntry> _entries;
    /// <summary>
    /// The spawner the three counters below belong to. When a different spawner calls in, the
    /// counters start again from zero.
    /// </summary>
    private static RoundSpawner _forSpawner;
    /// <summary>
    /// Counts picks of tier 3 and 4. _bosses counts only tier 4, and _secret counts tier 5 and
    /// above.
    /// </summary>
    private static int _bigOnes;
    private static int _bosses;
    private static int _secret;

    private static JObject Cfg => (JObject)Plugin.Cache.World.Raw["danger"];

    private static List<DangerEntry> Entries()
    {
        if (_entries != null)
            return _entries;
        _entries = new List<DangerEntry>();
        foreach (JProperty p in ((JObject)Cfg["monsters"]).Properties())
        {
            // A config key must match a cached monster's Id. An unmatched key is skipped with a
            // warning, so it never enters the budget.
            MonsterDef def = Plugin.Cache.Monsters.FirstOrDefault(d => d.Id == p.Name);
            if (def == null)
            {
                Log.Warn("danger: monster '" + p.Name + "' isn't in the cache");
                continue;
            }
            var go = new GameObject("ContentRepo danger " + def.Id);
            go.transform.SetParent(Plugin.Root.transform, false);
            DangerEntry entry = go.AddComponent<DangerEntry>();
            entry.Def = def;
            entry.Tier = (int)p.Value["tier"];
            entry.Points = (int)p.Value["points"];
            // A missing per-monster rarity falls back to the config's top-level "rarity", and a
            // missing troop size falls back to a single monster.
            entry.Weight = (float?)p.Value["rarity"] ?? (float)Cfg["rarity"];
            entry.Troop = ((int?)p.Value["troop"]) ?? 1;
            _entries.Add(entry);
        }
        return _entries;
    }

    // Our own entries carry their tier; CW's monsters are tiered by cost.
    private static int TierOf(IBudgetCost m)
    {
        if (m is DangerEntry entry)
            return entry.Tier;
        // Rows are [maxCost, tier] and the first row whose bound covers the cost wins. For
        // example, with [[100,1],[300,2]], a cost of 250 gives tier 2, and a cost above every
        // bound gives 4.
        foreach (JToken row in Cfg["cw_tiers"])
            if (m.Cost <= (int)row[0])
                return (int)row[1];
        return 4;
    }

    /// <summary>
    /// Without room stats the day is 1, and it is never below 1.
    /// </summary>
    private static int Day => SurfaceNetworkHandler.RoomStats is null ? 1 : Mathf.Max(1, SurfaceNetworkHandler.RoomStats.CurrentDay);

    private static int BigOnesAllowed()
    {
        var cap = (JObject)Cfg["tier3_max"];
        // Integer division groups days in threes: days 1–3 give 0 weeks and days 4–6 give 1. With
        // base 1, per_week 1 and max 3, day 7 gives min(3, 1+2) = 3.
        int weeks = (Day - 1) / 3;
        return Mathf.Min((int)cap["max"], (int)cap["base"] + (int)cap["per_week"] * weeks);
    }

    [HarmonyPatch(typeof(RoundSpawner), "GetMonster")]
    private static class GetMonsterPatch
    {
        /// <summary>
        /// Returning false skips CW's GetMonster and keeps __result; returning true lets CW's own
        /// method run instead.
        /// </summary>
        private static bool Prefix(RoundSpawner __instance, ref int budget, int biggestPurchase, ref IBudgetCost __result)
        {
            try
            {
                if (!ReferenceEquals(__instance, _forSpawner))
                {
                    _forSpawner = __instance;
                    _bigOnes = 0;
                    _bosses = 0;
                    _secret = 0;
                    // Existing DangerEntry items are filtered out before Entries() is appended, so
                    // the list holds each entry once however often the merge runs.
                    var costs = (__instance.spawnBudgetCosts ?? new IBudgetCost[0]).Where(x => !(x is DangerEntry)).ToList();
                    costs.AddRange(Entries());
                    __instance.spawnBudgetCosts = costs.ToArray();
                    Log.Info(string.Format("Danger tiers: day {0}, {1} ContentRepo monsters join CW's budget; tier 3+ allowed {2}, bosses {3}",
                        Day, Entries().Count, BigOnesAllowed(), Day >= (int)Cfg["boss_from_day"] ? (int)Cfg["boss_max"] : 0));
                }

                bool bossesOpen = Day >= (int)Cfg["boss_from_day"] && _bosses < (int)Cfg["boss_max"];
                bool bigOpen = _bigOnes < BigOnesAllowed();
                // Living test dummies count toward the two players needed for a secret boss.
                int crew = (PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.PlayerCount : 1) + TestDummy.All.Count(d => d != null && !d.Dead);
                bool secretOpen = Day >= (int)Cfg["boss_from_day"] && _secret == 0 && crew >= 2;
                int left = budget;
                // With a tier 5 in reach, tier 6 waits.
                bool tierFiveFits = secretOpen && __instance.spawnBudgetCosts.Any(m => m != null && TierOf(m) == 5 && m.Cost <= biggestPurchase && m.Cost <= left);

                var pool = new List<(IBudgetCost cost, float weight)>();
                float total = 0f;
                foreach (IBudgetCost s in __instance.spawnBudgetCosts)
                {
                    // Anything dearer than the biggest allowed purchase or the budget left is
                    // never a candidate.
                    if (s == null || s.Cost > biggestPurchase || s.Cost > left)
                        continue;
                    int tier = TierOf(s);
                    // Tiers 5 and 6 depend only on the secret gate. Tier 3 needs room under the
                    // big-ones cap, and tier 4 needs that as well as the boss gate.
                    if (tier >= 5)
                    {
                        if (!secretOpen || (tier == 6 && tierFiveFits))
                            continue;
                    }
                    else if ((tier >= 3 && !bigOpen) || (tier == 4 && !bossesOpen))
                        continue;
                    // The weight is the share of the remaining budget, scaled by rarity. With 100
                    // left, a cost of 40 and rarity 0.5, it is 0.4 × 0.5 = 0.2. A zero-cost item
                    // weighs 0 and is never picked.
                    float weight = (float)s.Cost / Mathf.Max(1, left) * s.Rarity;
                    if (weight > 0f)
                    {
                        pool.Add((s, weight));
                        total += weight;
                    }
                }
                // With nothing affordable and allowed, CW's own GetMonster decides.
                if (pool.Count == 0)
                    return true;

                float roll = UnityEngine.Random.Range(0f, total);
                // Starting from the last entry covers a roll that float rounding leaves just above
                // zero after every subtraction.
                IBudgetCost pick = pool[pool.Count - 1].cost;
                foreach (var (cost, weight) in pool)
                {
                    roll -= weight;
                    if (roll <= 0f)
                    {
                        pick = cost;
                        break;
                    }
                }

                int pickedTier = TierOf(pick);
                if (pickedTier >= 5)
                {
                    _secret++;
                    Log.Info(string.Format("Danger tiers: a tier {0} secret boss is coming", pickedTier));
                }
                else if (pickedTier >= 3)
                {
                    _bigOnes++;
                    if (pickedTier >= 4)
                        _bosses++;
                }
                // budget is passed by ref, so the spawner's remaining budget shrinks by the pick's
                // cost.
                budget -= pick.Cost;
                __result = pick;
                return false;
            }
            catch (Exception e)
            {
                // Any error falls back to CW's own method, so spawning goes on unchanged.
                Log.Error("danger tiers: " + e.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(RoundSpawner), "SpawnMonster")]
    private static class SpawnMonsterPatch
    {
        private static bool Prefix(IBudgetCost monster, PatrolPoint p)
        {
            // CW's own monsters keep CW's SpawnMonster. For this mod's entries, every path below
            // returns false, so CW's version never runs for them.
            if (!(monster is DangerEntry entry))
                return true;
            if (MonsterNet.Instance == null || p == null)
                return false;

            Vector3 at = p.transform.position;
            // A giant looks for a tall enough spot among all patrol points and is dropped if none
            // fits. Other monsters snap to the NavMesh within 4 m when possible.
            if (entry.Def.Behaviour == "giant")
            {
                List<Vector3> spots = Level.currentLevel.patrolGroups.Values.SelectMany(v => v)
                    .Where(x => x != null).Select(x => x.transform.position).ToList();
                if (!Monster.TallSpawnSpot(entry.Def, spots, out at))
                {
                    Log.Info("Danger tiers: " + entry.Def.Name + " bought, but nowhere tall enough here");
                    return false;
                }
            }
            else if (NavMesh.SamplePosition(at, out NavMeshHit hit, 4f, -1))
                at = hit.position;

            Log.Info(string.Format("Danger tiers: CW's spawner sends a {0} (tier {1}, {2} points{3})",
                entry.Def.Name, entry.Tier, entry.Points, entry.Troop > 1 ? string.Format(", a troop of {0}", entry.Troop) : ""));
            Monster first = MonsterNet.Instance.MasterSpawn(entry.Def.Index, at, UnityEngine.Random.Range(0f, 360f), 0f);
            if (entry.Troop > 1 && first != null && entry.Def.Behaviour == "baboon")
                first.BaboonExpectTroop();
            if (entry.Troop > 1)
            {
                // troop_delay is [min, max] seconds, defaulting to 1–60. Each extra member gets
                // its own random delay.
                JToken delay = Cfg["monsters"][entry.Def.Id]["troop_delay"];
                float min = delay != null ? (float)delay[0] : 1f;
                float max = delay != null ? (float)delay[1] : 60f;
                // The level is captured now so each delayed member can tell whether the round has
                // changed.
                Level level = Level.currentLevel;
                for (int i = 1; i < entry.Troop; i++)
                    MonsterNet.Instance.StartCoroutine(TroopMember(entry, level, i + 1, UnityEngine.Random.Range(min, max)));
            }
            return false;
        }

        // A later troop member comes in where no one is looking, as far from the others as it can.
        private static IEnumerator TroopMember(DangerEntry d, Level level, int n, float after)
        {
            Log.Info(string.Format("Danger tiers: {0} troop member {1} comes in {2:F0}s", d.Def.Name, n, after));
            yield return new WaitForSeconds(after);
            // A member is dropped if the level changed or this client is no longer master.
            if (Level.currentLevel != level || level == null || !PhotonNetwork.IsMasterClient)
                yield break;

            List<Vector3> others = MonsterNet.Instance.Monsters.Values
                .Where(m => m != null && m.Def == d.Def)
                .Select(m => m.transform.position).ToList();
            List<Vector3> spots = level.patrolGroups.Values.SelectMany(v => v)
                .Where(x => x != null).Select(x => x.transform.position).ToList();
            if (spots.Count == 0)
                yield break;
            // Spots no living player can see are preferred; if every spot is seen, all of them
            // stay in play.
            List<Vector3> unseen = spots.Where(c => !PlayerHandler.instance.CanAnAlivePlayerSeePoint(c, out Player _, null)).ToList();
            if (unseen.Count > 0)
                spots = unseen;

            // Each spot is scored by its distance to the nearest same-kind monster, and the spot
            // with the highest score wins. For spots 10 m and 30 m from the nearest other, the 30
            // m spot is chosen.
            Vector3 far = others.Count == 0
                ? spots[UnityEngine.Random.Range(0, spots.Count)]
                : spots.OrderByDescending(c => others.Min(s => Vector3.Distance(s, c))).First();
            Vector3 at = NavMesh.SamplePosition(far, out NavMeshHit hit, 4f, -1) ? hit.position : far;
            Log.Info(string.Format("Danger tiers: troop member {0} arrives at {1}{2}", n, at,
                others.Count > 0 ? string.Format(", {0:F0} m from the others", others.Min(s => Vector3.Distance(s, far))) : ""));
            Monster member = MonsterNet.Instance.MasterSpawn(d.Def.Index, at, UnityEngine.Random.Range(0f, 360f), 0f);
            if (member != null && d.Def.Behaviour == "baboon")
                member.BaboonExpectTroop();
        }
    }
}
