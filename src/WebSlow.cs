/*
 * Static fields shared by all instances hold the slow factor, end time and saved value. Apply
 * ignores requests for other actors and saves the original factor only on the first overlapping
 * request. Update reapplies the factor every frame until time runs out or the player dies, then
 * restores it.
 */
using HarmonyLib;
using UnityEngine;

// "Stuck in a web": lowers the local player's movementSlowFactor for a while, then restores the
// value it had before.
namespace CWRepoMonsters;

public class WebSlow : MonoBehaviour
{
    private static float _until;
    private static float _factor = 1f;
    private static float _saved = 1f;
    private static bool _active;

    public static void Apply(int actorNr, float factor, float seconds)
    {
        var local = Player.localPlayer;
        if (local == null || local.refs.view.OwnerActorNr != actorNr) return;
        if (!_active) { _saved = local.data.movementSlowFactor; _active = true; }
        _factor = factor;
        // Overlapping webs keep the later end time, but the newest factor replaces the old one.
        _until = Mathf.Max(_until, Time.time + seconds);
        Log.Info($"Stuck in a web: slowed to {factor:P0} for {seconds:F1}s");
    }

    private void Update()
    {
        if (!_active) return;
        var local = Player.localPlayer;
        if (local == null) { _active = false; return; }
        if (Time.time < _until && !local.data.dead) { local.data.movementSlowFactor = _factor; return; }
        local.data.movementSlowFactor = _saved;
        _active = false;
    }
}
