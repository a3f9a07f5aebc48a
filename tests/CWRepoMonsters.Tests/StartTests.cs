/*
 * Checks the plug-in's start, its error when the cache manifest is missing, its per-scene setup
 * and cleanup, and the splash screen. Each test loads the plugin, the menu and levels through Game
 * and advances time with Host.Step. State shared across tests, such as the plugin root, the
 * registered items and Splash's private _shown flag, persists between them, and the assembly
 * attribute below turns off parallel test runs.
 */
using System.IO;
using System.Linq;
using CWRepoMonsters.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CWRepoMonsters.Tests
{
    /// <summary>The plug-in's start, scene setup and splash, through the example's host steps.</summary>
    public class StartTests
    {
        [Fact]
        public void PluginStartsAndIsReady()
        {
            Game.LoadPlugin();
            // The start writes a log file into Plugin.Dir, and its Ready line must report the
            // loaded monster count.
            var log = File.ReadAllText(Path.Combine(Plugin.Dir, "ContentRepo.log"));
            Assert.Contains($"Ready: {Plugin.Cache.Monsters.Count} REPO monsters", log);
            Assert.NotEmpty(Plugin.Cache.Monsters);
            foreach (var t in new[] { typeof(MonsterNet), typeof(Mashup), typeof(Splash), typeof(WebSlow),
                         typeof(FleaBlind), typeof(GiantHold), typeof(Skater), typeof(Pins) })
                Assert.NotNull(Plugin.Root.GetComponent(t));
        }

        [Fact]
        public void MissingManifestIsTheStartsError()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // A freshly created empty temp directory has no manifest. ThrowsAny accepts any
            // exception type, so the message is what identifies the error.
            var e = Assert.ThrowsAny<System.Exception>(() => RepoCache.Load(dir));
            Assert.Contains("repo_cache missing", e.Message);
        }

        [Fact]
        public void LevelSceneRunsSetupAndNextSceneClears()
        {
            Game.LoadPlugin();
            Game.LoadMenu();
            Host.Step(0.5f);
            // The menu load registers every cached item and adds the skate item to Content
            // Warning's item database.
            Assert.Equal(Plugin.Cache.Items.Count, RepoItems.Registered.Count);
            Assert.Contains(SkateItem.Item, Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects);
            // The hat database must hold exactly one hat besides the plug-in's own.
            Assert.Equal(1 + Plugin.Cache.Hats.Count, HatDatabase.instance.hats.Length);
            World.Level(Plugin.Cache.World.OldWorldScenes[0]);
            Host.Step(4f);
            Assert.NotEmpty(MonsterNet.Instance.Monsters);
            // A reference is kept so that, after the unlisted scene loads, Unity's null comparison
            // can show the monster was destroyed, not just dropped from the dictionary.
            var monster = MonsterNet.Instance.Monsters.Values.First();
            World.Level("Unlisted");
            Host.Step(4f);
            Assert.Empty(MonsterNet.Instance.Monsters);
            Assert.True(monster == null);
        }

        [Fact]
        public void SplashFadesEachLogoInAndOutThenGoesAndEscSkips()
        {
            Game.LoadPlugin();
            // _shown is private and static, so reflection resets it; otherwise the splash would be
            // skipped after its first showing.
            var shown = typeof(Splash).GetField("_shown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            shown.SetValue(null, false);
            Game.LoadMenu();
            Host.Step(0.3f);
            var logo = GameObject.Find("CWRM Splash/Logo");
            Assert.Equal(8, logo.GetComponent<RawImage>().texture.width);
            var group = logo.GetComponent<CanvasGroup>();
            // Elapsed time is 0.3 s, mid fade-in. It is fully shown at 1.5 s, mid fade-out at 2.7
            // s, and gone by 3.7 s.
            Assert.InRange(group.alpha, 0.3f, 0.7f);
            Host.Step(1.2f);
            Assert.Equal(1f, group.alpha);
            Host.Step(1.2f);
            Assert.InRange(group.alpha, 0.3f, 0.7f);
            Host.Step(1f);
            Assert.Null(GameObject.Find("CWRM Splash"));
            shown.SetValue(null, false);
            Game.LoadMenu();
            Host.Step(0.1f);
            Assert.NotNull(GameObject.Find("CWRM Splash"));
            // Esc is held across a 0.6 s step, well short of the full run, and the splash must
            // already be gone.
            Input.SetKey(KeyCode.Escape, true);
            Host.Step(0.6f);
            Input.SetKey(KeyCode.Escape, false);
            Assert.Null(GameObject.Find("CWRM Splash"));
        }
    }
}
