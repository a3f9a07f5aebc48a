using System;
using System.Collections.Generic;
using System.Linq;
using DefaultNamespace;
using UnityEngine;

namespace CWRepoMonsters;

// One of our monsters as an item in CW's spawn budget.
public class DangerEntry : MonoBehaviour, IBudgetCost, IHasPatrolGroup
{
    /// <summary>
    /// Def, Tier, Points, Troop and Weight are filled from the danger config when the entry is
    /// built.
    /// </summary>
    public MonsterDef Def;
    public int Points;
    public int Tier;
    public int Troop = 1;
    public float Weight = 1f;

    /// <summary>
    /// Budget cost and rarity come straight from the config points and rarity.
    /// </summary>
    public int Cost => Points;
    public float Rarity => Weight;

    // Any patrol group will do.
    public List<PatrolPoint.PatrolGroup> GetGroup() =>
        Enum.GetValues(typeof(PatrolPoint.PatrolGroup)).Cast<PatrolPoint.PatrolGroup>().ToList();

    /// <summary>
    /// The interface member is pointed at the component's own GameObject.
    /// </summary>
    GameObject IBudgetCost.gameObject => gameObject;
}
