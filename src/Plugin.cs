/*
 * Starts the mod from a static constructor that sets up logging, loads the local repo cache and
 * builds one hidden, persistent root object that hosts the mod's components, adding some of them
 * only when their data loads. Mashup then listens for single-mode scene loads. Each one clears
 * per-scene monster state and pins; the main menu registers items, the skateboard and hats, and
 * any other scene waits for a diving bell before it builds the dev field, places the mystery box
 * and may start old-world spawns. Two Harmony prefixes route content event ids to the mod's own
 * events and show marked comment text.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Zorro.Core;

namespace CWRepoMonsters
{
    [ContentWarningPlugin("local.contentrepo", "1.0.0", false)]
    public static class Plugin
    {
        public static string Dir;
        public static RepoCache Cache;
        public static GameObject Root;

        /// <summary>
        /// Everything runs inside one try, so a failing step is logged and every field assigned
        /// after it stays null; for example, if RepoCache.Load throws, Root is never created.
        /// </summary>
        static Plugin()
        {
            try
            {
                Dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                Log.Init(System.IO.Path.Combine(Dir, "ContentRepo.log"));
                Log.Info("Plugin loading from " + Dir);
                Cache = RepoCache.Load(System.IO.Path.Combine(Dir, "repo_cache"));
                Root = new GameObject("CWRepoMonsters");
                // DontDestroyOnLoad keeps the root and its components alive across scene loads,
                // and HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
                UnityEngine.Object.DontDestroyOnLoad(Root);
                Root.hideFlags = HideFlags.HideAndDontSave;
                Root.AddComponent<MonsterNet>();
                Root.AddComponent<Mashup>();
                Root.AddComponent<Splash>();
                Root.AddComponent<WebSlow>();
                Root.AddComponent<FleaBlind>();
                Root.AddComponent<GiantHold>();
                if (SkateData.Load(System.IO.Path.Combine(Dir, "repo_cache")))
                    Root.AddComponent<Skater>();
                if (MysteryBoxData.Load(System.IO.Path.Combine(Dir, "repo_cache")))
                    Root.GetComponent<Mashup>().StartCoroutine(MysteryBoxData.Instance.LoadJingle());
                VictimData.Load(System.IO.Path.Combine(Dir, "repo_cache"));
                Root.AddComponent<Pins>();
                Log.Info($"Ready: {Cache.Monsters.Count} REPO monsters loaded from the local cache");
            }
            catch (Exception e)
            {
                Log.Error("Plugin failed to start: " + e);
            }
        }
    }

    public class Mashup : MonoBehaviour
    {
        void Awake()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Additive loads are ignored, so only a full scene change clears state or starts
            // setup.
            if (mode != UnityEngine.SceneManagement.LoadSceneMode.Single) return;
            Log.Info("Scene loaded: " + scene.name);
            MonsterNet.Instance.ClearLocal();
            Pins.Instance?.ClearAll();
            if (scene.name.Contains("MainMenu"))
            {
                // Each registration has its own try, so one failing does not stop the others.
                try { RepoItems.RegisterAll(); } catch (Exception e) { Log.Error("Item registration failed: " + e); }
                try { SkateItem.Register(); } catch (Exception e) { Log.Error("Skateboard item registration failed: " + e); }
                try { ModHats.Register(); } catch (Exception e) { Log.Error("Hat registration failed: " + e); }
            }
            else
            {
                StartCoroutine(SetupWhenReady(scene.name));
            }
        }

        System.Collections.IEnumerator SetupWhenReady(string scene)
        {
            // Waits one frame at a time for a DivingBell, for at most 600 frames (about ten
            // seconds at 60 fps). After that the setup goes ahead whether or not a bell was found.
            for (int i = 0; i < 600 && UnityEngine.Object.FindObjectsOfType<DivingBell>().Length == 0; i++)
                yield return null;
            try { ModHats.Register(); } catch (Exception e) { Log.Error("Hat registration failed: " + e); }
            try { DevField.Build(scene); } catch (Exception e) { Log.Error("Dev field: " + e); }
            var shop = UnityEngine.Object.FindObjectOfType<ShopHandler>();
            if (shop != null) try { MysteryBox.PlaceNearShop(shop); } catch (Exception e) { Log.Error("Mystery box: " + e); }
            // Requires an exact scene-name match in the configured old-world list.
            if (Array.IndexOf(Plugin.Cache.World.OldWorldScenes, scene) >= 0)
                MonsterNet.Instance.StartOldWorldSpawns();
        }
    }

    // Monster id space for GetContentEvent: 2600+index.
    [HarmonyLib.HarmonyPatch(typeof(ContentEventIDMapper), "GetContentEvent")]
    static class ContentEventPatch
    {
        /// <summary>
        /// Returning false skips the game's mapper and uses __result, while returning true lets the
        /// game resolve ids that no owner claims. The owners are checked in order, and the index is
        /// the id minus that owner's BaseId, so BaseId + 3 gives index 3.
        /// </summary>
        static bool Prefix(ushort id, ref ContentEvent __result)
        {
            if (RepoContentEvent.Owns(id)) { __result = new RepoContentEvent { MonsterIndex = id - RepoContentEvent.BaseId }; return false; }
            if (RepoItemContentEvent.Owns(id)) { __result = new RepoItemContentEvent { ItemIndex = id - RepoItemContentEvent.BaseId }; return false; }
            if (CocoonContentEvent.Owns(id)) { __result = new CocoonContentEvent { MonsterIndex = id - CocoonContentEvent.BaseId }; return false; }
            if (ModContentEvent.Owns(id)) { __result = new ModContentEvent { Kind = id - ModContentEvent.BaseId }; return false; }
            return true;
        }
    }

    // Comments whose text carries the marker show the text after it, with <playername> filled in when detailed.
    [HarmonyLib.HarmonyPatch(typeof(CommentUI), "GetLocalizedText")]
    static class CommentTextPatch
    {
        const string TAG = "CWRM:";
        /// <summary>
        /// For example, text "CWRM:Hi &lt;playername&gt;" displays "Hi P" when the comment is
        /// detailed and its Player is "P". Otherwise it displays "Hi &lt;playername&gt;", and text
        /// without the marker falls through to the game's own lookup.
        /// </summary>
        static bool Prefix(Comment comment, ref string __result)
        {
            if (comment.Text == null || !comment.Text.StartsWith(TAG)) return true;
            __result = comment.Text.Substring(TAG.Length);
            if (comment.Detailed && comment.Player != null)
                __result = __result.Replace("<playername>", comment.Player);
            return false;
        }
    }
}
