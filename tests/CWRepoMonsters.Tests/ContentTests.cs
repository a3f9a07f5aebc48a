/*
 * Content events from filmed objects are checked for their value, name and unique id, and for a
 * byte-exact round trip through serialization and the id mapper that rebuilds an event from its
 * id. Film gathers frames from every ContentProvider under an object and requires exactly one, and
 * Trip serializes, rebuilds by id, deserializes and serializes again. Further facts pin which id
 * ranges map to which event kinds, and how comment text with the CWRM: prefix is shown compared
 * with keys looked up in CommentUI.Texts.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Zorro.Core.Serizalization;

namespace CWRepoMonsters.Tests
{
    /// <summary>Content from footage, the id ranges and the comment rules.</summary>
    public class ContentTests
    {
        /// <summary>The host's round trip: the event's id and bytes, rebuilt through the mapper.</summary>
        static (ContentEvent, byte[]) Trip(ContentEvent e)
        {
            // Trip's second serialization must equal the first byte for byte, so Deserialize reads
            // back every field Serialize wrote, in the same order.
            var s = new BinarySerializer();
            e.Serialize(s);
            var back = ContentEventIDMapper.GetContentEvent(e.GetID());
            back.Deserialize(new BinaryDeserializer(s.ToArray()));
            var again = new BinarySerializer();
            back.Serialize(again);
            Assert.Equal(s.ToArray(), again.ToArray());
            return (back, s.ToArray());
        }

        static ContentEvent Film(GameObject go)
        {
            var frames = new List<ContentEventFrame>();
            // All providers under the object add to one list, and Assert.Single requires that
            // exactly one frame results.
            foreach (var p in go.GetComponentsInChildren<ContentProvider>()) p.GetContent(frames, 1f, null, 0f);
            return Assert.Single(frames).contentEvent;
        }

        [Fact]
        public void FootageGivesEventsThatComeBackByIdWithComments()
        {
            var player = World.Level();
            var husk = World.Spawn("husk", new Vector3(3f, 0f, 3f));
            var duck = Plugin.Cache.Items.First(i => i.Id == "duck");
            RepoItems.MasterSpawn(duck.Index, new Vector3(-3f, 0.2f, 0f));
            var pickup = Object.FindObjectsOfType<Pickup>().Last(p => p.itemInstance.item == RepoItems.Get(duck.Index));
            var cocoon = MonsterNet.Instance.MasterSpawnCocoon(husk.Def.Index, new Vector3(0f, 0.5f, 4f), 0f, -1);
            // The skateboard trick is done through the skate tests' helpers before the board is
            // filmed.
            SkateTests.GetOn(player);
            SkateTests.Ollie();
            var events = new[] { Film(husk.gameObject), Film(pickup.gameObject), Film(cocoon.gameObject), Film(GameObject.Find("THAW Skateboard")) };
            // The four values are in the same order as the events: husk, duck, cocoon, trick.
            Assert.Equal(new float[] { 40f, 70f, 180f, 140f }, events.Select(e => e.GetContentValue()));
            foreach (var e in events)
            {
                var (back, _) = Trip(e);
                Assert.IsType(e.GetType(), back);
                Assert.Equal(e.GetID(), back.GetID());
                Assert.Equal(e.GetName(), back.GetName());
                Assert.Equal(e.GetUniqueID(), back.GetUniqueID());
                Assert.Equal(e.GetContentValue(), back.GetContentValue());
                var text = CommentUI.GetLocalizedText(back.GenerateComment());
                // Generated comments are stored with the CWRM: prefix, which localizing strips.
                Assert.Contains("CWRM:" + text, e.GetAllComments());
            }
            Assert.Equal(new[] { "REPO Husk", "REPO Rubber Duck", "Cocoon", "skate_trick" }, events.Select(e => e.GetName()));
            // Unique ids offset by kind: 26,000,000 plus the monster's NetId, 27,000,000 plus the
            // cocoon id, 28,010,000 plus the owner's actor number for the trick.
            Assert.Equal(26000000 + husk.NetId, events[0].GetUniqueID());
            Assert.Equal(27000000 + cocoon.Id, events[2].GetUniqueID());
            Assert.Equal(28010000 + player.refs.view.OwnerActorNr, events[3].GetUniqueID());
            var boss = World.Spawn("secret_1", new Vector3(40f, 0f, 40f));
            var none = new List<ContentEventFrame>();
            boss.GetComponent<RepoContentProvider>().GetContent(none, 1f, null, 0f);
            // A hidden monster gives no frame at all.
            Assert.True(boss.Hidden);
            Assert.Empty(none);
        }

        [Fact]
        public void EachIdRangeMapsBackToItsOwnKind()
        {
            World.Level();
            ContentEvent At(int id) => ContentEventIDMapper.GetContentEvent((ushort)id);
            // 2603 maps to monster 3 from a base of 2600; 2699 mapping to item 19 fits items
            // starting at 2680.
            Assert.Equal(3, ((RepoContentEvent)At(2603)).MonsterIndex);
            Assert.Equal(19, ((RepoItemContentEvent)At(2699)).ItemIndex);
            // Cocoons of monsters 0-11 share no ids with the items.
            Assert.Equal(0, ((CocoonContentEvent)At(2700)).MonsterIndex);
            Assert.Equal(11, ((CocoonContentEvent)At(2711)).MonsterIndex);
            // Mod kinds start at 2780, so 2782 is kind 2.
            Assert.Equal(2, ((ModContentEvent)At(2782)).Kind);
            Assert.Equal("mystery_box", At(2782).GetName());
            // Ids between the ranges and past them go to the game's own lookup.
            Assert.Null(At(2670));
            Assert.Null(At(2796));
            // A kind that is not in world.content gives no footage.
            var frames = new List<ContentEventFrame>();
            var none = new GameObject("None").AddComponent<ModContentProvider>();
            // A provider whose Live returns a kind unknown to world.content adds nothing.
            none.Live = () => "nothing";
            none.GetContent(frames, 1f, null, 0f);
            Assert.Empty(frames);
            Object.Destroy(none.gameObject);
        }

        [Fact]
        public void ModCommentsShowTheirTextAndOthersGoToTheGame()
        {
            Example.Game.LoadPlugin();
            string Show(string text, bool detailed, string player) =>
                CommentUI.GetLocalizedText(new Comment(text) { Detailed = detailed, Player = player });
            // The placeholder is filled only when the comment is detailed and has a player; the
            // prefix is dropped in all three cases.
            Assert.Equal("Hi Ann!", Show("CWRM:Hi <playername>!", true, "Ann"));
            Assert.Equal("Hi <playername>!", Show("CWRM:Hi <playername>!", false, "Ann"));
            Assert.Equal("Hi <playername>!", Show("CWRM:Hi <playername>!", true, null));
            // Text without the prefix is looked up in CommentUI.Texts; the key is removed at the
            // end so it cannot reach other tests.
            CommentUI.Texts["KEY_WOW"] = "Wow!";
            Assert.Equal("Wow!", Show("KEY_WOW", true, "Ann"));
            // The prefix match is case-sensitive: a lowercase prefix not found in Texts comes back
            // unchanged.
            Assert.Equal("cwrm:x", Show("cwrm:x", false, null));
            CommentUI.Texts.Remove("KEY_WOW");
        }
    }
}
