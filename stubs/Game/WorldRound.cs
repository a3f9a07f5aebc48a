// Plain stand-in for the game (not the real thing): the round spawner that spends a budget on monsters.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace DefaultNamespace
{
    /// <summary>Something the round spawner can buy: its cost, how often it comes, and its prefab.</summary>
    public interface IBudgetCost
    {
        int Cost { get; }
        float Rarity { get; }
        GameObject gameObject { get; }
    }

    /// <summary>A spawnable that names the patrol groups it may start from.</summary>
    public interface IHasPatrolGroup
    {
        List<PatrolPoint.PatrolGroup> GetGroup();
    }

    /// <summary>
    /// When the level is ready, the master spends <see cref="roundBudget"/> on monsters from
    /// <see cref="spawnBudgetCosts"/> and puts each at a patrol point.
    /// </summary>
    public class RoundSpawner : MonoBehaviour
    {
        public IBudgetCost[] spawnBudgetCosts = new IBudgetCost[0];
        public int roundBudget = 100;
        /// <summary>The most one monster may cost.</summary>
        public int biggestPurchase = 100;

        private void Start()
        {
            StartCoroutine(SpawnWhenReady());
        }

        private IEnumerator SpawnWhenReady()
        {
            while (Level.currentLevel == null || !Level.currentLevel.levelIsReady)
                yield return null;
            if (PhotonNetwork.IsMasterClient)
                SpawnRound();
        }

        /// <summary>Buys monsters until the budget runs out or nothing fits.</summary>
        public void SpawnRound()
        {
            int left = roundBudget;
            while (left > 0)
            {
                IBudgetCost monster = GetMonster(ref left, biggestPurchase);
                if (monster == null)
                    break;
                PatrolPoint p = PickPoint(monster);
                if (p != null)
                    SpawnMonster(monster, p);
            }
        }

        /// <summary>A pick weighted by rarity among those that fit; its cost is taken from the budget.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IBudgetCost GetMonster(ref int budget, int biggestPurchase)
        {
            int left = budget;
            List<IBudgetCost> fits = (spawnBudgetCosts ?? new IBudgetCost[0])
                .Where(m => m != null && m.Cost > 0 && m.Cost <= left && m.Cost <= biggestPurchase).ToList();
            if (fits.Count == 0)
                return null;
            float roll = Random.Range(0f, fits.Sum(m => m.Rarity));
            IBudgetCost pick = fits[fits.Count - 1];
            foreach (IBudgetCost m in fits)
            {
                roll -= m.Rarity;
                if (roll <= 0f)
                {
                    pick = m;
                    break;
                }
            }
            budget -= pick.Cost;
            return pick;
        }

        /// <summary>Puts a copy of the monster's prefab at the patrol point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnMonster(IBudgetCost monster, PatrolPoint p)
        {
            Instantiate(monster.gameObject, p.transform.position, Quaternion.identity);
        }

        // A random point of the level in one of the monster's groups (any group if it names none).
        private static PatrolPoint PickPoint(IBudgetCost monster)
        {
            if (Level.currentLevel == null || Level.currentLevel.patrolGroups == null)
                return null;
            List<PatrolPoint.PatrolGroup> groups = (monster as IHasPatrolGroup)?.GetGroup();
            List<PatrolPoint> points = Level.currentLevel.patrolGroups
                .Where(g => groups == null || groups.Contains(g.Key))
                .SelectMany(g => g.Value).Where(x => x != null).ToList();
            return points.Count == 0 ? null : points[Random.Range(0, points.Count)];
        }
    }
}
