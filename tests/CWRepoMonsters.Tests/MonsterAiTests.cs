/*
 * Tests the shared monster AI: state sequences, hearing, sight through walls, per-target cooldown,
 * and reactions to a flashlight and a gaze. It also tests the MonsterBody built from the cache,
 * with its clips, procedural walk, foot IK and ragdoll. Each test builds a level with World.Level,
 * spawns monsters by cache id, and drives time with Host.Step or waits on World.Until. Body parts
 * are found either by transform path or by named slot.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CWRepoMonsters.Tests
{
    /// <summary>The generic monster AI, hearing and the monster body, on the level's player.</summary>
    public class MonsterAiTests
    {
        [Theory]
        [InlineData("husk", "Roam Notice Chase Windup Attack Recover Flee")]   // runner: lunges, hits and runs
        [InlineData("tumbler", "Roam Notice Windup Attack Recover Roam")]      // tumbler: leaps from where it noticed
        public void MonsterNoticesAttacksAndKillsThePlayer(string id, string states)
        {
            var p = World.Level();
            // Health is set to exactly one hit's damage, so the first attack that lands kills.
            p.data.health = Plugin.Cache.Get(id).Damage;
            var m = World.Spawn(id, new Vector3(0f, 0f, 4f), 180f);
            // Expected names are parsed into MState values. For husk, seven states are expected,
            // starting from the spawn state.
            var want = states.Split(' ').Select(Enum.Parse<MState>).ToList();
            var seen = new System.Collections.Generic.List<MState> { m.State };
            // Only changes are appended, so lingering in one state adds a single entry. The result
            // of World.Until is ignored; a short run is reported by the Assert.Equal below.
            World.Until(() => { if (m.State != seen[^1]) seen.Add(m.State); return seen.Count >= want.Count; }, 8f);
            Assert.Equal(want, seen);
            Assert.True(p.data.dead);
        }

        [Fact]
        public void HunterHearsAnImpactAndATalkerAndShoots()
        {
            var p = World.Level();
            var m = World.Spawn("hunter", new Vector3(0f, 0f, 5f), 180f);
            Host.Step(1.2f);
            Assert.Equal(MState.Roam, m.State);                     // a still, silent player is not heard
            var rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rock.AddComponent<Rigidbody>();
            rock.AddComponent<PhysicsSound>();
            // A cube with a PhysicsSound is dropped from 3 m beside the hunter's line, and the
            // hunter must go to investigate.
            rock.transform.position = new Vector3(8f, 3f, 5f);
            Assert.True(World.Until(() => m.State == MState.Investigate, 2f));
            Host.Step(1f);
            Assert.True(m.transform.position.x > 0.5f);             // walks to the spot
            // The error count is taken here and compared after Recover, so skipping the missing
            // reload sound must log no error.
            int errors = Host.Errors.Count;
            // Full microphone level makes the player audible, drawing a windup; the level is reset
            // to silent right after.
            p.data.microphoneValue = 1f;
            Assert.True(World.Until(() => m.State == MState.Windup, 2f));
            p.data.microphoneValue = 0f;
            Assert.True(m.Body.transform.Find("Root/Body/ArmR/GunTip/Flash").gameObject.activeSelf);  // aim pose
            Assert.True(World.Until(() => p.data.health < 100f, 1f));
            // The reload sound's file is missing: warned at load, skipped in Recover.
            Assert.True(World.Until(() => m.State == MState.Investigate, 2f));
            Assert.Null(m.Def.Sound("reload"));
            Assert.Contains("missing sound hunter_reload.wav", File.ReadAllText(Path.Combine(Plugin.Dir, "ContentRepo.log")));
            Assert.Equal(errors, Host.Errors.Count);
            p.input.movementInput = Vector2.right;                  // walking sideways is heard too
            Host.Step(0.3f);
            Assert.True(Target.All().First(t => t.Player == p).Noise > 0f);
        }

        [Fact]
        public void BodyIsBuiltFromTheCacheAndAnimates()
        {
            World.Level();
            var husk = World.Spawn("husk", new Vector3(-40f, 0f, 40f));
            var b = husk.Body;
            // The body mesh must have 8 vertices, and the head slot must hold two Eye renderers.
            Assert.Equal(8, b.transform.Find("Root/Body").GetComponent<MeshFilter>().sharedMesh.vertices.Length);
            Assert.Equal(2, b.Slot("head").GetComponentsInChildren<MeshRenderer>().Count(r => r.name == "Eye"));
            Assert.Same(husk.Def.Clips["idle"], b.Current);
            var foot = b.transform.Find("Root/FootTargetL");
            var start = foot.position;
            // Both monsters walk 10 m toward -z, so 1.5 s shows the husk's walk clip and the
            // hunter's clip-less walk together.
            husk.DebugWalkTo(new Vector3(-40f, 0f, 30f));
            var hunter = World.Spawn("hunter", new Vector3(-30f, 0f, 40f));
            hunter.DebugWalkTo(new Vector3(-30f, 0f, 30f));
            Host.Step(1.5f);
            Assert.Same(husk.Def.Clips["walk"], b.Current);
            Assert.True(Vector3.Distance(start, foot.position) > 0.5f);                  // the feet stepped
            Assert.True(Vector3.Distance(b.transform.Find("Root/Body/LegL/KneeL/FootL").position, foot.position) < 0.05f);  // IK
            Assert.True(husk.GetComponents<AudioSource>()[1].isPlaying);                // step sound
            // No clips: the procedural walk swings the legs; the idle pose hides the muzzle flash.
            Assert.True(Quaternion.Angle(Quaternion.identity, hunter.Body.Slot("leg_l").localRotation) > 1f);
            Assert.False(hunter.Body.Slot("gun_tip").Find("Flash").gameObject.activeSelf);
        }

        [Theory]
        [InlineData("stalker")]   // jointed ragdoll
        [InlineData("tumbler")]   // rigid ragdoll
        public void WalkingOffAnEdgeTumblesAsARagdollAndGetsUp(string id)
        {
            World.Level();
            // A 4 x 1 x 4 block whose top is at y 1; walking 8 m along z takes the monster off its
            // edge.
            World.Wall(new Vector3(60f, 0.5f, 0f), new Vector3(4f, 1f, 4f));
            var m = World.Spawn(id, new Vector3(60f, 1f, 0f));
            m.DebugWalkTo(new Vector3(60f, 0f, 8f));
            Assert.True(World.Until(() => m.State == MState.Tumble, 4f));
            Assert.True(m.Body.Ragdoll.Active);
            // While in ragdoll the body is unparented; getting up re-parents it to the monster,
            // which must end near the ground below y 0.1.
            Assert.Null(m.Body.transform.parent);
            Assert.True(World.Until(() => m.State == MState.GetUp, 8f));
            Assert.False(m.Body.Ragdoll.Active);
            Assert.Same(m.transform, m.Body.transform.parent);
            Assert.True(m.transform.position.y < 0.1f);
            // Despawned mid-tumble, its body goes with it.
            var other = World.Spawn(id, new Vector3(60f, 1f, 0f));
            other.DebugWalkTo(new Vector3(60f, 0f, -8f));
            Assert.True(World.Until(() => other.State == MState.Tumble, 4f));
            var body = other.Body;
            MonsterNet.Instance.MasterDespawn(other.NetId);
            Host.Step(0.1f);
            // Unity's null check shows the unparented body was destroyed along with its despawned
            // monster.
            Assert.True(body == null);
            // A body with no parent falls whole too, its capsule on the body's own origin.
            var loose = MonsterBody.Build(m.Def, null);
            loose.Ragdoll.EnterRigid(Vector3.forward, 2.5f, 7f, null);
            Assert.Equal(m.Def.Height * 0.5f, loose.GetComponent<CapsuleCollider>().center.y, 3);
        }

        [Fact]
        public void WallsBlockSightAndALostTargetIsSearchedFor()
        {
            var p = World.Level();
            // An 8 x 3 wall stands between the player and the husk. Two seconds in Roam show it
            // blocks sight, and removing it must bring a chase within 2 s.
            var wall = World.Wall(new Vector3(0f, 1.5f, 2f), new Vector3(8f, 3f, 0.3f));
            var m = World.Spawn("husk", new Vector3(0f, 0f, 6f), 180f);
            Host.Step(2f);
            Assert.Equal(MState.Roam, m.State);
            UnityEngine.Object.Destroy(wall);
            Assert.True(World.Until(() => m.State == MState.Chase, 2f));
            p.Teleport(new Vector3(0f, 0f, -40f), Vector3.forward);  // out of sight range
            Host.Step(4f);
            Assert.Equal(MState.Chase, m.State);
            // With the player out of range, the husk stays in Chase, remains within SearchRadius
            // plus one metre of (0, 0, -3), and deals no damage.
            Assert.True(Vector3.Distance(m.transform.position, new Vector3(0f, 0f, -3f)) < Plugin.Cache.Ai.SearchRadius + 1f);
            Assert.Equal(100f, p.data.health);
        }

        [Fact]
        public void PerTargetCooldownHoldsOffTheHitTarget()
        {
            var p = World.Level();
            World.Spawn("floater", new Vector3(0f, 0f, 3f), 180f);
            // The first hit takes 10 of 100. After 1.2 s more, health must still be 90, then drop
            // again within 3 s.
            Assert.True(World.Until(() => p.data.health < 100f, 5f));
            Host.Step(1.2f);
            Assert.Equal(90f, p.data.health);                        // holds off for its cooldown
            Assert.True(World.Until(() => p.data.health < 90f, 3f));
        }

        [Fact]
        public void StalkerIsDazedByAFlashlightAndEnragedByAGaze()
        {
            var p = World.Level();
            // Looking backwards means the stalker is not seen, so it must stay in Stalk.
            p.data.lookDirection = Vector3.back;
            var m = World.Spawn("stalker", new Vector3(0f, 0f, 6f), 180f);
            Assert.True(World.Until(() => m.State == MState.Stalk, 3f));
            Host.Step(2f);
            Assert.Equal(MState.Stalk, m.State);                     // keeps its distance unseen
            var head = m.Body.Slot("head");
            var light = new GameObject("Torch").AddComponent<Light>();
            // The Flashlight's m_light is its own Light, aimed from the player's head at the
            // stalker's head slot.
            light.gameObject.AddComponent<Flashlight>().m_light = light;
            light.transform.SetPositionAndRotation(p.HeadPosition(), Quaternion.LookRotation(head.position - p.HeadPosition()));
            Assert.True(World.Until(() => m.State == MState.Dazed, 1f));
            // Removing the light must end the daze and lead to Flee.
            UnityEngine.Object.Destroy(light.gameObject);
            Assert.True(World.Until(() => m.State == MState.Flee, 1f));
            // The look direction is re-aimed at the moving head on every check, so the gaze is
            // kept up until the stalker hurts the player.
            Assert.True(World.Until(() => { p.data.lookDirection = head.position - p.HeadPosition(); return p.data.health < 100f; }, 5f));
            p.data.lookDirection = Vector3.forward;
        }
    }
}
