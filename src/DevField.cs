using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Zorro.Core;

namespace CWRepoMonsters
{
    /// A test field far from everything, built only while testfield.txt exists.
    /// A flat floor walled at its edges, a lamp in every corner, and a row of buttons:
    /// spawn either secret monster, spawn a test player, clear the monsters, go back.
    /// The buttons go through the same network requests as everything else.
    public static class DevField
    {
        /// <summary>
        /// Far from the game's own level, so the field's floor, walls and lamps overlap nothing
        /// that is already there.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(3000, -60, 3000);
        /// <summary>
        /// Side of the square floor in metres; the walls stand at half of it, 30 either side of the
        /// middle, and Clear uses it as its reach.
        /// </summary>
        private const float Size = 60f;

        /// <summary>
        /// Checked on each Build, so adding or removing the file takes effect on the next scene
        /// without a restart.
        /// </summary>
        public static bool Enabled => File.Exists(Path.Combine(Plugin.Dir, "testfield.txt"));

        public static void Build(string scene)
        {
            if (!Enabled) return;
            // The field is built once and then kept; every later Build only adds the bedroom
            // button again.
            if (_root == null) BuildField();
            BuildBedroomButton(scene);
        }

        private static GameObject _root;
        private static NavMeshDataInstance _nav;

        /// <summary>
        /// Minus one when no monster in the cache has the id; the spawn request is given that value
        /// as it stands.
        /// </summary>
        internal static int MonsterIndex(string id) => Plugin.Cache.Monsters.FindIndex(m => m.Id == id);

        private static void BuildField()
        {
            _root = new GameObject("CWRM Dev Field");
            _root.transform.position = Origin;

            // Floor and walls go on Terrain so that the navmesh bake, which collects only Terrain
            // and Default, sees them.
            int terrain = LayerMask.NameToLayer("Terrain");
            Material mat = new Material(Plugin.Cache.LitShader()) { name = "CWRM dev field" };
            mat.SetColor("_BaseColor", new Color(0.55f, 0.55f, 0.55f));

            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Ground";
            floor.layer = terrain;
            floor.transform.SetParent(_root.transform, false);
            // The cube is one unit thick, so moving it down half a unit puts its top face level
            // with the origin.
            floor.transform.localPosition = new Vector3(0, -0.5f, 0);
            floor.transform.localScale = new Vector3(Size, 1, Size);
            floor.GetComponent<MeshRenderer>().sharedMaterial = mat;

            for (int i = 0; i < 4; i++)
            {
                GameObject wall = new GameObject("Edge") { layer = terrain };
                wall.transform.SetParent(_root.transform, false);
                BoxCollider box = wall.AddComponent<BoxCollider>();
                // Walls 0 and 1 run along x and sit at z = ±30; walls 2 and 3 run along z and sit
                // at x = ±30. Each is 20 high and centred at 10, so it stands on the floor.
                bool alongX = i < 2;
                float side = i % 2 == 0 ? 1 : -1;
                box.size = alongX ? new Vector3(Size, 20, 1) : new Vector3(1, 20, Size);
                wall.transform.localPosition = alongX
                    ? new Vector3(0, 10, side * Size / 2)
                    : new Vector3(side * Size / 2, 10, 0);
            }

            // A lamp in each corner, so the monsters are seen and not just heard.
            foreach (Vector3 corner in new[] { new Vector3(-15, 12, -15), new Vector3(15, 12, -15),
                new Vector3(-15, 12, 15), new Vector3(15, 12, 15) })
            {
                Light l = new GameObject("Lamp").AddComponent<Light>();
                l.transform.SetParent(_root.transform, false);
                l.transform.localPosition = corner;
                l.type = LightType.Point;
                l.range = 45;
                l.intensity = 4;
                l.shadows = LightShadows.None;
            }

            // The skate park, for trying out the board.
            SkatePark.Build(_root.transform, Plugin.Cache.World.Field, Plugin.Cache.LitShader(), terrain);
            // Must follow the floor and walls, because the bake reads the colliders that exist at
            // that moment.
            BakeNavMesh();

            // The buttons: a row by the back wall.
            Vector3 bank = new Vector3(-6, 1.4f, -20f);
            // World space, not local: the spawn request takes a world position. 12 metres ahead of
            // the centre, facing back toward the buttons at 180°.
            Vector3 spawnAt = Origin + new Vector3(0, 0.2f, 12f);  // the aisle down the middle

            Button("Spawn Secret 1", bank, new Color(1, 0.35f, 0.3f), _ => MonsterNet.Instance.RequestSpawn(MonsterIndex("secret_1"), spawnAt, 180, 0));
            Button("Spawn Secret 2", bank + Vector3.right * 3, new Color(1, 0.35f, 0.3f), _ => MonsterNet.Instance.RequestSpawn(MonsterIndex("secret_2"), spawnAt, 180, 0));
            // A random x within three metres either way, so several test players do not spawn
            // inside one another.
            Button("Spawn Test Player", bank + Vector3.right * 6, new Color(0.6f, 0.82f, 1f), _ => MonsterNet.Instance.RequestDummy(Origin + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0, -14f), 0f));
            // Clears around the origin using the field's size as the reach.
            Button("Clear monsters", bank + Vector3.right * 9, Color.white, _ => MonsterNet.Instance.RequestClear(Origin, Size));
            Button("Go back", bank + Vector3.right * 12f, Color.white, GoBack);

