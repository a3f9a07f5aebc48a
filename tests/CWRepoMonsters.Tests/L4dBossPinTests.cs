/*
 * Exercises the pinning monsters, the witch, the tank and the two secret bosses, run on the master
 * with the level's player. Second adds another player as actor 2. Most tests spawn a monster with
 * World.Spawn and then wait with World.Until for a state or health change within a time limit, so
 * a check fails on timeout instead of hanging. Pins is a shared singleton keyed by owner actor
 * number: MasterPin holds or drags a victim, MasterRelease frees it, ClipOf names the victim's
 * clip and IsPinned reports the state. Several checks read ContentRepo.log to see who was hit and
 * for how much.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CWRepoMonsters.Tests
{
    /// <summary>The L4D four and the tank, the two bosses, and pins, on the master.</summary>
    public class L4dBossPinTests
    {
        /// <summary>
        /// Adds a second player whose PhotonView owner actor number is 2, then places it facing
        /// forward. Pins and the tests refer to this player as actor 2.
        /// </summary>
        static Player Second(Vector3 at)
        {
            var go = new GameObject("P2");
            go.AddComponent<PhotonView>().OwnerActorNr = 2;
            var p = go.AddComponent<Player>();
            p.Teleport(at, Vector3.forward);
            return p;
        }

        /// <summary>
        /// Reads the whole log on every call, so a check sees every line written so far.
        /// </summary>
        static string Log() => File.ReadAllText(Path.Combine(Plugin.Dir, "ContentRepo.log"));

        [Theory]
        [InlineData("l4d_hunter", "pounced_fall", "pin_damage")]
        [InlineData("l4d_charger", "charger_pounded", "pound_damage")]
        [InlineData("l4d_smoker", "tongue_choke", "choke_damage")]
        public void PinnersCatchTheirVictimAndHurtItOverTime(string id, string clip, string damage)
        {
            var p = World.Level();
            var m = World.Spawn(id, new Vector3(0f, 0f, 5f), 180f);
            int actor = p.refs.view.OwnerActorNr;
            // Waits up to 9 s until the victim plays this pinner's own clip and has lost health.
            Assert.True(World.Until(() => Pins.Instance.ClipOf(actor) == clip && p.data.health < 100f, 9f));
            Assert.True(m.L4DHolding);
            // The smoker's tongue line shows while it holds its victim.
            if (id == "l4d_smoker") Assert.True(m.GetComponentInChildren<LineRenderer>().enabled);
            float before = p.data.health;
            Host.Step(2f);
            float lost = before - p.data.health;
            // Health lost over 2 s must be a whole multiple of the per-tick damage stat. With a
            // stat of 5, for example, losing 20 passes and losing 22 fails.
            Assert.True(lost > 0f && lost % m.Def.Stat(damage) == 0f, $"lost {lost}");
            // The victim leaves the game: the monster lets go and goes on.
            UnityEngine.Object.Destroy(p.gameObject);
            Assert.True(World.Until(() => m.State == MState.Roam, 3f));
        }

        [Fact]
        public void WitchSitsIsStartledStrikesThenLeaves()
        {
            var p = World.Level();
            var w = World.Spawn("l4d_witch", Vector3.zero, 180f);
            // A single 0.1 s step is enough for a freshly spawned witch to be sitting.
            Host.Step(0.1f);
            Assert.Equal(MState.Sit, w.State);
            Assert.True(World.Until(() => w.State == MState.Attack, 5f));
            // The witch's strike takes exactly Def.Damage from full health of 100.
            Assert.Equal(100f - w.Def.Damage, p.data.health);
            Assert.True(World.Until(() => w.State == MState.Flee, 3f));
            // w == null uses Unity's destroyed-object check, so this waits until the witch has
            // been removed.
            Assert.True(World.Until(() => w == null, 5f));
        }

        [Fact]
        public void WitchIsStartledByNoiseAndByLightFromAfar()
        {
            // Runs once with noise and once with light, rebuilding the level on each pass.
            foreach (bool light in new[] { false, true })
            {
                var p = World.Level();
                // The player stands 9 m away. Two seconds still in Sit show that presence alone at
                // this range does not startle her.
                p.Teleport(new Vector3(0f, 0.1f, -9f), Vector3.forward);
                var w = World.Spawn("l4d_witch", Vector3.zero, 180f);
                Host.Step(2f);
                Assert.Equal(MState.Sit, w.State);
                if (light)
                {
                    // A Flashlight with a child Light placed at the player's head and aimed at the
                    // witch's head slot.
                    var lamp = new GameObject("Flashlight").AddComponent<Flashlight>();
                    lamp.transform.SetParent(p.transform, false);
                    lamp.m_light = new GameObject("Light").AddComponent<Light>();
                    lamp.m_light.transform.SetParent(lamp.transform, false);
                    lamp.m_light.transform.position = p.HeadPosition();
                    lamp.m_light.transform.rotation = Quaternion.LookRotation(w.Body.Slot("head").position - p.HeadPosition());
                }
                else p.data.microphoneValue = 1f;
                Assert.True(World.Until(() => w.State == MState.Notice, 3f));
                // Reset so the next pass starts silent.
                p.data.microphoneValue = 0f;
            }
        }

        [Fact]
        public void TankThrowsARockThatHurtsThenPunches()
        {
            var p = World.Level();
            var m = World.Spawn("l4d_tank", new Vector3(0f, 0f, 8f), 180f);
            // Exactly one TankRock must exist before the rock's hit on the player is checked.
            Assert.True(World.Until(() => UnityEngine.Object.FindObjectsOfType<TankRock>().Length == 1, 6f));
            Assert.True(World.Until(() => p.data.health < 100f, 2f));
            // The first hit is the rock alone, leaving 100 minus rock_damage.
            Assert.Equal(100f - m.Def.Stat("rock_damage"), p.data.health);
            Assert.Contains($"Tank #{m.NetId}'s rock hits Player", Log());
            p.Teleport(new Vector3(0f, 0.1f, -3f), Vector3.forward);     // the rock threw it far: back in reach
            // After the punch, health is down by rock_damage plus Def.Damage. With values of 20
            // and 30, for example, 50 remains.
            Assert.True(World.Until(() => p.data.health < 100f - m.Def.Stat("rock_damage"), 8f));
            Assert.Equal(100f - m.Def.Stat("rock_damage") - m.Def.Damage, p.data.health);
            Assert.Contains($"Tank #{m.NetId} punches Player flying", Log());
        }

        [Fact]
        public void SecretOneWakesForTwoSwingsAndLeavesWhenAllAreAtTheBell()
        {
            var p = World.Level();
            p.Teleport(new Vector3(0f, 0.1f, -20f), Vector3.forward);
            var p2 = Second(new Vector3(2f, 0.1f, -20f));
            var m = World.Spawn("secret_1", new Vector3(0f, 0f, -8f), 180f);
            Host.Step(0.1f);
            // While the boss is hidden its capsule collider is off; once the chase begins the
            // collider is on.
            Assert.True(m.Hidden);
            Assert.False(m.GetComponent<CapsuleCollider>().enabled);
            Assert.True(World.Until(() => m.State == MState.Chase, 4f));
            Assert.True(m.GetComponent<CapsuleCollider>().enabled);
            Assert.True(World.Until(() => m.State == MState.Kill, 8f));
            // The Kill state must play attack2, and the logged hit is Def.Damage times 1.5, on
            // either player.
            Assert.Equal("attack2", m.Body.Current.Name);
            Assert.True(World.Until(() => m.State == MState.Chase, 2f));
            // The pattern ends with a newline, so a logged damage value with extra trailing digits
            // does not match.
            Assert.Matches($"Secret One #{m.NetId} hits (Player|P2) for {m.Def.Damage * 1.5f}\n", Log());
            // Once both players stand at z 2, the boss must switch to Flee within a second.
            p.Teleport(new Vector3(0f, 0.1f, 2f), Vector3.forward);
            p2.Teleport(new Vector3(2f, 0.1f, 2f), Vector3.forward);
            Assert.True(World.Until(() => m.State == MState.Flee, 1f));
        }

        [Fact]
        public void SecretTwoClawsReelsAndBurnsIsDazedByAThrowAndUsesItsFlame()
        {
            var p = World.Level();
            p.Teleport(new Vector3(0f, 0.1f, -20f), Vector3.forward);
            var p2 = Second(new Vector3(3f, 0.1f, -20f));
            var m = World.Spawn("secret_2", new Vector3(0f, 0f, -8f), 180f);
            // The first player, actor 1, is caught and dragged, then hung in place while losing
            // health.
            Assert.True(World.Until(() => m.State == MState.Latched, 6f));
            Assert.Equal("tongue_drag", Pins.Instance.ClipOf(1));
            Assert.True(World.Until(() => m.State == MState.Kill && p.data.health < 100f, 3f));
            Assert.Equal("tongue_hang", Pins.Instance.ClipOf(1));
            // ClawWeakSpot gives the world point to hit. A gravity-free rigidbody with a Pickup is
            // placed 0.3 m short of that point along z.
            Assert.True(m.ClawWeakSpot(out var spot, out _));
            var item = new GameObject("Thrown").AddComponent<Rigidbody>();
            item.useGravity = false;
            item.gameObject.AddComponent<Pickup>();
            item.position = spot - Vector3.forward * 0.3f;
            // The item waits half a second before it is sent at 4 m/s toward the spot.
            Host.Step(0.5f);
            item.linearVelocity = Vector3.forward * 4f;
            Assert.True(World.Until(() => m.State == MState.Dazed, 1f));
            // The daze must also release the pinned player.
            Assert.False(Pins.Instance.IsPinned(1));
            // Summing both players' health catches a flame hit on either one; the sum must drop by
            // at least flame_damage.
            float hp = p.data.health + p2.data.health;
            Assert.True(World.Until(() => m.State == MState.Spool, 6f));
            Assert.True(World.Until(() => p.data.health + p2.data.health <= hp - m.Def.Stat("flame_damage"), 1f));
            // A free player in reach is swung at, not burned.
            Assert.True(World.Until(() => m.State == MState.Chase, 4f));
            // Only log text after this mark is searched, so an earlier hit on P2 cannot satisfy
            // the check.
            int mark = Log().Length;
            // P2 is placed 2 m in front of the boss, facing it.
            p2.Teleport(m.transform.position + m.transform.forward * 2f, -m.transform.forward);
            Assert.True(World.Until(() => Log().Substring(mark).Contains($"#{m.NetId} hits P2"), 2f));
        }

        [Fact]
        public void BossWakesForOneNearPlayerOnlyAfterTheWait()
        {
            var p = World.Level();
            p.Teleport(new Vector3(0f, 0.1f, -20f), Vector3.forward);
            // The second player stands far away, so only the first is near the boss.
            Second(new Vector3(60f, 0.1f, -60f));
            var m = World.Spawn("secret_1", new Vector3(0f, 0f, -8f), 180f);
            // One second short of wake_after the boss must still be asleep, and it must posture
            // within the next 1.5 s.
            Host.Step(m.Def.Stat("wake_after") - 1f);
            Assert.Equal(MState.Sleep, m.State);
            Assert.True(World.Until(() => m.State == MState.Posture, 1.5f));
        }

        [Fact]
        public void PinHoldsOrDragsAVictimThatCannotMoveAndReleaseStandsItUp()
        {
            var p = World.Level();
            var w = World.Spawn("l4d_witch", new Vector3(0f, 0f, 12f), 180f);
            var t = Target.All().First(x => x.Player == p);
            var from = t.Ground;
            var torso = p.GetRig(BodypartType.Torso);
            // A held pin one metre in front of the witch. It locks movement, makes the torso
            // kinematic below 0.8 m, and pressing jump must not lift the player.
            Pins.Instance.MasterPin(t, w, "pounced", "", Pins.Mode.Held, Vector3.forward, 180f);
            Host.Step(0.1f);
            Assert.True(p.HasLockedMovement());
            Assert.True(torso.isKinematic && torso.position.y < 0.8f);
            Assert.True(Vector3.Distance(torso.position, w.transform.TransformPoint(Vector3.forward)) < 1.5f);
            float y = p.transform.position.y;
            p.input.jumpWasPressed = true;
            Host.Step(0.2f);
            Assert.True(p.transform.position.y < y + 0.05f);
            // Switches to a drag starting from the recorded ground point, with a last argument of
            // 3. After one second the torso must be 10 to 13.5 m from the witch along z.
            Pins.Instance.MasterPin(t, w, "tongue_drag", "", Pins.Mode.Drag, Vector3.forward, 180f, from, 3f);
            Host.Step(1f);
            Assert.InRange(w.transform.position.z - torso.position.z, 10f, 13.5f);
            // Release must clear the pin and the movement lock, and must hand the torso back to
            // physics above 1.2 m.
            Pins.Instance.MasterRelease(p.refs.view.OwnerActorNr);
            Assert.False(Pins.Instance.IsPinned(p.refs.view.OwnerActorNr));
            Assert.False(p.HasLockedMovement());
            Assert.True(!torso.isKinematic && torso.position.y > 1.2f);
            var dragged = torso.position;
            Host.Step(0.1f);
            Assert.Equal(dragged.z, p.transform.position.z, 1);    // it stands where it was dragged
        }

        [Fact]
        public void AnotherPlayerShovesTheMonsterOffOrTheVictimFree()
        {
            // The first pass shoves the monster off through its ShoveOff child; the second frees
            // the victim through the single ShoveFree in the scene.
            foreach (bool free in new[] { false, true })
            {
                var p = World.Level();
                Second(new Vector3(0f, 0.1f, 2f));
                var m = World.Spawn("l4d_hunter", new Vector3(0f, 0f, 8f), 180f);
                // The hunter must latch onto actor 2, the added player, within 4 s.
                Assert.True(World.Until(() => Pins.Instance.IsPinned(2) && m.State == MState.Latched, 4f));
                Interactable shove = free ? UnityEngine.Object.FindObjectsOfType<ShoveFree>().Single() : m.GetComponentInChildren<ShoveOff>();
                Assert.True(shove.IsValid(p));
                shove.Interact(p);
                Assert.False(Pins.Instance.IsPinned(2));
                Assert.Equal(MState.Dazed, m.State);
                // The shover's own movement is locked right after the shove and free again within
                // 0.6 s.
                Assert.True(p.HasLockedMovement());
                Host.Step(0.6f);
                Assert.False(p.HasLockedMovement());
            }
        }
    }
}
