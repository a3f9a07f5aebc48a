/*
 * Drives the plug-in's monster spawning and MonsterNet traffic through the example host, and
 * checks the results two ways: by counting live monsters, and by reading the Photon events
 * recorded in PhotonNetwork.Raised. The helpers at the top filter monsters by definition id, take
 * the raised events after a remembered count, and rebuild positions from event payloads. Each test
 * starts from World.Level or RoundOnDay, which reload the level, reseed Unity's Random and step
 * the host, so the expected counts hold for those seeds. The network tests flip
 * PhotonNetwork.IsMasterClient and feed recorded events back through Deliver, so one process plays
 * both master and client.
 */
using System.Collections.Generic;
using System.Linq;
using CWRepoMonsters.Example;
using DefaultNamespace;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace CWRepoMonsters.Tests
{
    /// <summary>Old-world and rare spawns, danger tiers, MonsterNet requests and sync, the Alt keys.</summary>
    public class SpawnNetTests
    {
        static MonsterNet Net => MonsterNet.Instance;
        /// <summary>
        /// Base is read from the world config. The tests treat Base as the spawn event, whose
        /// payload holds the net id at 0, the definition index at 1 and the position at 2 to 4.
        /// Base + 1 is read as an event whose second payload element is a float array of positions,
        /// and Base + 2 is the event that removes the mirrored monster.
        /// </summary>
        static int Base => (int)Plugin.Cache.World.Network["event_base"];
        /// <summary>
        /// The null check uses Unity's overloaded comparison, so monsters that were destroyed but
        /// are still held in the dictionary are left out.
        /// </summary>
        static List<Monster> Of(string id) => Net.Monsters.Values.Where(m => m != null && m.Def.Id == id).ToList();
        /// <summary>
        /// Skipping the first from entries isolates what a test step raised. For example, with 40
        /// events recorded before a level load, only index 40 onward is filtered by code.
        /// </summary>
        static List<EventData> RaisedSince(int from, int code) =>
            PhotonNetwork.Raised.Skip(from).Where(e => e.Data.Code == code).Select(e => e.Data).ToList();
        /// <summary>
        /// Reads three consecutive boxed floats starting at i. At(a, 2) on a spawn payload gives
        /// a[2], a[3], a[4], and the casts throw if any element is not a boxed float.
        /// </summary>
        static Vector3 At(object[] a, int i) => new Vector3((float)a[i], (float)a[i + 1], (float)a[i + 2]);
        static Vector3 At(float[] a, int i) => new Vector3(a[i], a[i + 1], a[i + 2]);
        /// <summary>
        /// Unity names instantiated copies with a "(Clone)" suffix, so this keeps only the Content
        /// Warning monsters created at run time, not prefabs or scene objects.
        /// </summary>
        static List<CwMonster> CwBought => Object.FindObjectsOfType<CwMonster>().Where(c => c.name.EndsWith("(Clone)")).ToList();

        // The example's level, its round spent on that day from that seed.
        static void RoundOnDay(int day, int seed)
        {
            // World.Level does the shared setup: the plugin, the master flag and the one-time
            // menu. The second load gives the level that the round then fills.
            World.Level();
            Game.LoadLevel("TestLevel");
            // The day and the seed are set after loading but before the step, so whatever the
            // round buys during that step sees both.
            SurfaceNetworkHandler.RoomStats.CurrentDay = day;
            Random.InitState(seed);
            Host.Step(0.2f);
        }

        [Fact]
        public void OldWorldSpawnsAwayFromTheBellThenTheRareKind()
        {
            // The count is taken before the scene loads, so the spawn events of the whole load are
            // included.
            int from = PhotonNetwork.Raised.Count;
            World.Level(Plugin.Cache.World.OldWorldScenes[0]);
            // Nothing has spawned yet on load; the spawns come only from the host steps that
            // follow.
            Assert.Empty(Of("peeper"));
            Host.Step(3f);
            var ow = Plugin.Cache.World.OldWorld;
            // Kinds that come with another (SpawnWith) or carry a positive rare_every stat are
            // dropped. That leaves the ordinary old-world spawns, and the rare peeper is checked
            // on its own below.
            var plain = RaisedSince(from, Base).Select(e => (object[])e.CustomData)
                .Select(a => (Def: Plugin.Cache.Monsters[(int)a[1]], At: At(a, 2)))
                .Where(s => s.Def.SpawnWith == null && s.Def.Stat("rare_every") <= 0).ToList();
            Assert.InRange(plain.Count, (int)ow["count_min"], (int)ow["count_max"]);
            // Magnitude is the distance from the world origin, so this check takes the bell as
            // standing there.
            Assert.All(plain, s => Assert.True(s.At.magnitude >= (float)ow["min_distance_from_bell"]));
            // A giant goes to whatever tall spot it finds; the others keep 15 m apart.
            var spots = plain.Where(s => s.Def.Behaviour != "giant").Select(s => s.At).ToList();
            // Every spot is compared with every other, so each pair is checked twice.
            Assert.All(spots, p => Assert.All(spots.Where(q => q != p), q => Assert.True(Vector3.Distance(p, q) >= 15f)));
            Assert.Single(Of("peeper"));
            // Only pickups whose item RepoItems owns are counted. The allowed range runs from the
            // sum of every item's SpawnMin to the sum of every SpawnMax.
            var items = Object.FindObjectsOfType<Pickup>().Count(p => RepoItems.Owns(p.itemInstance.item));
            Assert.InRange(items, Plugin.Cache.Items.Sum(i => i.SpawnMin), Plugin.Cache.Items.Sum(i => i.SpawnMax));
        }

        [Fact]
        public void CappedKindsStopAtMaxCount()
        {
            World.Level();
            var peeper = Plugin.Cache.Get("peeper");
            // Three requests are made at one spot. The assertion holds only if max_count is at
            // most 3, and any requests past the cap add nothing.
            for (int i = 0; i < 3; i++) Net.RequestSpawn(peeper.Index, new Vector3(10f, 0f, 10f), 0f);
            Assert.Equal((int)peeper.Stat("max_count"), Of("peeper").Count);
        }

        [Fact]
        public void DangerTiersBuyPluginMonstersAndTheirTroops()
        {
            // round: true keeps the round's budget, which World.Level otherwise sets to zero.
            World.Level(round: true);
            var rs = Object.FindObjectOfType<RoundSpawner>();
            // The plug-in's kinds appear as DangerEntry items in Content Warning's own purchase
            // list.
            Assert.Contains(rs.spawnBudgetCosts, c => c is DangerEntry d && d.Def.Id == "husk");
            Assert.Single(Of("husk"));                         // 400 buys two troops at 150 points
            Assert.Single(Of("baboon"));
            Assert.Equal(100, CwBought.Sum(c => c.Cost));      // and CW's own kinds for the rest
            Assert.Empty(Of("giant"));                         // tier 3 is shut on day 1
            Assert.DoesNotContain(CwBought, c => c.Cost > 30);
            // Of builds a new list, so firsts stays a snapshot while the mates arrive, and Except
            // then yields only the mate.
            var firsts = Of("husk");
            Host.Step(1.2f);
            Assert.Equal(2, Of("husk").Count);                 // a troop of two each
            Assert.Equal(2, Of("baboon").Count);
            // The mate comes in at a patrol point behind the player, out of its sight.
            Assert.True(Of("husk").Except(firsts).Single().transform.position.z < -15f);
        }

        [Fact]
        public void TierThreeOpensWithTheWeeksBossesAndSecretsOnTheirDay()
        {
            RoundOnDay(4, 2);
            Assert.Single(Of("giant"));                        // week 1 allows one big one
            Assert.DoesNotContain(CwBought, c => c.Cost > 30);
            // The player joins before the next round, so the day-7 round is bought for two
            // players.
            PhotonNetwork.SimulatePlayerEntered(new Photon.Realtime.Player(2));
            RoundOnDay(7, 14);
            Assert.Single(Of("l4d_tank"));                     // a boss from day 7
            Assert.Single(Of("secret_2"));                     // two playing: tier 6, as tier 5 no longer fits
            Assert.Empty(Of("secret_1"));
        }

        [Fact]
        public void ClientRequestReachesMasterAndClientMirrorsIt()
        {
            World.Level();
            var husk = Plugin.Cache.Get("husk");
            int from = PhotonNetwork.Raised.Count;
            // As a client, RequestSpawn only raises a request to the master; nothing spawns
            // locally.
            PhotonNetwork.IsMasterClient = false;
            Net.RequestSpawn(husk.Index, new Vector3(12f, 0f, 12f), 90f);
            Assert.Empty(Of("husk"));
            var request = PhotonNetwork.Raised.Last();
            Assert.Equal(ReceiverGroup.MasterClient, request.Options.Receivers);

            PhotonNetwork.IsMasterClient = true;
            // Delivering the recorded request data while flagged as master makes this process act
            // on it as the master would.
            PhotonNetwork.Deliver(request.Data);
            var m = Assert.Single(Of("husk"));
            Host.Step(0.5f);
            Net.RequestClear(m.transform.position, 3f);
            Assert.Empty(Of("husk"));
            // Only broadcasts to Others since from are kept, which is exactly the stream a client
            // would receive for this husk.
            var sent = PhotonNetwork.Raised.Skip(from).Where(e => e.Options.Receivers == ReceiverGroup.Others).Select(e => e.Data).ToList();
            // The last Base + 1 event gives the most recent synced position: the first three
            // floats of its second payload element.
            var moved = At((float[])((object[])sent.Last(e => e.Code == Base + 1).CustomData)[1], 0);

            PhotonNetwork.IsMasterClient = false;
            // Everything except the removal is replayed first, so the mirror can be checked before
            // it goes.
            foreach (var ev in sent.Where(e => e.Code != Base + 2)) PhotonNetwork.Deliver(ev);
            Host.Step(0.5f);
            var copy = Assert.Single(Of("husk"));
            Assert.Equal(m.NetId, copy.NetId);
            // After 0.5 s of steps, the client's copy must sit within 0.5 m of the last synced
            // position.
            Assert.True(Vector3.Distance(moved, copy.transform.position) < 0.5f);
            PhotonNetwork.Deliver(sent.Last(e => e.Code == Base + 2));
            Assert.Empty(Of("husk"));
            // The old master's next monster reaches this client, which then becomes master: its
            // own spawn takes another id.
            var next = (object[])((object[])sent.First(e => e.Code == Base).CustomData).Clone();
            next[0] = m.NetId + 1;
            PhotonNetwork.Deliver(new EventData { Code = (byte)Base, CustomData = next });
            PhotonNetwork.IsMasterClient = true;
            World.Spawn("husk", new Vector3(-12f, 0f, 12f));
            // Two husks are counted: the delivered one and the new master's own spawn.
            Assert.Equal(2, Of("husk").Count);
        }

        [Fact]
        public void MasterRequestsActAndLateJoinersCatchUp()
        {
            World.Level();
            var spot = new Vector3(-10f, 0f, 10f);
            // Counts pickups within 3 m of the spot, so the level's other pickups don't count.
            int Pickups() => Object.FindObjectsOfType<Pickup>().Count(p => Vector3.Distance(p.transform.position, spot) < 3f);

            Net.RequestItem(Plugin.Cache.Items[0].Index, spot);
            Net.RequestLoot(spot);
            // One pickup comes from RequestItem, plus the configured loot_button count from
            // RequestLoot.
            Assert.Equal(1 + (int)Plugin.Cache.World.Field["loot_button"]["count"], Pickups());
            Net.RequestDummy(spot, 0f);
            Net.RequestSpawn(Plugin.Cache.Get("husk").Index, spot, 0f);
            Net.RequestCwMonster("Spider", spot);
            Assert.Single(Object.FindObjectsOfType<Bot>(), b => b.name == "Spider(Clone)");
            Net.RequestToggleAi();
            Assert.False(Net.AiEnabled);
            Net.RequestToggleAi();
            Assert.True(Net.AiEnabled);

            int from = PhotonNetwork.Raised.Count;
            PhotonNetwork.SimulatePlayerEntered(new Photon.Realtime.Player(3));
            // Only events targeted at actor 3 alone, with codes from Base up to Base + 29, are
            // kept. Single throws if an event targets several actors, and broadcasts have no
            // TargetActors, so they compare as null.
            var caughtUp = PhotonNetwork.Raised.Skip(from).Where(e => e.Options.TargetActors?.Single() == 3 && e.Data.Code >= Base && e.Data.Code < Base + 30);
            // The catch-up must be exactly three events in this order: a Base + 5 event, one spawn
            // event for the husk, and a Base + 8 event.
            Assert.Equal(new[] { Base + 5, Base, Base + 8 }, caughtUp.Select(e => (int)e.Data.Code));

            // A 5 m radius around the spot reaches the husk, the dummy and the spider; the asserts
            // come one step later.
            Net.RequestClear(spot, 5f);
            Host.Step(0.1f);
            Assert.Empty(Net.Monsters);
            Assert.Empty(Net.Dummies);
            Assert.DoesNotContain(Object.FindObjectsOfType<Bot>(), b => b.name == "Spider(Clone)");

            Net.RequestHorde();
            Host.Step(1f);
            // Monsters with SpawnWith set are excluded, so troop mates spawned along with the
            // horde don't count toward it.
            Assert.Equal((int)Plugin.Cache.World.OldWorld["horde_button"]["count"],
                Net.Monsters.Values.Count(m => m != null && m.Def.SpawnWith == null));
        }

        static void AltPress(KeyCode key)
        {
            // Alt is held before the key and released after it, so the key is down with Alt for
            // one 0.05 s step.
            Input.SetKey(KeyCode.LeftAlt, true);
            Input.SetKey(key, true);
            Host.Step(0.05f);
            Input.SetKey(key, false);
            Input.SetKey(KeyCode.LeftAlt, false);
        }

        [Fact]
        public void AltKeysPullAFleaOffAndSendCoilheadsAway()
        {
            World.Level();
            Random.InitState(2);
            // A 6 × 0.5 × 6 slab with its centre 3.25 m up covers x from -3 to 3 and z from -6 to
            // 0, so the flea placed at (1, 0, -2) stands under it.
            World.Wall(new Vector3(0f, 3.25f, -3f), new Vector3(6f, 0.5f, 6f));
            var flea = World.Spawn("snare_flea", new Vector3(1f, 0f, -2f));
            // The loop steps 0.1 s at a time until the flea latches, giving up after 8 s.
            for (float t = 0f; t < 8f && flea.State != MState.Latched; t += 0.1f) Host.Step(0.1f);
            Assert.Equal(MState.Latched, flea.State);
            AltPress(KeyCode.E);
            Assert.Equal(MState.Dazed, flea.State);

            var coil = World.Spawn("coilhead", new Vector3(0f, 0f, -20f));
            // Alt+0 is pressed with the coilhead 20 m away, and it must switch to Flee.
            AltPress(KeyCode.Alpha0);
            Assert.Equal(MState.Flee, coil.State);
        }
    }
}
