/*
 * Adds a skateboard to the game's shop and builds skate park geometry from JSON.
 * SkateItem.Register clones an artifact Item from the ItemDatabase and rewrites its shop fields.
 * It also gives the clone a drawn icon and an item object rebuilt by BuildTemplate, then adds it
 * as a runtime entry; Register needs SkateData.Instance to be set and does nothing once Item is
 * assigned. The rebuilt object carries SkateboardItem, which turns a local click on the held board
 * into a Skater.Instance.TryGetOn call. SkatePark.Build turns each "pieces" entry into meshes,
 * primitive blocks and SkateRail edges, and every enabled SkateRail is kept in the shared static
 * SkateRail.All list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace CWRepoMonsters
{
    /// <summary>
    /// The skateboard as a shop item. It is made by copying an artifact from the game's item
    /// database, stripping its behaviours and visuals and rebuilding it from the skate data's
    /// board parts. The copy is added to the database as a runtime entry. Clicking while the
    /// board is held puts you on it.
    /// </summary>
    public static class SkateItem
    {
        /// <summary>
        /// The registered clone, or null until Register succeeds; Owns compares against it and
        /// Register uses it as its run-once flag.
        /// </summary>
        public static Item Item;

        /// <summary>
        /// Fixed persistentID given to the clone, so every registration produces the same id
        /// string.
        /// </summary>
        private const string Guid = "6c1f5a7e-3b2d-4e0a-9a51-7d1e2f3a4b5c";

        /// <summary>
        /// Runs at most once: it returns early while SkateData.Instance is null, so it can be
        /// called again after the skate data loads, and returns once Item holds a clone.
        /// </summary>
        public static void Register()
        {
            if (Item != null || SkateData.Instance == null)
            {
                return;
            }

            ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
            // Candidates are non-null artifacts that have an item object, since BuildTemplate
            // copies that object.
            List<Item> pool = [.. db.Objects.Where(i => i != null
                && i.itemType == Item.ItemType.Artifact && i.itemObject != null)];

            // Prefers the artifact named "Bone". Otherwise it takes the first artifact whose item
            // object has an ArtifactGeneric anywhere below it, including on inactive children.
            Item basegame = pool.FirstOrDefault(a => a.name == "Bone") ?? pool.FirstOrDefault(a =>
                a.itemObject.GetComponentInChildren<ArtifactGeneric>(true) != null);
            if (basegame == null)
            {
                Log.Error("Skateboard item: no CW artifact to base it on");
                return;
            }

            // Instantiate copies the database entry, so the assignments below change only the
            // clone and leave the base artifact as it was.
            Item it = Object.Instantiate(basegame);
            it.name = "Skateboard";
            it.displayName = "Skateboard";
            it.persistentID = Guid;
            it.itemType = Item.ItemType.Tool;
            it.purchasable = true;
            it.Category = ShopItemCategory.Misc;
            it.price = 300;
            it.quantity = 0;
            it.spawnable = false;
            it.budgetCost = 0;
            it.mass = 2f;
            it.icon = Icon();
            // The clone's item object is a new template, not the base artifact's object, so the
            // stripping in BuildTemplate never touches the original.
            it.itemObject = BuildTemplate(basegame.itemObject);

            // Item is set only after the entry is added, so a run that returns early above leaves
            // Item null and Register can run again.
            db.AddRuntimeEntry(it);
            Item = it;
            Log.Info($"Registered shop item 'Skateboard' with id {it.id} (${it.price}), "
                + $"based on '{basegame.name}'");
        }

        /// <summary>
        /// False for null and for every item before registration, since Item is then null.
        /// </summary>
        public static bool Owns(Item item) => item != null && item == Item;

        /// <summary>An inert copy of the artifact's item object with its behaviours, colliders
        /// and visuals stripped and the board's parts built back onto it, a box collider around
        /// the deck and a mass of 2.</summary>
        private static GameObject BuildTemplate(GameObject baseObject)
        {
            // The holder is created inactive before anything is parented to it, so the copied root
            // is inactive in the hierarchy. Per Unity's rules, Awake and OnEnable of the copied
            // components do not run while it stays under this holder. DontDestroyOnLoad keeps the
            // template alive across scene loads.
            var template = new GameObject("CWRM skateboard template");
            template.SetActive(false);
            Object.DontDestroyOnLoad(template);

            var root = Object.Instantiate(baseObject, template.transform);
            root.name = "Skateboard";

            // DestroyImmediate removes each component at once. Plain Destroy would only take
            // effect at the end of the frame, leaving the stripped parts on the root returned
            // below.
            foreach (var b in root.GetComponentsInChildren<ItemInstanceBehaviour>(true))
            {
                Object.DestroyImmediate(b);
            }

            foreach (var p in root.GetComponentsInChildren<ContentProvider>(true))
            {
                Object.DestroyImmediate(p);
            }

            foreach (var s in root.GetComponentsInChildren<SoundOnMesh>(true))
            {
                Object.DestroyImmediate(s);
            }

            foreach (var c in root.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }

            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                Object.DestroyImmediate(r);
            }

            foreach (var m in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Object.DestroyImmediate(m);
            }

            // The meshes hang off a child so that its rotation turns them upright without turning
            // the root, the pickup collider or the Rigidbody.
            var board = new GameObject("THAW board");
            board.transform.SetParent(root.transform, false);
            board.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); // z-up meshes to y-up
            board.transform.localPosition = new Vector3(0f, 0.10f, 0f);     // trucks on the ground
            // Each board part gets its own child with a MeshFilter and MeshRenderer. Shared mesh
            // and material are assigned, so the parts reuse the skate data's assets.
            foreach (var (mesh, material) in SkateData.Instance.Board)
            {
                var part = new GameObject("part");
                part.transform.SetParent(board.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = material;
            }

            // The fallback board goes straight onto the root, not under the rotated child, since
            // it is already y-up.
            if (SkateData.Instance.Board.Count == 0)
            {
                Skater.AddTestBoard(root.transform); // no board parts loaded: the y-up test board
            }

            // On the unturned root, so the box lies along the deck.
            var pickup = root.AddComponent<BoxCollider>();
            // Centre 0.07 with height 0.12 makes the box span y 0.01 to 0.13, and its 0.84 length
            // runs along local Z.
            pickup.center = new Vector3(0f, 0.07f, 0f);
            pickup.size = new Vector3(0.22f, 0.12f, 0.84f);

            // The Rigidbody comes from the copied artifact, if it has one; no body is added when
            // it is missing.
            var body = root.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.mass = 2f;
            }

            // Added last, after all stripping, so this behaviour is the only ItemInstanceBehaviour
            // left on the template.
            root.AddComponent<SkateboardItem>();
            return root;
        }

        /// <summary>
        /// Draws a white board silhouette into a 128x128 texture whose alpha comes from a signed
        /// distance per pixel. Unity puts pixel row 0 at the bottom of a texture.
        /// </summary>
        private static Sprite Icon()
        {
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Skateboard icon" };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Samples at the pixel centre; for x = 64 and y = 66 that is (64.5, 66.5).
                    Vector2 q = new(x + .5f, y + .5f);
                    float Seg(Vector2 a, Vector2 b)
                    {
                        Vector2 ab = b - a;
                        // t is the clamped projection of q onto segment ab, so the result is the
                        // distance to the nearest point of the segment, endpoints included.
                        float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / ab.sqrMagnitude);
                        return (q - (a + ab * t)).magnitude;
                    }

                    // deck with kicked-up tails, two trucks below it and a wheel under each truck
                    float d = Mathf.Min(Seg(new(28, 66), new(100, 66)),
                              Mathf.Min(Seg(new(28, 66), new(12, 78)), Seg(new(100, 66), new(116, 78))));
                    // Subtracting 4.5 turns the distance to the deck line into a signed distance
                    // to a 9-pixel-thick deck. At (64.5, 66.5) the line distance 0.5 becomes -4,
                    // inside the shape.
                    d -= 4.5f;
                    d = Mathf.Min(d, Mathf.Min(Seg(new(36, 62), new(36, 54)), Seg(new(92, 62), new(92, 54))) - 3f);
                    d = Mathf.Min(d, Mathf.Min((q - new Vector2(36, 46)).magnitude,
                                               (q - new Vector2(92, 46)).magnitude) - 9f);
                    // Maps d over one pixel of edge: d <= -0.5 gives 255, d >= 0.5 gives 0, and d
                    // = 0 gives 127, so the outline is antialiased.
                    byte a = (byte)(Mathf.Clamp01(0.5f - d) * 255);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply();
            // Sprite covers the whole texture, pivoted at its centre, at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f);
        }
    }

    /// <summary>Left-clicking the board while it's in your hand puts you on it.</summary>
    public class SkateboardItem : ItemInstanceBehaviour
    {
        /// <summary>
        /// Takes nothing from the item's data.
        /// </summary>
        public override void ConfigItem(ItemInstanceData data, Photon.Pun.PhotonView playerView)
        {
        }

        /// <summary>
        /// Polled every frame. It acts only while the local player holds this board and a Skater
        /// instance exists.
        /// </summary>
        private void Update()
        {
            Player me = Player.localPlayer;
            if (!isHeldByMe || me == null || Skater.Instance == null)
            {
                return;
            }

            // Skips frames where the player's input is locked or no click began this frame, so a
            // held button fires once.
            if (me.HasLockedInput() || !me.input.clickWasPressed)
            {
                return;
            }

            Skater.Instance.TryGetOn(me);
        }
    }

    /// <summary>A grindable edge from A to B in world space; listed in All while enabled.</summary>
    public class SkateRail : MonoBehaviour
    {
        /// <summary>
        /// Registry shared by every rail; it holds exactly the currently enabled SkateRail
        /// components.
        /// </summary>
        public static readonly List<SkateRail> All = [];
        public Vector3 A;
        public Vector3 B;

        /// <summary>
        /// OnEnable and OnDisable alternate, so a rail enters the list at most once and leaves it
        /// when disabled or destroyed.
        /// </summary>
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);
    }

    /// <summary>Builds the skate park described under "skatepark": quarter pipes, kickers,
    /// banks, funboxes, boxes, ledges, rails and stairs, registering their grindable edges.</summary>
    public static class SkatePark
    {
        /// <summary>
        /// Does nothing when the world JSON has no "skatepark" object. Everything is parented under
        /// one "Skate Park" object below field, and terrain is used as the layer of every piece.
        /// </summary>
        public static void Build(Transform field, JObject f, Shader shader, int terrain)
        {
            if (f["skatepark"] is not JObject park)
            {
                return;
            }

            Transform root = new GameObject("Skate Park").transform;
            root.SetParent(field, false);
            // Set before any piece is built, because Rail reads world positions from the
            // transforms at build time.
            root.localPosition = WorldDef.V3(park["center"]);

            // Two materials are shared by all pieces: mat for surfaces and metal for rails and
            // posts.
            Material mat = new(shader) { name = "CWRM skate" };
            mat.SetColor("_BaseColor", WorldDef.Col(park["color"]));
            mat.SetFloat("_Smoothness", 0.2f);
            Material metal = new(shader) { name = "CWRM rail" };
            metal.SetColor("_BaseColor", WorldDef.Col(park["rail_color"]));
            metal.SetFloat("_Metallic", 0.6f);
            metal.SetFloat("_Smoothness", 0.55f);

            int pieces = 0;
            foreach (JObject p in (JArray)park["pieces"])
            {
                Transform piece = new GameObject((string)p["type"]).transform;
                piece.SetParent(root, false);
                piece.localPosition = WorldDef.V3(p["pos"]);
                // A missing yaw means 0 degrees. Position and rotation are set before the switch
                // so the rail endpoints computed inside see the final transform.
                piece.localRotation = Quaternion.Euler(0f, (float?)p["yaw"] ?? 0f, 0f);

                switch ((string)p["type"])
                {
                    case "quarter":
                        Quarter(piece, p, mat, metal, terrain);
                        break;
                    case "kicker":
                    case "bank":
                        // Kickers and banks differ only in their numbers; both are one wedge
                        // rising toward +Z.
                        Solid(piece, "Ramp", Wedge((float)p["width"], (float)p["height"], (float)p["length"]),
                            mat, terrain);
                        break;
                    case "funbox":
                        Funbox(piece, p, mat, metal, terrain);
                        break;
                    case "box":
                    case "ledge":
                        Vector3 size = WorldDef.V3(p["size"]);
                        // Centred at half height so the block stands on y = 0. For a size of (2,
                        // 0.5, 4) it spans y 0 to 0.5.
                        Block(piece, "Box", new Vector3(0f, size.y / 2f, 0f), size, mat, terrain);
                        if ((string)p["type"] == "ledge")
                        {
                            // For size (2, 0.5, 4) the two edges run along x = -1 and x = 1 at y
                            // 0.5, from z -2 to z 2.
                            foreach (float s in new[] { -1f, 1f })
                            {
                                Rail(piece, new Vector3(s * size.x / 2f, size.y, -size.z / 2f),
                                    new Vector3(s * size.x / 2f, size.y, size.z / 2f), null, terrain, 0f); // grind edge only
                            }
                        }

                        break;
                    case "rail":
                        // The rail runs along Z at height h. Each post stands 0.3 in from an end,
                        // is h tall and is centred at h/2 so it reaches the ground.
                        float len = (float)p["length"], h = (float)p["height"];
                        Rail(piece, new Vector3(0f, h, -len / 2f), new Vector3(0f, h, len / 2f), metal, terrain, 0.045f);
                        foreach (float s in new[] { -len / 2f + 0.3f, len / 2f - 0.3f })
                        {
                            Block(piece, "Post", new Vector3(0f, h / 2f, s),
                                new Vector3(0.06f, h, 0.06f), metal, terrain);
                        }

                        break;
                    case "stairs":
                        Stairs(piece, p, mat, metal, terrain);
                        break;
                }

                // Counted for every entry, including types the switch does not match, which leave
                // only an empty, positioned object.
                pieces++;
            }

            // The edge count is the size of the global SkateRail.All list, not only this park's
            // rails.
            Log.Info($"Skate park built: {pieces} pieces, {SkateRail.All.Count} grindable edges");
        }

        /// <summary>
        /// The MeshCollider uses the same mesh as the renderer, so the collision shape matches the
        /// drawn shape.
        /// </summary>
        private static GameObject Solid(Transform parent, string name, Mesh mesh, Material mat, int layer)
        {
            GameObject go = new(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        private static void Block(Transform parent, string name, Vector3 center, Vector3 size,
            Material mat, int layer)
        {
            // A Unity cube primitive is a unit cube with its own BoxCollider, so scaling it by
            // size gives a solid block of that size centred on center.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>Registers a grindable edge from a to b, with a visible cylinder when the
        /// radius is above zero (a radius of 0 registers the edge only).</summary>
        private static void Rail(Transform parent, Vector3 a, Vector3 b, Material? mat, int layer, float radius)
        {
            // With radius 0 only an empty object is made, with no renderer and no collider; mat is
            // only read when radius is above 0.
            GameObject tube = radius > 0f ? GameObject.CreatePrimitive(PrimitiveType.Cylinder) : new GameObject();
            tube.name = "Grind Rail";
            tube.layer = layer;
            tube.transform.SetParent(parent, false);
            if (radius > 0f)
            {
                // Unity's cylinder is 2 units tall along Y with diameter 1. Centring it between a
                // and b, turning its Y onto b - a, and scaling Y by half the length and X/Z by the
                // diameter makes it span exactly a to b.
                tube.transform.localPosition = (a + b) / 2f;
                tube.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a); // cylinder is y-axis
                tube.transform.localScale = new Vector3(radius * 2f, (b - a).magnitude / 2f, radius * 2f);
                tube.GetComponent<MeshRenderer>().sharedMaterial = mat!;
            }

            SkateRail rail = tube.AddComponent<SkateRail>();
            // a and b are in parent space and are turned into world space here, once. The stored
            // endpoints do not follow later moves of the piece.
            rail.A = parent.TransformPoint(a);
            rail.B = parent.TransformPoint(b);
        }

        /// <summary>Triangular prism over X[-w/2,w/2] Z[0,L], rising to height at Z = L.</summary>
        private static Mesh Wedge(float width, float height, float length)
        {
            float w = width / 2f;
            List<Vector3> v = [];
            List<int> t = [];
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                // Each face gets its own vertices, so RecalculateNormals in Finish gives flat
                // normals per face. The wedge ends up with 18 vertices and 8 triangles.
                int k = v.Count;
                v.AddRange(new[] { a, b, c, d });
                t.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
            }

            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                int k = v.Count;
                v.AddRange(new[] { a, b, c });
                t.AddRange(new[] { k, k + 1, k + 2 });
            }

            // The slope runs from the front edge at z 0, height 0, up to the top edge at z =
            // length.
            Quad(new Vector3(-w, 0, 0), new Vector3(-w, height, length), new Vector3(w, height, length),
                new Vector3(w, 0, 0));                      // ramp
            Quad(new Vector3(-w, 0, length), new Vector3(w, 0, length), new Vector3(w, height, length),
                new Vector3(-w, height, length));           // back
            Tri(new Vector3(-w, 0, 0), new Vector3(-w, 0, length), new Vector3(-w, height, length));
            Tri(new Vector3(w, 0, 0), new Vector3(w, height, length), new Vector3(w, 0, length));
            Quad(new Vector3(-w, 0, 0), new Vector3(w, 0, 0), new Vector3(w, 0, length),
                new Vector3(-w, 0, length));                // sole
            return Finish(v, t, "wedge");
        }

        /// <summary>A curved ramp rising from Z = 0 to the coping at local (0, radius, radius),
        /// closed at both ends, with a deck behind it and a rail along the coping.</summary>
        private static void Quarter(Transform piece, JObject p, Material mat, Material metal, int terrain)
        {
            // A missing deck means 1.5.
            float r = (float)p["radius"], w = (float)p["width"], deck = (float?)p["deck"] ?? 1.5f;
            float hw = w / 2f;
            List<Vector3> v = [];
            List<int> t = [];
            const int Seg = 14;
            // With 14 steps the profile has 15 left/right vertex pairs. It follows a quarter
            // circle centred at (y r, z 0), from the floor at (0, 0) up to the vertical lip at (r,
            // r). For r = 2 the coping sits at y 2, z 2.
            for (int i = 0; i <= Seg; i++)
            {
                float ang = Mathf.PI / 2f * i / Seg;
                float z = r * Mathf.Sin(ang), y = r - r * Mathf.Cos(ang);
                v.Add(new Vector3(-hw, y, z)); // left and right vertex per step: quads between
                v.Add(new Vector3(hw, y, z));
            }

            for (int i = 0; i < Seg; i++)
            {
                // Pair i holds vertices 2i (left) and 2i+1 (right), so each quad joins pair i to
                // pair i+1 with two triangles.
                int b = i * 2;
                t.AddRange(new[] { b, b + 2, b + 3, b, b + 3, b + 1 });
            }

            // Each side cap is a fan of 14 triangles from the corner at (y 0, z r) to the same arc
            // points on that side.
            foreach (float s in new[] { -1f, 1f })
            {
                int c = v.Count;
                v.Add(new Vector3(s * hw, 0, r)); // end cap: a fan from the corner under the coping
                int arc = v.Count;
                for (int i = 0; i <= Seg; i++)
                {
                    float ang = Mathf.PI / 2f * i / Seg;
                    v.Add(new Vector3(s * hw, r - r * Mathf.Cos(ang), r * Mathf.Sin(ang)));
                }

                for (int i = 0; i < Seg; i++)
                {
                    // The winding is flipped between the two sides so both caps face outward.
                    if (s < 0f)
                    {
                        t.AddRange(new[] { c, arc + i + 1, arc + i });
                    }
                    else
                    {
                        t.AddRange(new[] { c, arc + i, arc + i + 1 });
                    }
                }
            }

            Solid(piece, "Quarter Pipe", Finish(v, t, "quarter"), mat, terrain);
            // The deck fills from z r to z r + deck at full height r. With r = 2 and deck 1.5 it
            // spans z 2 to 3.5, flush against the coping.
            Block(piece, "Deck", new Vector3(0f, r / 2f, r + deck / 2f), new Vector3(w, r, deck), mat, terrain);
            // The coping rail sits 0.03 above the lip, runs across the full width and has a radius
            // of 0.05.
            Rail(piece, new Vector3(-hw, r + 0.03f, r), new Vector3(hw, r + 0.03f, r), metal, terrain, .05f);
        }

        /// <summary>A box of the given top size with a ramp up to it at both ends and an
        /// optional rail on posts over the top.</summary>
        private static void Funbox(Transform piece, JObject p, Material mat, Material metal, int terrain)
        {
            Vector3 top = WorldDef.V3(p["top"]);
            float ramp = (float)p["ramp"];
            // The box is centred on the piece and sits on y = 0.
            Block(piece, "Box", new Vector3(0f, top.y / 2f, 0f), top, mat, terrain);
            foreach (float s in new[] { -1f, 1f })
            {
                GameObject go = Solid(piece, "Ramp", Wedge(top.x, top.y, ramp), mat, terrain);
                // Each wedge is as wide and high as the top. The -Z wedge is unrotated and rises
                // toward +Z; the +Z one is turned 180 degrees so it rises toward -Z. For top (2,
                // 0.6, 3) and ramp 1.5, the wedges span z -3 to -1.5 and 1.5 to 3, their high ends
                // meeting the box faces.
                go.transform.localRotation = Quaternion.Euler(0f, s < 0f ? 0f : 180f, 0f);
                go.transform.localPosition = new Vector3(0f, 0f, s * (top.z / 2f + ramp));
            }

            if ((bool?)p["rail"] == true)
            {
                // The rail is 0.35 above the top and inset 0.2 from each end. The posts are inset
                // 0.4, 0.35 tall and centred 0.175 above the top, so they stand on it.
                float h = top.y + .35f;
                Rail(piece, new Vector3(0f, h, -top.z / 2f + .2f), new Vector3(0f, h, top.z / 2f - .2f),
                    metal, terrain, .04f);
                foreach (float x in new[] { -top.z / 2f + .4f, top.z / 2f - .4f })
                {
                    Block(piece, "Post", new Vector3(0f, top.y + .175f, x),
                        new Vector3(.05f, .35f, .05f), metal, terrain);
                }
            }
        }

        /// <summary>A landing behind Z = 0, steps descending toward +Z, a ramp up to the
        /// landing from behind and an optional handrail down the side.</summary>
        private static void Stairs(Transform piece, JObject p, Material mat, Material metal, int terrain)
        {
            int steps = (int)p["steps"];
            float sh = (float)p["step_height"], sd = (float)p["step_depth"];
            float w = (float)p["width"], landing = (float)p["landing"];
            // The landing spans z -landing to 0 at full height total.
            float total = steps * sh;
            Block(piece, "Landing", new Vector3(0f, total / 2f, -landing / 2f),
                new Vector3(w, total, landing), mat, terrain);
            for (int i = 0; i < steps; i++)
            {
                // Step i covers z sd*i to sd*(i+1) at height rem. For 4 steps of 0.2, total is 0.8
                // and the heights are 0.6, 0.4, 0.2 and 0, so the fourth step is just floor.
                float rem = total - (i + 1) * sh;
                // the last step has no height left
                if (rem > 0f)
                {
                    Block(piece, $"Step {i}", new Vector3(0f, rem / 2f, sd * (i + .5f)),
                        new Vector3(w, rem, sd), mat, terrain);
                }
            }

            // A length of 2.5 times the height gives a slope of atan(1/2.5), about 21.8 degrees.
            // The wedge is placed so its high end meets the landing's back face at z -landing.
            float wedgeLen = total * 2.5f; // ~22 deg
            Solid(piece, "Ramp", Wedge(w, total, wedgeLen), mat, terrain).transform.localPosition =
                new Vector3(0f, 0f, -landing - wedgeLen);
            if ((bool?)p["rail"] == true)
            {
                float x = w / 2f - .3f, clear = .8f;
                // The handrail keeps 0.8 of clearance. It starts 0.3 in from the landing edge at
                // total + 0.8 and ends 0.4 past the last step at 0.8. Each end has a post reaching
                // down to y = 0.
                Rail(piece, new Vector3(x, total + clear, -.3f), new Vector3(x, clear, steps * sd + .4f),
                    metal, terrain, .035f);
                Block(piece, "Post", new Vector3(x, (total + clear) / 2f, -.3f),
                    new Vector3(.05f, total + clear, .05f), metal, terrain);
                Block(piece, "Post", new Vector3(x, clear / 2f, steps * sd + .4f),
                    new Vector3(.05f, clear, .05f), metal, terrain);
            }
        }

        /// <summary>
        /// Meshes built from vertex lists have no normals or bounds of their own, so both are
        /// recalculated here. All triangles go into submesh 0.
        /// </summary>
        private static Mesh Finish(List<Vector3> v, List<int> t, string name)
        {
            Mesh m = new() { name = "CWRM " + name };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
