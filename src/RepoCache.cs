/*
 * Loads a cache folder of converted data into plain definition objects, then turns its stored
 * meshes, textures, materials and sounds into Unity objects on demand. Load parses manifest.json
 * and materials.json and builds monster, item, prop and hat definitions, using per-field fallbacks
 * where a key is optional. Node lists come from each rig.json through ReadNodes, and every
 * referenced sound is loaded up front. BuildNodes later turns a node list into a GameObject
 * hierarchy, pulling meshes from GetMesh and materials from GetMaterial. Both keep per-key caches,
 * so repeated builds share one Unity object per key. Load is the only place that sets the folder
 * path that every other disk lookup joins onto.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;

namespace CWRepoMonsters
{
    /// <summary>Everything converted from the R.E.P.O. install, loaded lazily from repo_cache/.</summary>
    public class RepoCache
    {
        /// <summary>
        /// Set by Load from the manifest's world object; OldWorldScenes is copied out of it as a
        /// string array straight after.
        /// </summary>
        public WorldDef World;
        /// <summary>
        /// Kept in manifest order, so each MonsterDef.Index equals its position in this list.
        /// </summary>
        public List<MonsterDef> Monsters = new List<MonsterDef>();
        /// <summary>
        /// Kept in manifest order, with each ItemDef.Index equal to its position here.
        /// </summary>
        public List<ItemDef> Items = new List<ItemDef>();
        /// <summary>
        /// Keeps this default-constructed AiDef when the manifest has no ai object.
        /// </summary>
        public AiDef Ai = new AiDef();

        /// <summary>
        /// Parsed meshes by key, filled by GetMesh, so each mesh file is read from disk only once.
        /// </summary>
        readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Loaded textures by key; missing files are never stored, so each request for one checks
        /// the disk and warns again.
        /// </summary>
        readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
        readonly Dictionary<string, Material> _standIns = new Dictionary<string, Material>();
        /// <summary>
        /// Floats RebuildCwMaterial writes onto every rebuilt material before that material's own
        /// floats from materials.json, so per-material values win; keys the shader lacks are
        /// skipped.
        /// </summary>
        static readonly Dictionary<string, float> MonsterDefaults = new Dictionary<string, float>
        {
            {"_Ambient", 0.01f}, {"_BigVarianceFactor", 0.316f}, {"_BigVarianceScale", 0.35f},
            {"_DetailScale", 1f}, {"_DetailVariance", 0.613f}, {"_LightStepMax", 4.81f},
            {"_LightStepMin", 0f}, {"_TextureLightInflu", 0.617f}, {"_Triplanar", 0f},
            {"_UVScale", 1f}, {"_VarianceScale", 7f}, {"_VertexColorFactor", 1f}, {"_Emis", 1f},
        };

        /// <summary>
        /// Contents of materials.json keyed by material key; an absent key yields null through the
        /// JObject indexer, which GetMaterial treats as having no definition.
        /// </summary>
        JObject _materialDefs;
        /// <summary>
        /// Lit shader cached by LitShader once found; it stays null, and is searched for again,
        /// while none is found.
        /// </summary>
        Shader _lit;

        public static RepoCache Load(string dir)
        {
            // _dir is set first because LoadWav, LoadProps and every later mesh, texture and
            // material lookup join their paths onto it.
            var c = new RepoCache { _dir = dir };
            // Only the manifest is checked up front; materials.json and each rig.json are read
            // directly, so a missing one surfaces as a file exception out of Load.
            if (!File.Exists(Path.Combine(dir, "manifest.json")))
                throw new Exception("repo_cache missing - run install.ps1 (it converts the monsters from your R.E.P.O. install)");
            var root = JObject.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json")));
            c._materialDefs = JObject.Parse(File.ReadAllText(Path.Combine(dir, "materials.json")));

            c.World = new WorldDef { Raw = (JObject)root["world"] };
            // World.OldWorld must hold a scenes array here; each entry is cast to a string.
            c.World.OldWorldScenes = c.World.OldWorld["scenes"].Select(t => (string)t).ToArray();
            // The ai block is optional, but when present all nine of its keys are cast without a
            // fallback and must exist.
            if (root["ai"] is JObject ai) c.Ai = new AiDef
            {
                LoseSightMin = (float)ai["lose_sight_min"], LoseSightMax = (float)ai["lose_sight_max"],
                SearchRadius = (float)ai["search_radius"], RoamMin = (float)ai["roam_min_distance"],
                RoamMax = (float)ai["roam_max_distance"], PauseMin = (float)ai["roam_pause_min"],
                PauseMax = (float)ai["roam_pause_max"], LookAround = (float)ai["look_around_degrees"],
                StuckSeconds = (float)ai["stuck_seconds"],
            };
            // Running counter that gives each monster its manifest position as Index.
            int idx = 0;
            foreach (var m in root["monsters"])
            {
                // Stats cast to plain float or bool are required; those cast to a nullable type
                // take the value after ?? when missing, and the whole object is also kept as Stats
                // for keys not read here.
                var st = (JObject)m["stats"];
                // Poses, rig, comments and sounds must be present in every entry, while
                // cocoon_comments, spawn_with and eyes may be absent; a missing notice_time falls
                // back to 0.1 for behaviour "hunter" and 0.7 for anything else.
                var def = new MonsterDef
                {
                    Index = idx++, Id = (string)m["id"], Name = (string)m["name"],
                    Behaviour = (string)m["behaviour"],
                    Poses = ((JObject)m["poses"]).Properties()
                        .ToDictionary(p => p.Name, p => p.Value.Select(x => (string)x).ToArray()),
                    Rig = ((JObject)m["rig"]).Properties().ToDictionary(p => p.Name, p => (string)p.Value),
                    // comments prefixed with b64: hold base64-encoded UTF-8 text
                    Comments = m["comments"].Select(x => (string)x)
                        .Select(pk => pk.StartsWith("b64:")
                            ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(pk.Substring(4)))
                            : pk).ToArray(),
                    WalkSpeed = (float)st["walk_speed"], ChaseSpeed = (float)st["chase_speed"],
                    HearRange = (float)st["hear_range"], SeeRange = (float)st["see_range"],
                    AttackRange = (float)st["attack_range"], Windup = (float)st["windup"],
                    Cooldown = (float)st["cooldown"], Damage = (float)st["damage"],
                    Knockback = (float)st["knockback"], Height = (float)st["height"],
                    Radius = (float)st["radius"], ContentValue = (float)st["content_value"],
                    PerTargetCooldown = (bool?)st["per_target_cooldown"] ?? false,
                    Recover = (float?)st["recover"] ?? 0.6f,
                    Ragdoll = (float?)st["ragdoll"] ?? 1.2f,
                    FleeTime = (float?)st["flee_time"] ?? 10f,
                    ReengageDelay = (float?)st["reengage_delay"] ?? 6f,
                    SoftNoise = (float?)st["soft_noise"] ?? 0.12f,
                    LoudNoise = (float?)st["loud_noise"] ?? 0.5f,
                    ShootRange = (float?)st["shoot_range"] ?? 14f,
                    BumpRange = (float?)st["bump_range"] ?? 1.3f,
                    InvestigateTime = (float?)st["investigate_time"] ?? 10f,
                    InvestigateRadius = (float?)st["investigate_radius"] ?? 4f,
                    RoamPauseMin = (float?)st["roam_pause_min"] ?? -1f,
                    RoamPauseMax = (float?)st["roam_pause_max"] ?? -1f,
                    GunGain = (float?)st["gun_gain"] ?? 1.0f,
                    TumblesOnStairs = (bool?)st["tumbles_on_stairs"] ?? false,
                    RagdollMode = (string)st["ragdoll_mode"] ?? "jointed",
                    BlindWalk = (bool?)st["blind_walk"] ?? false,
                    StalkSpeed = (float?)st["stalk_speed"] ?? 0f,
                    StalkDistance = (float?)st["stalk_distance"] ?? 3.5f,
                    FaceAngle = (float?)st["face_angle"] ?? 14f,
                    LeaveAfter = (float?)st["leave_after"] ?? 10f,
                    DespawnAfter = (float?)st["despawn_after"] ?? 60f,
                    SearchRadius = (float?)st["search_radius"] ?? 30f,
                    ThrowRange = (float?)st["throw_range"] ?? 9f,
                    ThrowSpeed = (float?)st["throw_speed"] ?? 13f,
                    GnomesMin = (int?)st["gnomes_min"] ?? 3, GnomesMax = (int?)st["gnomes_max"] ?? 5,
                    SpawnWith = (string)m["spawn_with"],
                    HopHeight = (float?)st["hop_height"] ?? 0.45f,
                    HopDistance = (float?)st["hop_distance"] ?? 1.6f,
                    HopAir = (float?)st["hop_air"] ?? 0.45f,
                    HopRest = (float?)st["hop_rest"] ?? 0.35f,
                    NoticeTime = (float?)st["notice_time"] ?? ((string)m["behaviour"] == "hunter" ? 0.1f : 0.7f),
                    Scale = (float?)st["scale"] ?? 1f,
                    LightCounter = (bool?)st["light_counter"] ?? false,
                    DazeMin = (float?)st["daze_min"] ?? 2f, DazeMax = (float?)st["daze_max"] ?? 5f,
                    LightAngle = (float?)st["light_angle"] ?? 25f, LightRange = (float?)st["light_range"] ?? 14f,
                    LostSightCalm = (float?)st["lost_sight_calm"] ?? 1.5f,
                    RestAfterHit = (float?)st["rest_after_hit"] ?? 0f,
                    LookAngle = (float?)st["look_angle"] ?? 40f,
                    MoveLimit = (float?)st["move_limit"] ?? 12f,
                    CooldownTime = (float?)st["cooldown_time"] ?? 4f,
                    KillWindow = (float?)st["kill_window"] ?? 0f,
                    LeaveAfterKill = (bool?)st["leave_after_kill"] ?? false,
                    StepVolume = (float?)st["step_volume"] ?? 0.5f,
                    StepRange = (float?)st["step_range"] ?? 0f,
                    NestRadius = (float?)st["nest_radius"] ?? 7f,
                    WebsCount = (int?)st["webs_count"] ?? 5,
                    WebWidth = (float?)st["web_width"] ?? 2.6f, WebHeight = (float?)st["web_height"] ?? 1.7f,
                    Leash = (float?)st["leash"] ?? 14f, ClimbHeight = (float?)st["climb_height"] ?? 2.2f,
                    SpoolTime = (float?)st["spool_time"] ?? 3.5f, CocoonValue = (float?)st["cocoon_value"] ?? 180f,
                    CocoonComments = m["cocoon_comments"]?.Select(x => (string)x).ToArray() ?? new string[0],
                    AngryTime = (float?)st["angry_time"] ?? 15f, FlyHeight = (float?)st["fly_height"] ?? 0.9f,
                    WebSlow = (float?)st["web_slow"] ?? 0.35f, WebSlowTime = (float?)st["web_slow_time"] ?? 3f,
                    LatchTime = (float?)st["latch_time"] ?? 10f,
                    CeilingMin = (float?)st["ceiling_min"] ?? 2.2f, CeilingMax = (float?)st["ceiling_max"] ?? 7f,
                    MaxSpeed = (float?)st["max_speed"] ?? 13f, Accelerate = (float?)st["accelerate"] ?? 2.5f,
                    TurnAngle = (float?)st["turn_angle"] ?? 35f,
                    Eyes = m["eyes"] as JObject,
                    Stats = st,
                };
                // The node list comes from <Id>/rig.json inside the cache folder, so Id must
                // already be set above.
                def.Nodes = ReadNodes(Path.Combine(dir, def.Id, "rig.json"));
                // rest_pose, ragdoll and ik fall back to an empty array, so a missing block adds
                // nothing; each rest entry becomes a (node, axis, angle) tuple.
                foreach (var p in m["rest_pose"] ?? new JArray())
                    def.RestPose.Add(((string)p["node"], WorldDef.V3(p["axis"]), (float)p["angle"]));
                foreach (var r in m["ragdoll"] ?? new JArray()) def.RagdollNodes.Add((string)r);
                foreach (var k in m["ik"] ?? new JArray())
                {
                    // IkReach and IkExact store the index this chain is about to take, so both
                    // must run before the Add below; a third chain marked reach records 2.
                    if ((bool?)k["reach"] == true) def.IkReach.Add(def.Ik.Count);
                    if ((bool?)k["exact_rotation"] == true) def.IkExact.Add(def.Ik.Count);
                    def.Ik.Add(((string)k["root"], (string)k["mid"], (string)k["tip"],
                                (string)k["target"], (string)k["hint"]));
                }
                // Legs is assigned only when a legs object exists; its step values fall back per
                // key, and each foot pairs a target node name with a home node name.
                if (m["legs"] is JObject legs)
                {
                    def.Legs = new LegsDef { StepDistance = (float?)legs["step_distance"] ?? 0.45f,
                        StepTime = (float?)legs["step_time"] ?? 0.12f,
                        StepHeight = (float?)legs["step_height"] ?? 0.25f };
                    foreach (var f in legs["feet"] ?? new JArray())
                        def.Legs.Feet.Add(((string)f["target"], (string)f["home"]));
                }
                // Extra material, mesh and state-to-clip name maps are optional and copied entry
                // by entry into the definition's dictionaries.
                if (m["materials"] is JObject extraMats)
                    foreach (var e in extraMats.Properties()) def.ExtraMats[e.Name] = (string)e.Value;
                if (m["meshes"] is JObject extraMeshes)
                    foreach (var e in extraMeshes.Properties()) def.ExtraMeshes[e.Name] = (string)e.Value;
                if (m["clips"] is JObject clipMap)
                    foreach (var cp in clipMap.Properties()) def.ClipForState[cp.Name] = (string)cp.Value;
                // clips.json is optional, but when it exists every clip needs length, loop, fps,
                // frames and tracks.
                var clipFile = Path.Combine(dir, def.Id, "clips.json");
                if (File.Exists(clipFile))
                    foreach (var cp in JObject.Parse(File.ReadAllText(clipFile)).Properties())
                    {
                        var cd = (JObject)cp.Value;
                        var cl = new ClipData { Name = cp.Name, Length = (float)cd["length"],
                            Loop = (bool)cd["loop"], Fps = (float)cd["fps"], Frames = (int)cd["frames"] };
                        // Each track keeps only the first character of its kind string, so kind
                        // must be non-empty, plus a flat array of float values.
                        foreach (var t in (JArray)cd["tracks"])
                            cl.Tracks.Add(new ClipTrack { Node = (int)t["node"],
                                Kind = ((string)t["kind"])[0],
                                Values = ((JArray)t["values"]).Select(v => (float)v).ToArray() });
                        def.Clips[cp.Name] = cl;
                    }
                foreach (var s in ((JObject)m["sounds"]).Properties())
                {
                    // A sound entry may be one file name or an array of them; both become an
                    // array.
                    var list = s.Value.Type == JTokenType.Array
                        ? s.Value.Select(x => (string)x).ToArray() : new[] { (string)s.Value };
                    // Files that are missing or fail to read come back null from LoadWav and are
                    // dropped, so a sound array can end up shorter than its entry, or empty.
                    def.Sounds[s.Name] = list.Select(c.LoadWav).Where(a => a != null).ToArray();
                }
                c.Monsters.Add(def);
            }
            // Props load after the monsters, reusing the _dir set at the start.
            c.LoadProps();
            // A hat is kept only when hats/<id>/rig.json exists; the others are skipped without a
            // warning, so Hats may stay empty.
            foreach (var hat in root["hats"] ?? new JArray())
            {
                var rig = Path.Combine(dir, "hats", (string)hat["id"], "rig.json");
                if (File.Exists(rig)) c.Hats.Add(((JObject)hat, ReadNodes(rig)));
            }
            // Running counter that gives each item its manifest position as Index.
            int it = 0;
            foreach (var i in root["items"] ?? new JArray())
            {
                // The cw, spawn and collider objects, idle sounds, comments and
                // items/<id>/rig.json are required for every item; death sounds and body colors
                // may be missing.
                var cw = (JObject)i["cw"]; var sp = (JObject)i["spawn"]; var col = (JObject)i["collider"];
                // idle_sound_every's first two numbers become IdleEvery's x and y; a missing
                // field_button defaults to true, unlike the false fallbacks used for monster
                // flags.
                c.Items.Add(new ItemDef
                {
                    Index = it++, Id = (string)i["id"], Name = (string)i["name"],
                    PersistentId = (string)i["persistent_id"], Scale = (float)i["scale"],
                    ColliderCenter = WorldDef.V3(col["center"]), ColliderSize = WorldDef.V3(col["size"]),
                    IdleEvery = new Vector2((float)i["idle_sound_every"][0], (float)i["idle_sound_every"][1]),
                    IdleSounds = i["sounds"]["idle"].Select(x => c.LoadWav((string)x)).Where(a => a != null).ToArray(),
                    DeathSounds = (i["sounds"]["death"] ?? new JArray()).Select(x => c.LoadWav((string)x))
                        .Where(a => a != null).ToArray(),
                    FieldButton = (bool?)i["field_button"] ?? true,
                    ShatterSpeed = (float?)i["shatter_speed"] ?? 0f,
                    BaseArtifact = (string)cw["base_artifact"],
                    BodyMaterialKey = (string)i["body_material_key"],
                    BodyColors = (i["body_colors"] ?? new JArray()).Select(WorldDef.Col).ToArray(),
                    ContentValue = (float)cw["content_value"], Mass = (float)cw["mass"],
                    BudgetCost = (int)cw["budget_cost"], Rarity = (float)cw["rarity"],
                    SpawnMin = (int)sp["old_world_min"], SpawnMax = (int)sp["old_world_max"],
                    Comments = i["comments"].Select(x => (string)x).ToArray(),
                    Nodes = ReadNodes(Path.Combine(dir, "items", (string)i["id"], "rig.json")),
                });
            }
            return c;
        }

        /// <summary>
        /// Reads a rig file's nodes array into NodeDefs in file order. Parent is an index into that
        /// same list, read by BuildNodes with negative meaning root; r is taken as x, y, z, w. Null
        /// entries in mats stay null, and a missing follow becomes -1.
        /// </summary>
        static List<NodeDef> ReadNodes(string path) => JObject.Parse(File.ReadAllText(path))["nodes"].Select(n => new NodeDef
        {
            Name = (string)n["name"], Parent = (int)n["parent"], Active = (bool)n["active"],
            P = new Vector3((float)n["p"][0], (float)n["p"][1], (float)n["p"][2]),
            R = new Quaternion((float)n["r"][0], (float)n["r"][1], (float)n["r"][2], (float)n["r"][3]),
            S = new Vector3((float)n["s"][0], (float)n["s"][1], (float)n["s"][2]),
            Mesh = (string)n["mesh"],
            Mats = n["mats"]?.Select(x => x.Type == JTokenType.Null ? null : (string)x).ToArray(),
            Collider = (bool?)n["collider"] ?? false,
            Bones = n["bones"]?.Select(x => (int)x).ToArray(),
            Follow = (int?)n["follow"] ?? -1,
        }).ToList();

        /// <summary>
        /// Cache folder root given to Load; every disk path in this class is joined onto it.
        /// </summary>
        string _dir;

        /// <summary>Scan props/ for subfolders with a rig.json.</summary>
        public void LoadProps()
        {
            // A cache without a props folder leaves Props empty.
            var dir = Path.Combine(_dir, "props");
            if (!Directory.Exists(dir)) return;
            // Every subfolder is read, so each must contain rig.json; the key is the folder's own
            // name, not its full path.
            foreach (var d in Directory.GetDirectories(dir))
                Props[Path.GetFileName(d)] = ReadNodes(Path.Combine(d, "rig.json"));
        }
        // prop node defs by folder name
        public Dictionary<string, List<NodeDef>> Props = new Dictionary<string, List<NodeDef>>();
        // worn hats: (manifest.json hat entry, node defs), empty when none converted
        public List<(JObject, List<NodeDef>)> Hats = new List<(JObject, List<NodeDef>)>();

        /// <summary>
        /// Creates one GameObject per node under parent and returns the transforms in node order,
        /// so an index into nodes also indexes the result. A node's Parent must point at an earlier
        /// entry, because made holds only the nodes built so far; a negative Parent attaches the
        /// node to the given parent.
        /// </summary>
        public List<Transform> BuildNodes(List<NodeDef> nodes, Transform parent)
        {
            var made = new List<Transform>();
            foreach (var n in nodes)
            {
                var go = new GameObject(n.Name);
                var tr = go.transform;
                // worldPositionStays is false so the stored local position, rotation and scale are
                // taken relative to the new parent.
                tr.SetParent(n.Parent < 0 ? parent : made[n.Parent], false);
                tr.localPosition = n.P; tr.localRotation = n.R; tr.localScale = n.S;
                // Inactive nodes are still created and added to the list, so indices stay aligned
                // with nodes.
                go.SetActive(n.Active);
                // Only nodes with a mesh get renderers; such a node also needs a Mats array, and a
                // null entry in it resolves to the _default material through GetMaterial.
                if (n.Mesh != null)
                {
                    go.AddComponent<MeshFilter>().sharedMesh = GetMesh(n.Mesh);
                    go.AddComponent<MeshRenderer>().sharedMaterials =
                        n.Mats.Select(GetMaterial).ToArray();
                }
                made.Add(tr);
            }
            return made;
        }

        /// <summary>
        /// Linear search by id; returns null when no monster matches.
        /// </summary>
        public MonsterDef Get(string id) => Monsters.FirstOrDefault(m => m.Id == id);

        /// <summary>
        /// Reads meshes/&lt;key&gt;.bin once per key. The file holds a four-character tag, then
        /// vertex, submesh and layout ints, then positions, normals and UVs. Colours follow when
        /// layout bit 1 is set, and bind poses plus bone weights when bit 2 is set. One index list
        /// per submesh comes last. The file has no offsets, so the reads must keep exactly this
        /// order.
        /// </summary>
        public Mesh GetMesh(string key)
        {
            if (_meshes.TryGetValue(key, out var cached)) return cached;
            using (var br = new BinaryReader(File.OpenRead(Path.Combine(_dir, "meshes", key + ".bin"))))
            {
                if (new string(br.ReadChars(4)) != "CWR3")
                    throw new Exception("bad mesh " + key + " (reinstall to rebuild the cache)");
                int v = br.ReadInt32(), sub = br.ReadInt32(), layout = br.ReadInt32();
                var pos = new Vector3[v];
                var nrm = new Vector3[v];
                var uv = new Vector2[v];
                for (int i = 0; i < v; i++) pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < v; i++) nrm[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < v; i++) uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                // Meshes over 65000 vertices switch to 32-bit indices, set in the initializer
                // ahead of the vertex arrays: 70000 vertices picks UInt32, while 4000 keeps
                // UInt16, whose indices top out at 65535.
                var mesh = new Mesh
                {
                    name = "CWRM " + key,
                    indexFormat = v > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
                        : UnityEngine.Rendering.IndexFormat.UInt16,
                    vertices = pos, normals = nrm, uv = uv,
                };
                // Layout bits combine: layout 3 reads colours and then skin data, layout 0 reads
                // neither.
                if ((layout & 1) != 0)
                {
                    var col = new Color[v];
                    for (int i = 0; i < v; i++)
                        col[i] = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    mesh.colors = col;
                }
                if ((layout & 2) != 0)
                {
                    var nb = br.ReadInt32();
                    var binds = new Matrix4x4[nb];
                    for (int i = 0; i < nb; i++)
                    {
                        var b = new Matrix4x4();
                        // Each bind pose is sixteen floats filled row by row, with j picking the
                        // row and k the column.
                        for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) b[j, k] = br.ReadSingle();
                        binds[i] = b;
                    }
                    // Every vertex has exactly four bone-index slots followed by four weights.
                    var bw = new BoneWeight[v];
                    for (int i = 0; i < v; i++)
                        bw[i] = new BoneWeight
                        {
                            boneIndex0 = br.ReadInt32(), boneIndex1 = br.ReadInt32(),
                            boneIndex2 = br.ReadInt32(), boneIndex3 = br.ReadInt32(),
                            weight0 = br.ReadSingle(), weight1 = br.ReadSingle(),
                            weight2 = br.ReadSingle(), weight3 = br.ReadSingle(),
                        };
                    mesh.boneWeights = bw;
                    mesh.bindposes = binds;
                }
                // subMeshCount is set before SetTriangles, which only accepts submesh indices
                // below it.
                mesh.subMeshCount = sub;
                for (int s = 0; s < sub; s++)
                {
                    int n = br.ReadInt32();
                    var tris = new int[n];
                    for (int t = 0; t < n; t++) tris[t] = br.ReadInt32();
                    mesh.SetTriangles(tris, s);
                }
                // Bounds and tangents are derived after all triangles exist; tangents use the
                // normals and UVs read above and serve the normal maps GetMaterial can attach.
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                _meshes[key] = mesh;
                return mesh;
            }
        }

        /// <summary>
        /// Loads textures/&lt;key&gt;.png once per key; GetMaterial passes linear as true for
        /// normal and mask maps, which hold data rather than colour, and false for albedo and
        /// emission.
        /// </summary>
        Texture2D GetTexture(string key, bool linear)
        {
            // A null key means the material definition names no texture there, and callers skip
            // that slot.
            if (key == null) return null;
            if (_textures.TryGetValue(key, out var cached)) return cached;
            var path = Path.Combine(_dir, "textures", key + ".png");
            if (!File.Exists(path)) { Log.Warn("missing texture " + key); return null; }
            // The 2x2 size is only a starting size; LoadImage replaces it with the PNG's own
            // dimensions, and mipmaps are enabled.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "REPO " + key };
            ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            _textures[key] = tex;
            return tex;
        }

        /// <summary>
        /// Returns the URP Lit shader, or failing that the shader of the first loaded MeshRenderer
        /// material that exposes _BaseMap. A found shader is cached; a miss is logged and searched
        /// for again on the next call.
        /// </summary>
        public Shader LitShader()
        {
            if (_lit != null) return _lit;
            _lit = Shader.Find("Universal Render Pipeline/Lit");
            if (_lit == null)
            {
                // fall back to whatever lit-family shader a live mesh renderer carries
                foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                    if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_BaseMap"))
                    { _lit = r.sharedMaterial.shader; break; }
            }
            Log.Info("Monster shader: " + (_lit != null ? _lit.name : "NONE"));
            return _lit;
        }

        /// <summary>
        /// Used when a cw: material is not loaded: copies a loaded base material named by
        /// rebuild_on, or M_World by default, and layers textures, MonsterDefaults and the
        /// definition's floats onto the copy. Returns null when that base material is not loaded
        /// either.
        /// </summary>
        Material RebuildCwMaterial(string want, JObject d)
        {
            var baseName = (string)d["rebuild_on"] ?? "M_World";
            // A name matches exactly or as the base name followed by a space: "M_World" matches
            // "M_World (Instance)" but not "M_WorldTiles".
            var source = Resources.FindObjectsOfTypeAll<Material>()
                .FirstOrDefault(m => m.name == baseName || m.name.StartsWith(baseName + " "));
            if (source == null) return null;
            var mat = new Material(source) { name = "CWRM " + want };
            if (d["textures"] is JObject texs)
                foreach (var p in texs.Properties())
                {
                    var t = GetTexture((string)p.Value, false);
                    // Textures and floats are set only on properties the base shader has; others
                    // are ignored without a warning.
                    if (t != null && mat.HasProperty(p.Name)) mat.SetTexture(p.Name, t);
                }
            foreach (var kv in MonsterDefaults)
                if (mat.HasProperty(kv.Key)) mat.SetFloat(kv.Key, kv.Value);
            if (d["floats"] is JObject f)
                foreach (var p in f.Properties())
                    if (mat.HasProperty(p.Name)) mat.SetFloat(p.Name, (float)p.Value);
            // Tint colours are forced to white on the copy, so only the textures set above give it
            // colour.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            Log.Info(want + " rebuilt on " + source.name + "'s shader '" + mat.shader.name + "'");
            return mat;
        }

        public Material GetMaterial(string key)
        {
            // Null keys, such as null entries in a node's Mats, share the _default entry.
            key = key ?? "_default";
            // A cached material that Unity has since destroyed compares equal to null, so it is
            // resolved again instead of returned.
            if (_materials.TryGetValue(key, out var cached) && cached != null) return cached;
            if (key.StartsWith("cw:"))
            {
                // CW's own mats: borrowed from whatever is loaded right now; float
                // overrides go on a copy, never the shared asset
                var want = key.Substring(3);
                var src = Resources.FindObjectsOfTypeAll<Material>()
                    .FirstOrDefault(m => m.name == want || m.name.StartsWith(want + " "));
                var jd = _materialDefs[key] as JObject;
                if (src != null)
                {
                    var ov = jd?["floats"] as JObject;
                    // An empty floats object counts as no overrides, so the loaded material is
                    // returned as it is.
                    if (ov != null && ov.HasValues)
                    {
                        src = new Material(src) { name = "CWRM " + want };
                        foreach (var p in ov.Properties())
                            if (src.HasProperty(p.Name)) src.SetFloat(p.Name, (float)p.Value);
                    }
                }
                // The rebuild runs only when no loaded material matched and materials.json has an
                // entry under the full cw: key.
                if (src == null && jd != null) src = RebuildCwMaterial(want, jd);
                if (src == null)
                {
                    if (!_standIns.TryGetValue(want, out src))
                    {
                        src = new Material(LitShader()) { name = "CWRM stand-in for " + want };
                        src.SetColor("_BaseColor", new Color(0.62f, 0.6f, 0.58f));
                        _standIns[want] = src;
                        Log.Warn("CW material '" + want + "' not loaded in this scene, using a grey stand-in for now");
                    }
                    return src;
                }
                _materials[key] = src;
                return src;
            }
            // A non-cw key always gets a new Lit-shader material; with no materials.json entry it
            // keeps the shader's defaults.
            var mat = new Material(LitShader()) { name = "REPO " + key };
            var d = _materialDefs[key] as JObject;
            if (d != null)
            {
                var tex = GetTexture((string)d["albedo"], false);
                if (tex != null) mat.SetTexture("_BaseMap", tex);
                // albedo_tiling is read as two numbers and color as three, with alpha fixed at 1.
                if (d["albedo_tiling"] != null)
                    mat.SetTextureScale("_BaseMap", new Vector2((float)d["albedo_tiling"][0], (float)d["albedo_tiling"][1]));
                if (d["color"] != null)
                    mat.SetColor("_BaseColor", new Color((float)d["color"][0], (float)d["color"][1], (float)d["color"][2], 1f));
                var nm = GetTexture((string)d["normal"], true);
                if (nm != null) { mat.SetTexture("_BumpMap", nm); mat.SetFloat("_BumpScale", 1f); mat.EnableKeyword("_NORMALMAP"); }
                var mask = GetTexture((string)d["mask"], true);
                // A mask map is bound with its keyword and _Smoothness at 1; without one the
                // surface gets a flat 0.25.
                if (mask != null)
                {
                    mat.SetTexture("_MetallicGlossMap", mask);
                    mat.EnableKeyword("_METALLICSPECGLOSSMAP");
                    mat.SetFloat("_Smoothness", 1f);
                }
                else mat.SetFloat("_Smoothness", 0.25f);
                var em = GetTexture((string)d["emission"], false);
                var ec = d["emission_color"];
                // Emission turns on only when the colour channels sum above 0.01: (0.005, 0.003,
                // 0) sums to 0.008 and stays off, (0.2, 0, 0) turns it on, and an emission map
                // without a colour does nothing.
                if (ec != null && (float)ec[0] + (float)ec[1] + (float)ec[2] > 0.01f)
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", new Color((float)ec[0], (float)ec[1], (float)ec[2]));
                    if (em != null) mat.SetTexture("_EmissionMap", em);
                    // Clearing the flags keeps this emission out of both baked and realtime global
                    // illumination.
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }
            }
            _materials[key] = mat;
            return mat;
        }

        AudioClip LoadWav(string file)
        {
            var path = Path.Combine(_dir, "audio", file);
            if (!File.Exists(path)) { Log.Warn("missing sound " + file); return null; }
            try { return Wav.Read(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(file)); }
            catch (Exception e) { Log.Warn("bad sound " + file + ": " + e.Message); return null; }
        }
    }
}
