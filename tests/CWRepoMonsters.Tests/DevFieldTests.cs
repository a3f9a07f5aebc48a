/*
 * Checks the developer test field, which the plug-in builds only while the flag file testfield.txt
 * sits in Plugin.Dir. Each test rebuilds the level through World.Level before acting. Buttons are
 * found by their label and pressed as the level's player. Host.Step then advances simulated time
 * so teleports, spawns and respawns can take effect before the asserts. The flag file is shared
 * between tests, so the test that writes it deletes it in a finally block, and the test that needs
 * it absent deletes it first.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CWRepoMonsters.Tests
{
    /// <summary>The dev field while testfield.txt stands beside the plug-in, its buttons and the test player.</summary>
    public class DevFieldTests
    {
        /// <summary>
        /// The flag file's path; both tests that touch the file go through this one property.
        /// </summary>
        static string Flag => Path.Combine(Plugin.Dir, "testfield.txt");

        /// <summary>
        /// Single throws unless exactly one DevButton carries the label, so a missing or duplicated
        /// button fails here instead of pressing the wrong one.
        /// </summary>
        static void Press(string label, Player p) =>
            Object.FindObjectsOfType<DevButton>().Single(b => b.Label == label).Interact(p);

        [Fact]
        public void BedroomButtonLeadsToTheFieldWhoseButtonsSpawnClearAndGoBack()
        {
            // The level is loaded once before the flag exists. It is loaded again, with the
            // bedroom scene name from the cached world config, after the flag is written.
            World.Level();
            File.WriteAllText(Flag, "");
            try
            {
                var player = World.Level((string)Plugin.Cache.World.Button["bedroom"]["scene"]);
                // Seeds Unity's random generator so random draws after this point repeat on every
                // run.
                Random.InitState(1);
                var home = player.transform.position;
                Press("Test Field", player);
                Host.Step(1f);
                // After one simulated second the player must stand within 0.1 of the field's fixed
                // point (3000, -60, 2976).
                Assert.True(Vector3.Distance(player.transform.position, new Vector3(3000, -60, 2976)) < 0.1f);
                Press("Spawn Secret 1", player);
                Press("Spawn Secret 2", player);
                Press("Spawn Test Player", player);
                var net = MonsterNet.Instance;
                // Assert.Single checks that one press made exactly one test player and also
                // returns it.
                var dummy = Assert.Single(net.Dummies.Values);
                var start = dummy.transform.position;
                Host.Step(4f);
                Assert.Equal(new[] { "secret_1", "secret_2" }, net.Monsters.Values.Select(m => m.Def.Id).OrderBy(i => i));
                // Four seconds of stepping must move the test player more than half a metre from
                // where it spawned.
                Assert.True(Vector3.Distance(start, dummy.transform.position) > 0.5f);
                // Clearing removes monsters and test players alike, so both collections must be
                // empty afterwards.
                Press("Clear monsters", player);
                Assert.Empty(net.Monsters);
                Assert.Empty(net.Dummies);
                Press("Go back", player);
                // Going back returns the player to where it stood before the field, raised by 0.2
                // on the y axis.
                Assert.True(Vector3.Distance(player.transform.position, home + Vector3.up * 0.2f) < 0.01f);
            }
            finally { File.Delete(Flag); }
        }

        [Fact]
        public void WithoutTheFileNothingIsBuilt()
        {
            // Deletes the flag first in case it is present, so the level loads with the field off.
            File.Delete(Flag);
            World.Level();
            Assert.Empty(Object.FindObjectsOfType<DevButton>());
            Assert.Null(GameObject.Find("CWRM Dev Field"));
        }

        [Fact]
        public void TestPlayersStopAtEight()
        {
            World.Level();
            // Nine requests at distinct x positions: the ninth must be refused, so the count stays
            // at eight.
            for (int i = 0; i < 9; i++) MonsterNet.Instance.RequestDummy(new Vector3(i, 0, 10), 0);
            Assert.Equal(8, MonsterNet.Instance.Dummies.Count);
        }

        [Fact]
        public void TestPlayerIsKnockedDiesAndRespawnsAtHome()
        {
            World.Level();
            // Spawned directly through the master call rather than the request path used in the
            // test above.
            var d = MonsterNet.Instance.MasterSpawnDummy(new Vector3(0, 0, 10), 0);
            var t = Target.All().Single(x => x.Dummy == d);
            // A 60-point hit knocks the dummy down, and its label then reads 40 HP of 100.
            t.Hit(60, Vector3.zero, 2.5f);
            Assert.True(d.Knocked);
            Assert.Equal("Test Player  40 HP", d.GetComponentInChildren<TextMesh>().text);
            // A further 50 exceeds the remaining 40, so the dummy dies and drops out of
            // Target.All.
            t.Hit(50, Vector3.zero);
            Assert.True(d.Dead);
            Assert.DoesNotContain(Target.All(), x => x.Dummy == d);
            // Stepping to 0.2 s short of the configured respawn_seconds, then 0.4 s more, brackets
            // the respawn. The dummy must still be dead at the first point and back at full health
            // at its spawn point at the second.
            Host.Step((float)Plugin.Cache.World.Field["test_player"]["respawn_seconds"] - 0.2f);
            Assert.True(d.Dead);
            Host.Step(0.4f);
            Assert.False(d.Dead);
            Assert.Equal(100, d.Health);
            Assert.True(Vector3.Distance(d.transform.position, new Vector3(0, 0, 10)) < 0.01f);
        }
    }
}