            Log.Info("Dev test field built");
        }

        /// Nobody bakes a navmesh for a thing that appears at runtime, so build one under
        /// it and add it, and the secrets get legs. Wrapped, because a runtime bake is not
        /// a thing to trust blind; if it fails the buttons still work and the secrets just stand.
        private static void BakeNavMesh()
        {
            try
            {
                // Drops any earlier bake before adding a new one, so two copies never overlap.
                if (_nav.valid) NavMesh.RemoveNavMeshData(_nav);
                List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
                NavMeshBuilder.CollectSources(_root.transform, LayerMask.GetMask("Terrain", "Default"),
                    NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), sources);
                // The bounds are 70 by 20 by 70, centred five metres up, which covers the 60 metre
                // floor and reaches past the walls on every side.
                NavMeshData data = NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByID(0), sources,
                    new Bounds(Origin + Vector3.up * 5f, new Vector3(70, 20, 70)), Vector3.zero, Quaternion.identity);
                _nav = NavMesh.AddNavMeshData(data);
            }
            catch (Exception e) { Log.Warn("Dev field navmesh: " + e.Message); }
        }

        private static void Button(string label, Vector3 local, Color color, Action<Player> press)
        {
            // Buttons are made local to the field root, so their positions are offsets from the
            // origin.
            DevButton.Make(_root.transform, label, local, color, 0.3f).OnPress = press;
        }

        /// The way in: a button by the killer bedroom's beds, only in the scene that
        /// world.json names for it.
        private static void BuildBedroomButton(string scene)
        {
            JObject bedroom = Plugin.Cache.World.Button?["bedroom"] as JObject;
            // The button goes in only when world.json has a bedroom entry and its scene matches
            // this one.
            if (bedroom == null || scene != (string)bedroom["scene"]) return;
            BedBoss bed = UnityEngine.Object.FindObjectOfType<BedBoss>();
            if (bed == null || bed.transform.childCount == 0) { Log.Warn("Dev field: no beds found for its button"); return; }
            // Centred over the beds, above the highest one.
            Vector3 sum = Vector3.zero;
            float top = float.MinValue;
            foreach (Transform t in bed.transform)
            {
                sum += t.position;
                // The highest renderer of any bed; if no bed has a renderer, top stays at MinValue
                // and the average height is used instead.
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>()) top = Mathf.Max(top, r.bounds.max.y);
            }
            // The child count is known to be above zero, because the guard above returns when
            // there are no beds.
            sum /= bed.transform.childCount;
            Transform holder = new GameObject("CWRM Dev Field Button").transform;
            // Placed 1.1 metres above the top of the beds, so the button floats clear of them.
            holder.position = new Vector3(sum.x, (top == float.MinValue ? sum.y : top) + 1.1f, sum.z);
            DevButton.Make(holder, "Test Field", Vector3.zero, new Color(0.7f, 0.3f, 1f), 0.32f).OnPress = GoThere;
        }

        private static Vector3? _returnPos;
        private static Vector3 _returnFwd;

        private static void GoThere(Player p)
        {
            // Lifted 0.2 metres so the return teleport does not put the player into the floor.
            _returnPos = p.transform.position + Vector3.up * 0.2f;
            Vector3 flat = Vector3.ProjectOnPlane(p.data.lookDirection, Vector3.up);
            // Looking nearly straight up or down leaves almost no flat direction, so forward is
            // used as the fallback.
            _returnFwd = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;
            // Lands six metres in front of the back wall, facing +z toward the spawn aisle, with
            // the button row behind.
            p.Teleport(Origin + new Vector3(0, 1.5f, -24f), Vector3.forward);
        }

        private static void GoBack(Player p)
        {
            // Only the latest way in is remembered, and the spot is kept after use, so going back
            // twice lands in the same place.
            if (_returnPos != null) { p.Teleport(_returnPos.Value, _returnFwd); return; }
            // Nothing to go back to - the bell, rather than leaving them stranded.
            DivingBell bell = UnityEngine.Object.FindObjectsOfType<DivingBell>().FirstOrDefault();
            // A null spawn point falls back to the bell's own position.
            if (bell != null) p.Teleport((bell.itemSpawns != null ? bell.itemSpawns.position : bell.transform.position) + Vector3.up, bell.transform.forward);
        }
    }

    /// A floating ball to press, bobbing in place, with its name hovering over it.
    public class DevButton : Interactable
    {
        public Action<Player> OnPress;
        public string Label;
        private Vector3 _base;
        /// <summary>
        /// Counts down every frame and goes negative; Interact only looks at whether it is above
        /// zero.
        /// </summary>
        private float _cooldown;

        public static DevButton Make(Transform parent, string label, Vector3 localPos, Color color, float size)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "CWRM Button " + label;
            go.layer = LayerMask.NameToLayer("Interactable");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = Vector3.one * size;

            Material mat = new Material(Plugin.Cache.LitShader()) { name = "CWRM button" };
            mat.SetColor("_BaseColor", color);
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", color * 0.6f);
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;

            DevButton b = go.AddComponent<DevButton>();
            b.Label = label;
            b.hoverText = label;
            // The bob in Update sits on top of this resting height.
            b._base = localPos;

            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(go.transform, false);
            Light l = glow.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 2;
            l.intensity = 0.8f;
            l.color = color;

            // The name of the thing, floating over it.
            GameObject labelGo = new GameObject("Label");
            // The label is parented to the button's parent, not the ball, so it stays put and does
            // not bob with the ball.
            labelGo.transform.SetParent(parent, false);
            // Half the ball's size plus 0.25 metres, so the label floats just above the ball.
            labelGo.transform.localPosition = localPos + Vector3.up * (size * 0.5f + 0.25f);
            TextMesh txt = labelGo.AddComponent<TextMesh>();
            txt.text = label;
            txt.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // The font's own material is needed; without it, the builtin font draws as blocks.
            txt.GetComponent<MeshRenderer>().sharedMaterial = txt.font.material;
            txt.characterSize = 0.035f;
            txt.fontSize = 48;
            txt.anchor = TextAnchor.LowerCenter;
            txt.color = Color.black;
            labelGo.AddComponent<FaceCamera>();
            return b;
        }

        private void Update()
        {
            _cooldown -= Time.deltaTime;
            // Bobs ±0.06 metres at 1.6 radians a second, about one bob every four seconds.
            transform.localPosition = _base + Vector3.up * (Mathf.Sin(Time.time * 1.6f) * 0.06f);
        }

        public override void Interact(Player player)
        {
            if (_cooldown > 0f) return;   // one client can prompt-spam it otherwise
            _cooldown = 0.5f;
            Log.Info("Button pressed: " + Label);
            // A failed action is logged and not thrown, so the one error does not break the
            // interact call.
            try { OnPress?.Invoke(player); }
            catch (Exception e) { Log.Error($"{Label}: {e}"); }
        }
    }
}
