/*
 * Each fact builds the level with World.Level, which returns the local player, often seeds
 * UnityEngine.Random so the monster's random choices repeat, then spawns a monster with
 * World.Spawn and moves simulated time forward with Host.Step or World.Until, which the facts use
 * to wait up to a number of seconds for a condition. The checks read shared state:
 * MonsterNet.Instance and its monster table, the static SpiderWeb.All and Cocoon.All lists, the
 * item database singleton and the player's data. A null check on a monster, web mesh or gnome
 * means Unity's overloaded == reports the object destroyed. One fact turns off
 * PhotonNetwork.IsMasterClient to feed a network event in by hand and restores it in a finally
 * block.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CWRepoMonsters.Tests
{
    /// <summary>Thrower and gnomes, hoarder, coil-head, spider, Snare Flea and thumper, each
    /// spawned on the master near the local player and run to its result.</summary>
    public class BehaviourTests
    {
        [Fact]
        public void ThrowerLobsAGnomeThatHurtsAndShatters_PlayerPicksOneUp()
        {
            var player = World.Level();
            // The fixed seed makes the rugrat's gnome count and throws repeat, so the 2 to 3 range
            // and the timings hold from run to run.
            UnityEngine.Random.InitState(6);
            var rugrat = World.Spawn("rugrat", new Vector3(0f, 0f, 8f));
            // Gnomes are not spawned by the test; they are found as extra monsters in the network
            // table, by definition id.
            var gnomes = MonsterNet.Instance.Monsters.Values.Where(m => m.Def.Id == "gnome").ToList();
            Assert.InRange(gnomes.Count, 2, 3);
            Assert.True(World.Until(() => player.data.health < 100f, 15f));
            // Within a second of the hit at least one gnome reference has become null, which is
            // the shatter.
            Assert.True(World.Until(() => gnomes.Any(g => g == null), 1f));
            // Only a gnome that survived and reports CanBeGrabbed can be picked up.
            var left = gnomes.First(g => g != null && g.CanBeGrabbed);
            var grab = left.GetComponentInChildren<GnomeGrab>();
            Assert.Equal("Pick up gnome", grab.hoverText);
            // After the interaction and a 0.1 s step the gnome monster is destroyed and a
            // gnome_item sits in inventory slot 0.
            grab.Interact(player);
            Host.Step(0.1f);
            Assert.True(left == null);
            Assert.Equal("gnome_item", player.refs.inventory.slots[0].ItemInSlot.item.name);
            // A settled snack next to it is thrown at the player too.
            var snack = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects.Single(i => i.itemType == Item.ItemType.Consumable);
            // The snack is dropped 1 m to the rugrat's right so the rugrat finds it close by.
            PickupHandler.CreatePickup(snack.id, new ItemInstanceData(Guid.NewGuid()), rugrat.transform.position + Vector3.right, Quaternion.identity);
            // The gnome already hurt the player, so the check compares against current health, not
            // 100.
            float health = player.data.health;
            Assert.True(World.Until(() => player.data.health < health, 15f));
            // The hit is also confirmed through the mod's log file in the plugin folder.
            Assert.Contains("thrown Snack hits Player", System.IO.File.ReadAllText(System.IO.Path.Combine(Plugin.Dir, "ContentRepo.log")));
        }

        [Fact]
        public void HoarderStealsLootToItsNestAndAttacksWhoeverTakesIt()
        {
            var player = World.Level();
            UnityEngine.Random.InitState(1);
            var bug = World.Spawn("hoarding_bug", new Vector3(10f, 0f, 10f));
            var bone = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects.First(i => i.itemType == Item.ItemType.Artifact);
            // The loot lies about 4.5 m from the bug's spawn point at (10, 0, 10).
            var loot = PickupHandler.CreatePickup(bone.id, new ItemInstanceData(Guid.NewGuid()), new Vector3(14f, 0.3f, 12f), Quaternion.identity);
            Assert.True(World.Until(() => bug.State == MState.Fetch, 4f));
            // The nest is checked as the spawn point raised to the loot's 0.3 m height; the loot
            // must end within 1.5 m of it with the bug back in Roam.
            Assert.True(World.Until(() => Vector3.Distance(loot.transform.position, new Vector3(10f, 0.3f, 10f)) < 1.5f && bug.State == MState.Roam, 8f));
            // While it fetches more, the player carries the loot off, more than 3 m from the nest.
            PickupHandler.CreatePickup(bone.id, new ItemInstanceData(Guid.NewGuid()), new Vector3(24f, 0.3f, 10f), Quaternion.identity);
            Assert.True(World.Until(() => bug.State == MState.Fetch, 4f));
            player.Teleport(new Vector3(5f, 0.1f, 5f), Vector3.forward);
            // Setting both the Rigidbody and the transform moves the loot at once; at (5, 0.5, 6)
            // it is about 6.4 m from the nest, more than 3 m.
            loot.Rigidbody.position = loot.transform.position = new Vector3(5f, 0.5f, 6f);
            Assert.True(World.Until(() => bug.State == MState.Chase, 1f));
            Assert.True(World.Until(() => player.data.health < 100f, 8f));
            // With the loot gone and the player dead it calms down and goes for the other loot.
            UnityEngine.Object.Destroy(loot.gameObject);
            player.data.dead = true;
            // Up to 10 s are allowed for the bug to calm down before it fetches the second loot.
            Assert.True(World.Until(() => bug.State == MState.Fetch, 10f));
        }

        [Fact]
        public void CoilHeadFreezesWhileWatchedChasesOtherwiseRestsAndRunsAway()
        {
            var player = World.Level();
            var coil = World.Spawn("coilhead", new Vector3(0f, 0f, 6f));
            // Half a second after spawning it is Frozen and still at z = 6 to two decimals, so it
            // has not moved.
            Host.Step(0.5f);
            Assert.Equal(MState.Frozen, coil.State);
            Assert.Equal(6f, coil.transform.position.z, 2);
            // Vector3.back points away from the coil-head at z = 6, so the player no longer
            // watches it.
            player.data.lookDirection = Vector3.back;
            Assert.True(World.Until(() => player.data.health < 100f, 3f));
            Assert.True(World.Until(() => coil.State == MState.Recover, 5f));
            // The runaway request takes effect within a 0.2 s step.
            MonsterNet.Instance.RequestRunaway();
            Host.Step(0.2f);
            Assert.Equal(MState.Flee, coil.State);
            player.Teleport(new Vector3(-95f, 0.1f, -95f), Vector3.forward);   // out of sight
            // Once unseen while fleeing it is gone within 2 s.
            Assert.True(World.Until(() => coil == null, 2f));
        }

        [Fact]
        public void SpiderWebsItsDoorwaySlowsWhoTouchesItBitesAndCocoons()
        {
            var player = World.Level();
            UnityEngine.Random.InitState(3);
            // The two walls, 2.4 m apart around x = -40, form the doorway the spider webs; hence
            // the web is checked at x = -40.
            World.Wall(new Vector3(-41.2f, 1.5f, 46f), new Vector3(0.2f, 3f, 4f));
            World.Wall(new Vector3(-38.8f, 1.5f, 46f), new Vector3(0.2f, 3f, 4f));
            World.Spawn("bunker_spider", new Vector3(-40f, 0f, 40f));
            Assert.True(World.Until(() => SpiderWeb.All.Count == 1, 8f));
            var web = SpiderWeb.All[0];
            Assert.Equal(-40f, web.transform.position.x, 0);
            // A sphere renderer under the player stands in for a visible body; its collider is
            // removed so only the player touches the web, and cocooning must disable the renderer.
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere).GetComponent<MeshRenderer>();
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(player.transform, false);
            // A visible body, then the player walks into the web.
            player.Teleport(web.transform.position, Vector3.forward);
            Assert.True(World.Until(() => player.data.movementSlowFactor < 1f, 1f));
            // The web slows to exactly 0.3 of normal speed, to three decimals.
            Assert.Equal(0.3f, player.data.movementSlowFactor, 3);
            Assert.True(web.GetComponent<AudioSource>().isPlaying);
            Assert.True(World.Until(() => player.data.dead, 4f));
            Assert.True(World.Until(() => Cocoon.All.Count == 1, 5f));
            Assert.False(body.enabled);
            // Taking the web down frees its own sheets.
            var sheet = web.GetComponentInChildren<MeshFilter>().sharedMesh;
            SpiderWeb.ClearAll();
            Host.Step(0.1f);
            Assert.True(sheet == null);
        }

        [Fact]
        public void SnareFleaClimbsDropsLatchesBlindsHurtsAndIsPulledOff()
        {
            var player = World.Level();
            UnityEngine.Random.InitState(2);
            // The slab is a ceiling with its underside at y = 3.0 covering x -3 to 3 and z -6 to
            // 0, over the flea's spawn point, for it to climb.
            World.Wall(new Vector3(0f, 3.25f, -3f), new Vector3(6f, 0.5f, 6f));
            var flea = World.Spawn("snare_flea", new Vector3(1f, 0f, -2f));
            Assert.True(World.Until(() => flea.State == MState.Cling, 4f));
            Assert.True(World.Until(() => flea.State == MState.Latched, 4f));
            // After 1.1 s latched the flea has done damage and its blinding overlay is almost
            // opaque.
            Host.Step(1.1f);
            Assert.True(player.data.health < 100f);
            Assert.True(GameObject.Find("CWRM FleaBlind").GetComponent<CanvasGroup>().alpha > 0.9f);
            MonsterNet.Instance.RequestPullOff();
            // The pull-off acts at once: Dazed is checked with no step in between.
            Assert.Equal(MState.Dazed, flea.State);
            Assert.True(World.Until(() => flea.State == MState.Flee, 3f));
        }

        [Fact]
        public void ClientShowsAFleaLeapFromTheNetworkHopFlag()
        {
            World.Level();
            var flea = World.Spawn("snare_flea", new Vector3(30f, 0f, 30f));
            PhotonNetwork.IsMasterClient = false;
            try
            {
                // The state event's code is one above the event base read from the world network
                // settings.
                var state = (byte)((int)Plugin.Cache.World.Network["event_base"] + 1);
                // The parallel arrays hold one entry per monster; the state byte is Perched with
                // bit 128 set, the hop flag.
                MonsterNet.Instance.OnEvent(new ExitGames.Client.Photon.EventData { Code = state, CustomData = new object[]
                    { new[] { flea.NetId }, new[] { 30f, 1f, 30f, 0f }, new[] { (byte)((byte)MState.Perched | 128) }, new[] { -1 } } });
                Host.Step(1f);
                // A dot above 0.95 means the flea's up points within about 18 degrees of straight
                // down, as in a leap from a ceiling.
                Assert.True(Vector3.Dot(flea.transform.up, Vector3.down) > 0.95f);
            }
            finally { PhotonNetwork.IsMasterClient = true; }
        }

        [Fact]
        public void ThrowerHitByAFastLooseItemDropsWhatItHoldsAndFlees()
        {
            World.Level();
            UnityEngine.Random.InitState(4);
            var rugrat = World.Spawn("rugrat", new Vector3(-30f, 0f, -30f));
            // Up to 12 s are allowed for PoseFlag to come on; the hit must turn it off again.
            Assert.True(World.Until(() => rugrat.PoseFlag, 12f));
            var bone = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects.First(i => i.itemType == Item.ItemType.Artifact);
            // The rock is made far away and left 0.6 s before being moved, so it is not yet near
            // the rugrat.
            var rock = PickupHandler.CreatePickup(bone.id, new ItemInstanceData(Guid.NewGuid()), new Vector3(-60f, 0.5f, -60f), Quaternion.identity);
            Host.Step(0.6f);
            rock.Rigidbody.position = rugrat.transform.position + Vector3.up * 1.85f;
            // Placed 1.85 m above the rugrat and falling at 5 m/s, it counts as a fast loose item.
            rock.Rigidbody.linearVelocity = Vector3.down * 5f;
            Assert.True(World.Until(() => rugrat.State == MState.Flee, 1f));
            Assert.False(rugrat.PoseFlag);
        }

        [Fact]
        public void ThumperChargesFasterAndFasterAndIsStunnedByAWall()
        {
            var player = World.Level();
            World.Wall(new Vector3(0f, 0.5f, 5f), new Vector3(10f, 1f, 0.4f));
            // Yaw 180 faces the thumper towards the wall at z = 5.
            var thumper = World.Spawn("thumper", new Vector3(0f, 0f, 20f), 180f);
            float t0 = Time.time;
            // Its stomps sound as it charges (the one-shot source).
            var stomped = false;
            // Up to 90 frames are stepped one at a time so the brief one-shot stomp sound, the
            // second AudioSource, is caught while playing.
            for (int f = 0; f < 90 && !stomped; f++) { Host.Step(Host.FrameTime); stomped = thumper.GetComponents<AudioSource>()[1].isPlaying; }
            Assert.True(stomped);
            Assert.True(World.Until(() => thumper.State == MState.Dazed, 5f));
            // 14.5 m to the wall; at its chase speed alone that takes over 3.6 s.
            Assert.True(Time.time - t0 < 3.4f);
            // Dazed between z = 5 and 6.5 means it stopped at the wall's near face, not past it.
            Assert.InRange(thumper.transform.position.z, 5f, 6.5f);
            // The stomp: once up again it turns on a player behind it and hurts them.
            player.Teleport(new Vector3(0f, 0.1f, 11f), Vector3.forward);
            Assert.True(World.Until(() => player.data.health < 100f, 6f));
            // Like a car: at speed it turns slowly towards a player off to the side.
            player.Teleport(new Vector3(0f, 0.1f, 38f), Vector3.forward);
            // Waiting until it passes z = 24 heading for the player at z = 38 ensures it is at
            // speed.
            Assert.True(World.Until(() => thumper.transform.position.z > 24f, 8f));
            // The player is now 20 m to its +x side.
            player.Teleport(thumper.transform.position + new Vector3(20f, 0.1f, 0f), Vector3.forward);
            float yaw = thumper.Yaw;
            Host.Step(0.2f);
            // The lower bound requires a turn of at least a degree, in the positive-yaw direction
            // towards the player.
            Assert.InRange(Mathf.DeltaAngle(yaw, thumper.Yaw), 1f, 15f);   // 48 degrees at chase speed
        }
    }
}
