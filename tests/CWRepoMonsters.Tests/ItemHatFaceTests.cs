/*
 * Covers three additions made by the plug-in: items registered into the game's ItemDatabase, a
 * modded hat added to HatDatabase with shop pricing and its own save file, and a face text limit.
 * Item checks read ContentRepo.log in Plugin.Dir to confirm which existing artifact each item was
 * built on. The hat test points Application.persistentDataPath at a fresh temporary directory. It
 * also clears ModHatSave's private static _owned field by reflection, so hat ownership is read
 * from that empty directory rather than carried over from earlier state.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace CWRepoMonsters.Tests
{
    /// <summary>REPO items, modded hats with shop and save, the longer face text.</summary>
    public class ItemHatFaceTests
    {
        [Fact]
        public void ItemsRegisterSpawnPlayIdleTakeColourAndShatter()
        {
            World.Level();
            var db = SingletonAsset<ItemDatabase>.Instance;
            // The duck entry from the plug-in's cache is the key into RepoItems.Registered, which
            // maps it to the game Item.
            var duck = Plugin.Cache.Items.First(i => i.Id == "duck");
            var item = RepoItems.Registered[duck];
            Assert.Contains(item, db.Objects);
            // The item must be registered in the database yet flagged neither purchasable nor
            // spawnable.
            Assert.False(item.purchasable || item.spawnable);
            Assert.Equal("Rubber Duck", item.GetLocalizedDisplayName());
            // An existing game item must keep its own display name after the plug-in's items are
            // added.
            Assert.Equal("Brain", db.Objects.First(i => i.name == "Brain").GetLocalizedDisplayName());
            var log = File.ReadAllText(Path.Combine(Plugin.Dir, "ContentRepo.log"));
            Assert.Contains("Rubber Duck is based on CW artifact 'Brain'", log);
            Assert.Contains("Tin Cup is based on CW artifact 'Bone'", log);
            Assert.Equal(0.3f, item.itemObject.GetComponent<BoxCollider>().size.x, 3);

            // Spawning takes the cache entry's Index. The pickup is then found as the last Pickup
            // whose instance holds this item.
            RepoItems.MasterSpawn(duck.Index, new Vector3(-4f, 0.05f, 0f));
            var pk = Object.FindObjectsOfType<Pickup>().Last(p => p.itemInstance.item == item);
            bool played = false;
            // Steps one frame at a time for up to 70 frames and stops as soon as the sound plays,
            // so the test fails only if it never starts in that window.
            for (int f = 0; f < 70 && !played; f++) { Host.Step(Host.FrameTime); played = pk.GetComponent<AudioSource>().isPlaying; }
            Assert.True(played);
            var body = pk.GetComponentInChildren<MeshRenderer>();
            // The body colour must be one of the entry's BodyColors; any of them passes.
            Assert.Contains(body.sharedMaterial.GetColor("_BaseColor"), duck.BodyColors);

            // Both the Rigidbody and the transform are set so the drop starts at 3 m with no
            // velocity. A fall over 1.2 s must then break the item.
            pk.Rigidbody.position = pk.transform.position = new Vector3(-4f, 3f, 0f);
            pk.Rigidbody.linearVelocity = Vector3.zero;
            Host.Step(1.2f);
            // Unity's overloaded == reports a destroyed object as null, which Assert.Null would
            // not detect, hence the explicit comparison.
            Assert.True(pk == null);
            // After shattering, the body mesh is left detached with its own Rigidbody.
            Assert.Null(body.transform.parent);
            Assert.NotNull(body.GetComponent<Rigidbody>());
        }

        [Fact]
        public void ModHatIsFittedSoldSavedAndWornAgain()
        {
            var player = World.Level();
            Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
            // Clears the cached owned set so ownership is read again, from the new empty data
            // path.
            typeof(ModHatSave).GetField("_owned", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var hats = HatDatabase.instance.hats;
            int index = ModHats.IndexOf("party_hat");
            // The modded hat is appended, so its index is the last in the hats array.
            Assert.Equal(hats.Length - 1, index);
            Assert.Equal("Party Hat", hats[index].displayName);
            Bounds bowler = hats[0].GetComponent<MeshFilter>().sharedMesh.bounds, mine = hats[index].GetComponent<MeshFilter>().sharedMesh.bounds;
            // The hat mesh's larger x/y extent must be 0.8 times the first hat's, to three
            // decimals.
            Assert.Equal(0.8f * Mathf.Max(bowler.size.x, bowler.size.y), Mathf.Max(mine.size.x, mine.size.y), 3);

            var shop = new GameObject("HatShop").AddComponent<HatShop>();
            var shelf = new GameObject("Shelf").AddComponent<HatBuyInteractable>();
            shop.hatBuyInteractables.Add(shelf);
            shop.savedSeed = 1; // the game's own restock shelves the bowler with this seed
            var meta = new GameObject("Meta").AddComponent<MetaProgressionHandler>();
            meta.metaCoins = 1000;
            // One step lets the shop stock its shelf, which must then hold the modded hat.
            Host.Step(0.1f);
            Assert.Same(hats[index].gameObject, shelf.hatPrefab);
            int price = shelf.price;
            // The price lies between 50 and 200 in steps of 10, and a later Restock must keep the
            // same price.
            Assert.True(price >= 50 && price <= 200 && price % 10 == 0);
            shop.Restock();
            Assert.Equal(price, shelf.price);

            // Buying and then equipping write the save, which lists the hat by id under owned and
            // under worn.
            shelf.Interact(player);
            player.Call_EquipHat(index);
            var save = JObject.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "ContentRepo_hats.json")));
            Assert.Equal(new[] { "party_hat" }, save["owned"].Select(x => (string)x));
            Assert.Equal("party_hat", (string)save["worn"]);
            meta.unlockedHats.Clear();
            // With unlockedHats cleared, reloading meta data must put the modded index back from
            // the save.
            meta.OnLoadedMetaData();
            Assert.Contains(index, meta.unlockedHats);
            PlayerPrefs.SetInt("EquippedHat", 0);
            // The game preference says hat 0, but loading must take the worn hat from the save.
            player.LoadHat();
            Assert.Equal(index, player.data.currentHat);
            // A save that can't be read is not written over, and is read again later.
            var file = Path.Combine(Application.persistentDataPath, "ContentRepo_hats.json");
            var good = File.ReadAllText(file);
            // With the cache cleared, the next equip must try to read the broken file and leave it
            // unchanged.
            typeof(ModHatSave).GetField("_owned", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            File.WriteAllText(file, "{");
            player.Call_EquipHat(0);
            Assert.Equal("{", File.ReadAllText(file));
            File.WriteAllText(file, good);
            // Once the good file is back, equipping again re-reads it and party_hat stays owned.
            player.Call_EquipHat(-1);
            Assert.Equal(new[] { "party_hat" }, JObject.Parse(File.ReadAllText(file))["owned"].Select(x => (string)x));
        }

        [Fact]
        public void FaceTextTakesTheDataLimit()
        {
            World.Level();
            var go = new GameObject("Terminal");
            var terminal = go.AddComponent<PlayerCustomizer>();
            // Typing seven characters keeps only the first five, and the visor check trims to the
            // same five.
            terminal.TypeWithKeyboard("abcdefg");
            Assert.Equal("abcde", terminal.faceText);
            Assert.Equal("abcde", go.AddComponent<PlayerVisor>().SafetyCheckVisorText("abcdefg"));
            Object.Destroy(go);
        }
    }
}
