// Plain stand-in for the game (not the real thing): the level, its patrol points, the diving bell and the game's monsters.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The level being played; gathers the scene's patrol points by group on its first frame.</summary>
public class Level : MonoBehaviour
{
    public static Level currentLevel;
    public Dictionary<PatrolPoint.PatrolGroup, List<PatrolPoint>> patrolGroups;
    public bool levelIsReady;

    private void Awake()
    {
        currentLevel = this;
    }

    private void Start()
    {
        patrolGroups = new Dictionary<PatrolPoint.PatrolGroup, List<PatrolPoint>>();
        foreach (PatrolPoint p in FindObjectsOfType<PatrolPoint>())
        {
            if (!patrolGroups.TryGetValue(p.group, out List<PatrolPoint> list))
                patrolGroups[p.group] = list = new List<PatrolPoint>();
            list.Add(p);
        }
        levelIsReady = true;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(currentLevel, this))
            currentLevel = null;
    }
}

/// <summary>A spot monsters start from and walk between.</summary>
public class PatrolPoint : MonoBehaviour
{
    public enum PatrolGroup { Main, Side }

    public PatrolGroup group;
}

/// <summary>The crew's way down and back up; items bought arrive at <see cref="itemSpawns"/>.</summary>
public class DivingBell : MonoBehaviour
{
    public Transform itemSpawns;
}

/// <summary>The parent of the level's diving bells; the last one woken is <see cref="instance"/>.</summary>
public class DiveBellParent : MonoBehaviour
{
    public static DiveBellParent instance;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>A level's bedroom monster; its children are the beds.</summary>
public class BedBoss : MonoBehaviour
{
}

/// <summary>The brain of one of the game's own monsters.</summary>
public class Bot : MonoBehaviour
{
}

/// <summary>Spawns the game's own monsters by resource name.</summary>
public static class MonsterSpawner
{
    /// <summary>The monster prefabs by resource name (the host's resources; the scene setup fills it).</summary>
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    /// <summary>A copy of the named prefab at pos, or null for an unknown name.</summary>
    public static GameObject SpawnMonster(string resource, Vector3 pos) =>
        Prefabs.TryGetValue(resource, out GameObject prefab) && prefab != null ? Object.Instantiate(prefab, pos, Quaternion.identity) : null;
}

/// <summary>Layer masks the game uses for its own queries.</summary>
public static class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMapOnly }

    public static int GetMask(LayerType layerType) => layerType == LayerType.TerrainMapOnly
        ? LayerMask.GetMask("Terrain", "Map")
        : LayerMask.GetMask("Default", "Terrain", "Map", "Prop", "Player");
}

/// <summary>A scene-wide single component, found on first use and again once it is gone.</summary>
public class RetrievableSingleton<T> : MonoBehaviour where T : Object
{
    private static T instance;

    public static T Instance
    {
        get => instance != null ? instance : instance = FindObjectOfType<T>();
        set => instance = value;
    }
}
