/*
 * Holds the definition data for monsters, items, AI tuning and world settings as plain public
 * fields, many of them with defaults that stand until something assigns them. A few members read
 * over that data: MonsterDef.ClipFor turns state names into animation clips through two
 * dictionaries, Stat reads a JSON stats object with a fallback, and Sound picks a random clip from
 * a named pool. WorldDef reads named sections of one raw JSON object on each access and gives
 * static helpers that turn JSON tokens into vectors and colours.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CWRepoMonsters
{
    /// <summary>
    /// One node of a model hierarchy: its name, integer parent and follow values, local position,
    /// rotation and scale, optional mesh and material names, a collider flag and integer bone
    /// entries.
    /// </summary>
    public class NodeDef
    {
        public string Name;
        public int Parent;
        public bool Active;
        public int Follow = -1;
        public Vector3 P;
        public Quaternion R;
        public Vector3 S;
        public string Mesh;
        public string[] Mats;
        public bool Collider;
        public int[] Bones;
    }

    public class ClipData
    {
        public string Name;
        public float Length;
        public float Fps;
        public bool Loop;
        public int Frames;
        public List<ClipTrack> Tracks = new List<ClipTrack>();
    }
    public class ClipTrack
    {
        public int Node;
        public char Kind; // p s e r q a
        public float[] Values;
        /// <summary>
        /// Number of floats per sample for the track's kind: 4 for 'r', 1 for 'a', and 3 for every
        /// other kind, 'q' included.
        /// </summary>
        public int Width => Kind == 'r' ? 4 : Kind == 'a' ? 1 : 3;
    }

    public class MonsterDef
    {
        public int Index;
        public string Id, Name, Behaviour;
        public List<NodeDef> Nodes;
        public Dictionary<string, string[]> Poses; // state -> clip names
        /// <summary>
        /// Separate from Poses: Poses maps a state to several clip names, while ClipFor only reads
        /// this one-name-per-state map.
        /// </summary>
        public Dictionary<string, string> ClipForState = new Dictionary<string, string>(); // state -> clip
        public Dictionary<string, string> Rig;
        public Dictionary<string, ClipData> Clips = new Dictionary<string, ClipData>();
        /// <summary>
        /// Node name, axis and angle in degrees of each turn that sets up a body's rest pose.
        /// </summary>
        public List<(string Node, Vector3 Axis, float Angle)> RestPose = new List<(string, Vector3, float)>();
        public Dictionary<string, AudioClip[]> Sounds = new Dictionary<string, AudioClip[]>();
        public float RoamPauseMin = -1f, RoamPauseMax = -1f;
        public string[] Comments;
        public float WalkSpeed, ChaseSpeed, HearRange, SeeRange, AttackRange;
        public float Windup, Cooldown, Damage, Knockback;
        public float Height, Radius;
        public float ContentValue;
        public bool PerTargetCooldown;
        public float Recover, Ragdoll, FleeTime, ReengageDelay;
        public float SoftNoise, LoudNoise, ShootRange, BumpRange;
        public float InvestigateTime, InvestigateRadius;
        public float GunGain = 1f;
        public bool TumblesOnStairs;
        public bool BlindWalk;
        public float StalkSpeed;
        public string SpawnWith;
        public List<string> RagdollNodes = new List<string>();
        public List<(string root, string mid, string tip, string target, string hint)> Ik = new List<(string root, string mid, string tip, string target, string hint)>();
        public HashSet<int> IkReach = new HashSet<int>();
        public HashSet<int> IkExact = new HashSet<int>();
        public string RagdollMode = "jointed";
        public bool LightCounter;
        public float RestAfterHit, NoticeTime = 0.7f, StalkDistance = 3.5f, KillWindow, LeaveAfter = 10f;
        public float FaceAngle = 14f;
        public float DespawnAfter = 60f;
        public float SearchRadius = 30f, ThrowRange = 9f, ThrowSpeed = 13f;
        public int GnomesMin = 3, GnomesMax = 5;
        public bool LeaveAfterKill;
        public float HopHeight = 0.45f, HopDistance = 1.6f, HopAir = 0.45f, HopRest = 0.35f;
        public float Scale = 1f;
        public float DazeMin = 2f, DazeMax = 5f;
        public float LightAngle = 25f, LightRange = 14f, LostSightCalm = 1.5f;
        public float LookAngle = 40f;
        public float MoveLimit = 12f;
        public float CooldownTime = 4f;
        public float StepVolume = 0.5f, StepRange;
        public string[] CocoonComments = new string[0];
        public Dictionary<string, string> ExtraMats = new Dictionary<string, string>();
        public Dictionary<string, string> ExtraMeshes = new Dictionary<string, string>();
        public LegsDef Legs;
        public JObject Eyes;
        public JObject Stats;
        public bool HasClips => Clips.Count > 0;
        /// <summary>
        /// Tries the states in the order given and returns the first one whose mapped clip name is
        /// also a key in Clips. For example, ClipFor("chase", "walk") with only "walk" mapped
        /// returns the walk clip. It returns null when no state matches or no states are passed.
        /// </summary>
        public ClipData ClipFor(params string[] states)
        {
            foreach (var s in states)
                if (ClipForState.TryGetValue(s, out var n) && Clips.TryGetValue(n, out var c)) return c;
            return null;
        }
        /// <summary>
        /// With the defaults (RagdollMode "jointed" and no ragdoll nodes) this is false; either
        /// "rigid" mode or at least one named ragdoll node makes it true.
        /// </summary>
        public bool Tumbles => RagdollMode == "rigid" || RagdollNodes.Count > 0;
        /// <summary>
        /// If Stats is null, or the key is absent so the token is null, the float? cast yields null
        /// and the fallback is returned.
        /// </summary>
        public float Stat(string key, float fallback = 0f) => ((float?)Stats?[key]) ?? fallback;
        public float NestRadius = 7f, WebWidth = 2.6f, WebHeight = 1.7f, Leash = 14f, ClimbHeight = 2.2f;
        public float SpoolTime = 3.5f, CocoonValue = 180f;
        public int WebsCount = 5;
        public float AngryTime = 15f, FlyHeight = 0.9f, WebSlow = 0.35f, WebSlowTime = 3f, LatchTime = 10f;
        public float CeilingMin = 2.2f, CeilingMax = 7f;
        public float MaxSpeed = 13f, Accelerate = 2.5f, TurnAngle = 35f;
        /// <summary>
        /// Returns null for an unknown key or an empty pool. Otherwise it returns a uniformly
        /// random element, because the int overload of Random.Range excludes its upper bound and
        /// gives an index from 0 to Length-1.
        /// </summary>
        public AudioClip Sound(string key)
        {
            if (!Sounds.TryGetValue(key, out var pool) || pool.Length == 0) return null;
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }
    }

    /// <summary>
    /// Pairs each foot node name with a target name, along with the distance, time and height that
    /// tune each step.
    /// </summary>
    public class LegsDef
    {
        public List<(string Node, string Target)> Feet = new List<(string, string)>();
        public float StepDistance = 0.45f, StepTime = 0.12f, StepHeight = 0.25f;
    }

    /// <summary>
    /// Default AI timings and ranges; the paired Min and Max fields bound a range.
    /// </summary>
    public class AiDef
    {
        public float LoseSightMin = 10f, LoseSightMax = 30f;
        public float SearchRadius = 5f;
        public float RoamMin = 6f, RoamMax = 35f;
        public float PauseMin = 2f, PauseMax = 6f;
        public float LookAround = 70f;
        public float StuckSeconds = 3f;
    }

    public class ItemDef
    {
        public int Index;
        public string Id, Name;
        public string PersistentId;
        public string BaseArtifact;
        public string BodyMaterialKey;
        public Color[] BodyColors;
        public List<NodeDef> Nodes;
        public float Scale, ContentValue, Mass, Rarity;
        public int BudgetCost;
        public int SpawnMin, SpawnMax;
        public Vector3 ColliderCenter, ColliderSize;
        public Vector2 IdleEvery;
        public AudioClip[] IdleSounds, DeathSounds;
        public bool FieldButton = true;
        public float ShatterSpeed;
        public string[] Comments;
    }

    public class WorldDef
    {
        /// <summary>
        /// Parsed world JSON; the section properties below cast Raw's entries to JObject each time
        /// they are read.
        /// </summary>
        public JObject Raw;
        public JObject Field => (JObject)Raw["field"];
        public JObject Button => (JObject)Raw["dive_bell_button"];
        public string[] OldWorldScenes;
        public JObject OldWorld => (JObject)Raw["old_world"];
        public JObject Network => (JObject)Raw["network"];
        /// <summary>
        /// Reads the first three entries of a JSON array as x, y and z.
        /// </summary>
        public static Vector3 V3(JToken t) => new Vector3((float)t[0], (float)t[1], (float)t[2]);
        /// <summary>
        /// Parses an HTML-style colour string such as "#RRGGBB"; the parse result is discarded and
        /// c is returned as the call left it.
        /// </summary>
        public static Color Col(JToken t) { ColorUtility.TryParseHtmlString((string)t, out var c); return c; }
    }
}
