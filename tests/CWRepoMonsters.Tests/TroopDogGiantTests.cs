/*
 * Spawns baboons, dogs and giants one by one through World, steps the host and asserts on the
 * order of their states, on the player's health and death, and on positions. World.Level seeds
 * Random with 0 and zeroes the round budget, so only the spawned monsters act. The exception is
 * the camp test, which keeps the round and uses its troop. Run and the inline loops record a state
 * only when it changes, so the assertions compare compact state sequences.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CWRepoMonsters.Tests
{
    /// <summary>Baboon troop, dogs and giant, each spawned through MonsterNet on the master
    /// and run by its own Think on the stand-in level.</summary>
    public class TroopDogGiantTests
    {
        // Steps frames for that long; returns the states each monster went through.
        static List<MState>[] Run(float seconds, params Monster[] ms)
        {
            // One list of states per monster, in the same order as ms.
            var seen = ms.Select(_ => new List<MState>()).ToArray();
            // The loop steps 0.05 s at a time, so 7 s is about 140 steps; float rounding can add
            // one more.
            for (float t = 0f; t < seconds; t += 0.05f)
            {
                Host.Step(0.05f);
                for (int i = 0; i < ms.Length; i++)
                    if (seen[i].LastOrDefault() != ms[i].State || seen[i].Count == 0) seen[i].Add(ms[i].State);
            }
            return seen;
        }

        [Fact]
        public void BaboonTroopPosturesChargesStabsAndBacksOffOnItsBackClip()
        {
            var player = World.Level();
            var a = World.Spawn("baboon", new Vector3(-1f, 0f, 6f), 180f);
            World.Spawn("baboon", new Vector3(1f, 0f, 6f), 180f);
            var backing = false;
            var seen = new List<MState>();
            // The loop stops once a is recovering on its back clip, giving up after 120 steps (6
            // s).
            for (int i = 0; i < 120 && !backing; i++)
            {
                Host.Step(0.05f);
                if (seen.LastOrDefault() != a.State) seen.Add(a.State);
                backing = a.State == MState.Recover && a.Body.Current == a.Def.ClipFor("back");
            }
            Assert.True(backing);
            Assert.Equal(new[] { MState.Notice, MState.Posture, MState.Chase }, seen.Take(3));
            Assert.Contains(MState.Attack, seen);
            Assert.True(player.data.health < 100f);
        }

        [Fact]
        public void BaboonStabThatKillsPlaysTheKillThenForgets()
        {
            var player = World.Level();
            // With 1 health, the first stab that lands is lethal.
            player.data.health = 1f;
            var a = World.Spawn("baboon", new Vector3(-1f, 0f, 6f), 180f);
            var b = World.Spawn("baboon", new Vector3(1f, 0f, 6f), 180f);
            var seen = Run(7f, a, b);
            Assert.True(player.data.dead);
            // For at least one baboon, the state straight after its first Attack must be Kill.
            Assert.Contains(seen, s => s.SkipWhile(x => x != MState.Attack).Skip(1).FirstOrDefault() == MState.Kill);
            // Both baboons end with TargetActor set to -1.
            Assert.All(new[] { a, b }, m => Assert.Equal(-1, m.TargetActor));
        }

        [Fact]
        public void BaboonsMeetShareACampAndCarryLootHomeToSit()
        {
            World.Level(round: true);
            Host.Step(1.2f);                                   // the round's baboon troop is in
            // The round's troop must hold at least two baboons; only the first two are used.
            var troop = MonsterNet.Instance.Monsters.Values.Where(m => m.Def.Id == "baboon").ToArray();
            var (a, b) = (troop[0], troop[1]);
            a.transform.position = new Vector3(30f, 0f, 20f);  // brought within sight of each other
            b.transform.position = new Vector3(34f, 0f, 20f);
            // The seed is reset after the 1.2 s step, so the run that follows is the same each
            // time.
            Random.InitState(7);
            // The loot is placed between the two baboons, at x 32, about 4.5 m ahead of them in z.
            var loot = PickupHandler.CreatePickup(0, null, new Vector3(32f, 0.5f, 24.5f), Quaternion.identity);
            var seen = Run(6f, a, b);
            Assert.Equal(a.BaboonCamp, b.BaboonCamp);
            Assert.Contains(seen, s => s.Contains(MState.Call));
            Assert.Contains(seen, s => s.Contains(MState.Fetch));
            Assert.Contains(new[] { a, b }, m => m.State is MState.Sit or MState.Sleep);
            // The loot's rigidbody must end within 8 m of the shared camp.
            Assert.True(Vector3.Distance(loot.Rigidbody.position, a.BaboonCamp) < 8f);
        }

        [Fact]
        public void DogHearsAPlayerHowlsForTheOtherAndLungesToKill()
        {
            var player = World.Level();
            var dog = World.Spawn("dog", new Vector3(0f, 0f, 12f), 180f);
            var other = World.Spawn("dog", new Vector3(15f, 0f, 25f));
            // One step first, so both dogs are settled before the microphone goes up.
            Host.Step(0.1f);
            player.data.microphoneValue = 0.5f;
            var seen = Run(4f, dog, other);
            player.data.microphoneValue = 0f;
            // The first dog's whole recorded sequence must match exactly. The second dog only has
            // to notice.
            Assert.Equal(new[] { MState.Roam, MState.Notice, MState.Chase, MState.Windup, MState.Kill }, seen[0]);
            Assert.Contains(MState.Notice, seen[1]);
            Assert.True(player.data.dead);
        }

        [Fact]
        public void DogGuessesAQuietNoiseButNotOneMuffledByAWall()
        {
            World.Level();
            var dog = World.Spawn("dog", new Vector3(-30f, 0f, 30f));
            Host.Step(0.6f);
            // The wall lies on z 37, between the dog at z 30 and the first noise at z 45, so that
            // noise reaches the dog only through it.
            World.Wall(new Vector3(-30f, 1.5f, 37f), new Vector3(6f, 3f, 0.5f));
            Hearing.Emit(new Vector3(-30f, 0f, 45f), 0.4f);
            Host.Step(0.6f);
            Assert.Equal(MState.Roam, dog.State);
            // The second noise, just as quiet, is 15 m to the side with nothing in between.
            var noise = new Vector3(-45f, 0f, 30f);
            Hearing.Emit(noise, 0.4f);
            Host.Step(0.6f);
            // The distance is taken before the extra second, which must close it by more than 2 m.
            var d0 = Vector3.Distance(dog.transform.position, noise);
            Host.Step(1f);
            Assert.Equal(MState.Investigate, dog.State);
            Assert.True(Vector3.Distance(dog.transform.position, noise) < d0 - 2f);
            // Its steps sound as it goes (the one-shot source).
            var stepped = false;
            // Index 1 is the dog's second AudioSource. The loop waits up to 60 frames for it to
            // play.
            for (int f = 0; f < 60 && !stepped; f++) { Host.Step(Host.FrameTime); stepped = dog.GetComponents<AudioSource>()[1].isPlaying; }
            Assert.True(stepped);
        }

        [Fact]
        public void GiantSpotsChasesGrabsHoldsAndEatsThePlayer()
        {
            var player = World.Level();
            var giant = World.Spawn("giant", new Vector3(0f, 0f, 12f), 180f);
            var held = false;
            var seen = new List<MState>();
            // The loop stops when the giant is back in Roam after at least two recorded states, or
            // after 140 steps (7 s).
            for (int i = 0; i < 140 && (giant.State != MState.Roam || seen.Count < 2); i++)
            {
                Host.Step(0.05f);
                if (seen.LastOrDefault() != giant.State) seen.Add(giant.State);
                var hold = giant.Body.Slot("hold").position;
                // This counts as held only while the giant is in Kill, the player is ragdolled and
                // still alive, and the hip is within 0.5 m of the hold slot.
                held |= giant.State == MState.Kill && player.Ragdoll() && !player.data.dead
                        && Vector3.Distance(player.GetRig(BodypartType.Hip).position, hold) < 0.5f;
            }
            // Leading Roam entries are skipped, so the sequence is compared from Stalk onward.
            Assert.Equal(new[] { MState.Stalk, MState.Notice, MState.Chase, MState.Kill, MState.Roam }, seen.SkipWhile(s => s == MState.Roam));
            Assert.True(held);
            Assert.True(player.data.dead);
        }

        [Fact]
        public void GiantHearsAPlayerBehindAWallAndComesToLook()
        {
            var player = World.Level();
            // A 20 m wide, 10 m tall wall at z 5 stands between the player and the giant at z 12.
            World.Wall(new Vector3(0f, 5f, 5f), new Vector3(20f, 10f, 0.5f));
            var giant = World.Spawn("giant", new Vector3(0f, 0f, 12f), 180f);
            player.data.microphoneValue = 0.5f;
            Assert.True(World.Until(() => giant.State != MState.Roam, 8f));
            player.data.microphoneValue = 0f;
            // Because the giant only hears the player, it must investigate, not chase.
            Assert.Equal(MState.Investigate, giant.State);
        }

        [Fact]
        public void GiantSpawnSpotNeedsRoomAroundIt()
        {
            World.Level();
            var def = Plugin.Cache.Get("giant");
            // The slab spans x and z from -80 to -40 at 3 m high, so both candidates in the first
            // list are under it and no spot is found.
            World.Wall(new Vector3(-60f, 3f, -60f), new Vector3(40f, 0.5f, 40f));
            Assert.False(Monster.TallSpawnSpot(def, new List<Vector3> { new(-60f, 0f, -60f), new(-50f, 0f, -70f) }, out _));
            // The second list's first candidate is under the slab, so the open one at (60, 0, 60)
            // is returned.
            Assert.True(Monster.TallSpawnSpot(def, new List<Vector3> { new(-60f, 0f, -60f), new(60f, 0f, 60f) }, out var spot));
            Assert.Equal(new Vector3(60f, 0f, 60f), spot);
            // As tall but wider, beside a wall: the narrow body's answer is not reused.
            World.Wall(new Vector3(61f, 1.5f, 0f), new Vector3(0.5f, 3f, 4f));
            // The wall's near face is at x 60.75, 0.75 m from the point, so the call with 0.3 fits
            // and the call with 1 does not.
            Assert.True(Monster.FitsAt(new Vector3(60f, 0f, 0f), 2f, 0.3f));
            Assert.False(Monster.FitsAt(new Vector3(60f, 0f, 0f), 2f, 1f));
        }
    }
}
