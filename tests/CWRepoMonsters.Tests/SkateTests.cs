/*
 * Tests the skateboard item: shop data, riding, tricks, grinds, bails, the rider state sent over
 * the network, and the dev field skate park. GetOn puts the board in the selected slot and clicks
 * to mount, Hold presses a key for a span of simulated time, and Ollie is a short Space press.
 * Results are read from three places. The first is Skater.LocalRiding. The second is
 * ContentRepo.log, read from a recorded length mark so only new lines count. The third is the last
 * raised Photon event with the state code, whose data array carries fields by index.
 */
using System.IO;
using System.Linq;
using CWRepoMonsters.Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zorro.Core;

namespace CWRepoMonsters.Tests
{
    /// <summary>The skateboard item, riding and tricks, grinds, bails, remote riders and the skate park.</summary>
    public class SkateTests
    {
        static string Flag => Path.Combine(Plugin.Dir, "testfield.txt");
        static string LogText => File.ReadAllText(Path.Combine(Plugin.Dir, "ContentRepo.log"));
        /// <summary>
        /// The rider state event code is event_base plus 24; StateCode plus one is also collected
        /// as rider traffic below.
        /// </summary>
        static byte StateCode => (byte)((int)Plugin.Cache.World.Network["event_base"] + 24);
        /// <summary>
        /// The newest raised state event. Indexes read here are 1 (false after a bail), 2 (the
        /// current move name), 4 (a position) and 8 (true once a grind starts).
        /// </summary>
        static object[] LastState => (object[])PhotonNetwork.Raised.Last(e => e.Data.Code == StateCode).Data.CustomData;

        internal static void GetOn(Player p)
        {
            // Reuses a slot already holding the board, otherwise adds a new board with a fresh
            // instance id. The slot is then selected, and a click a step later mounts.
            var slot = p.refs.inventory.slots.FirstOrDefault(s => s.ItemInSlot?.item == SkateItem.Item);
            if (slot == null) p.refs.inventory.TryAddItem(new ItemDescriptor(SkateItem.Item, new ItemInstanceData(System.Guid.NewGuid())), out slot);
            p.data.selectedItemSlot = slot.SlotID;
            Host.Step(0.05f);
            p.input.clickWasPressed = true;
            Host.Step(0.05f);
        }

        static void Hold(KeyCode k, float seconds)
        {
            Input.SetKey(k, true);
            Host.Step(seconds);
            Input.SetKey(k, false);
        }

        internal static void Ollie() { Hold(KeyCode.Space, 0.1f); Host.Step(0.05f); }

        [Fact]
        public void BoardFromTheShopRidesFlipsLandsAndBailsOnAHit()
        {
            var p = World.Level();
            int mark = LogText.Length;
            var item = SkateItem.Item;
            Assert.Contains(item, SingletonAsset<ItemDatabase>.Instance.Objects);
            // The board sells in Misc for 300 and is purchasable.
            Assert.Equal((ShopItemCategory.Misc, 300, true), (item.Category, item.price, item.purchasable));
            Assert.NotNull(item.itemObject.GetComponent<SkateboardItem>());
            var pickup = item.itemObject.GetComponentInChildren<BoxCollider>(true).bounds.size;
            Assert.True(pickup.y < 0.2f && pickup.z > 0.8f);   // the box lies along the deck
            GetOn(p);
            Assert.True(Skater.LocalRiding);
            Assert.True(p.HasLockedMovement());
            var footage = GameObject.Find("THAW Skateboard").GetComponent<ModContentProvider>();
            // Pushing forward for 1.5 s makes skate_ride the live footage. An ollie followed by J
            // gives flip_kick and skate_trick.
            Hold(KeyCode.W, 1.5f);
            Assert.Equal("skate_ride", footage.Live());
            Ollie();
            Hold(KeyCode.J, 0.1f);
            Assert.Equal("flip_kick", LastState[2]);
            Assert.Equal("skate_trick", footage.Live());
            Host.Step(1f);
            Assert.True(Skater.LocalRiding);
            // Only log text after the mark is searched, so the one-second landing must have logged
            // no bail.
            Assert.DoesNotContain("Skateboard: bail", LogText.Substring(mark));
            // Taking 10 damage ends the ride, logs the bail cause and ragdolls the player; a step
            // later the board object is gone.
            p.CallTakeDamageAndAddForceAndFall(10f, Vector3.zero, 0f);
            Assert.False(Skater.LocalRiding);
            Assert.Contains("Skateboard: bail (took 10 damage)", LogText.Substring(mark));
            Assert.True(p.Ragdoll());
            Host.Step(0.05f);
            Assert.Null(GameObject.Find("THAW Skateboard"));
            Assert.False((bool)LastState[1]);
            // Up again, a teleport puts the body at the new place, not off by the ride.
            Host.Step(2.5f);
            p.Teleport(new Vector3(5f, 0.1f, 0f), Vector3.forward);
            // The hip must sit about 0.95 m above the teleport height of 0.1.
            Assert.True(Vector3.Distance(p.GetRig(BodypartType.Hip).position, new Vector3(5f, 1.05f, 0f)) < 0.1f);
        }

        [Fact]
        public void BadLandingsBailACleanOneRevertsIntoAManualAndAPinOrBTakesTheRiderOff()
        {
            var p = World.Level();
            int mark = LogText.Length;
            GetOn(p);
            Ollie();
            // Flipping 0.6 s after the ollie lands mid-flip and bails.
            Host.Step(0.6f);
            Hold(KeyCode.J, 0.05f);
            Host.Step(0.5f);
            Assert.Contains("bail (landed mid-flip)", LogText.Substring(mark));
            // Mounting straight after a bail must fail; after 2.5 s it works again.
            GetOn(p);
            Assert.False(Skater.LocalRiding);
            Host.Step(2.5f);
            GetOn(p);
            Ollie();
            // Holding L through the landing bails as still grabbing.
            Hold(KeyCode.L, 1f);
            Assert.Contains("bail (landed still grabbing)", LogText.Substring(mark));
            Host.Step(2.5f);
            GetOn(p);
            Ollie();
            Host.Step(1f);
            // R in the air gives a revert_ move, then W and S turn it into manual_hold. B steps
            // off but keeps an item slot selected.
            Hold(KeyCode.R, 0.1f);
            Assert.StartsWith("revert_", (string)LastState[2]);
            Hold(KeyCode.W, 0.05f);
            Hold(KeyCode.S, 0.1f);
            Assert.Equal("manual_hold", LastState[2]);
            Hold(KeyCode.B, 0.05f);
            Assert.False(Skater.LocalRiding);
            Assert.NotEqual(-1, p.data.selectedItemSlot);
            GetOn(p);
            var husk = World.Spawn("husk", new Vector3(0f, 0f, 30f));
            // A pin takes the rider off the board; it is released at once so the player is free
            // afterwards.
            Pins.Instance.MasterPin(Target.All().First(t => t.Player == p), husk, "pounced", null, Pins.Mode.Held, Vector3.zero, 0f);
            Assert.False(Skater.LocalRiding);
            Pins.Instance.MasterRelease(p.refs.view.OwnerActorNr);
        }

        [Fact]
        public void DroppingOntoARailFoldsTheFallIntoGrindSpeedThatSlamsIntoAWall()
        {
            // Pushing tops out at 8.5 m/s; a 5 m drop into a grind carries over 11 m/s into the wall.
            var p = World.Level();
            int mark = LogText.Length;
            // A 5 m high deck spanning z 0 to 20, a thin rail below spanning z 25 to 31 with its
            // top at 0.3, and a wall at z 36.
            World.Wall(new Vector3(0f, 2.5f, 10f), new Vector3(3f, 5f, 20f));     // the deck
            World.Wall(new Vector3(0f, 0.25f, 28f), new Vector3(0.1f, 0.1f, 6f));  // a rail below
            World.Wall(new Vector3(0f, 1.5f, 36f), new Vector3(6f, 3f, 0.4f));
            p.Teleport(new Vector3(0f, 5.1f, 1f), Vector3.forward);
            Host.Step(0.1f);
            GetOn(p);
            Input.SetKey(KeyCode.W, true);
            // W is held until the hip drops below 3 m, that is, past the deck's end.
            World.Until(() => p.GetRig(BodypartType.Hip).position.y < 3f, 6f);
            Input.SetKey(KeyCode.W, false);
            // K is tapped up to 20 times, stopping once the log shows a grind start.
            for (int i = 0; i < 20 && !LogText.Substring(mark).Contains("grind ("); i++) Hold(KeyCode.K, 0.05f);
            Host.Step(1f);
            Assert.Contains("bail (slammed a wall at", LogText.Substring(mark));
            Assert.False(Skater.LocalRiding);
        }

        [Fact]
        public void DevFieldBuildsTheParkWhoseRailIsGroundUntilBalanceIsLost()
        {
            World.Level();
            int mark = LogText.Length;
            File.WriteAllText(Flag, "");
            try
            {
                // With the flag file written, loading SkateLevel builds a park of four pieces with
                // four rails.
                var p = Game.LoadLevel("SkateLevel");
                Host.Step(0.5f);
                Assert.Equal(4, GameObject.Find("CWRM Dev Field/Skate Park").transform.childCount);
                Assert.Equal(4, SkateRail.All.Count);
                var rail = SkateRail.All.Single(r => r.transform.parent.name == "rail");
                // Places the player 0.45 m along x and 0.5 m along z from the rail's end A, and
                // 0.3 m below it.
                p.Teleport(new Vector3(rail.A.x + 0.45f, rail.A.y - 0.3f, rail.A.z + 0.5f), Vector3.forward);
                Host.Step(0.2f);
                GetOn(p);
                // A new Gamepad is set as current and cleared again in the finally. A south press
                // and then a north press must start a grind_5050 and set index 8.
                var pad = Gamepad.current = new Gamepad();
                pad.buttonSouth.SetPressed(true);
                Host.Step(0.1f);
                pad.buttonSouth.SetPressed(false);
                Host.Step(0.05f);
                pad.buttonNorth.SetPressed(true);
                Host.Step(0.1f);
                pad.buttonNorth.SetPressed(false);
                Assert.Contains("Skateboard: grind (grind_5050", LogText.Substring(mark));
                Assert.True((bool)LastState[8]);
                // Holding D for a second must lose balance on the grind and bail.
                Hold(KeyCode.D, 1f);
                Assert.Contains("bail (lost balance on the grind)", LogText.Substring(mark));
                Assert.False(Skater.LocalRiding);
            }
            finally { File.Delete(Flag); Gamepad.current = null; }
        }

        [Fact]
        public void ARemoteRiderIsShownFromItsPoseAndSoundsAndRemovedWhenOff()
        {
            var p = World.Level();
            // Cleared first so that sent holds only this ride's traffic.
            PhotonNetwork.Raised.Clear();
            GetOn(p);
            Hold(KeyCode.W, 0.5f);
            Ollie();
            Hold(KeyCode.B, 0.05f);
            var sent = PhotonNetwork.Raised.Where(e => e.Data.Code == StateCode || e.Data.Code == StateCode + 1).ToList();
            // Every rider event is addressed to the other clients only.
            Assert.All(sent, e => Assert.Equal(ReceiverGroup.Others, e.Options.Receivers));
            // Delivering the first raised event back unchanged must build no board.
            PhotonNetwork.Deliver(sent[0].Data);
            Assert.Null(GameObject.Find("THAW Skateboard"));
            var go = new GameObject("Remote");
            go.AddComponent<PhotonView>().OwnerActorNr = 2;
            var remote = go.AddComponent<Player>();
            Host.Step(0.05f);
            // Copies the data, sets its first field to 2 and delivers it as sent by actor 2, so
            // the events replay as a remote rider.
            void Hand(EventData ev)
            {
                var data = (object[])((object[])ev.CustomData).Clone();
                data[0] = 2;
                PhotonNetwork.Deliver(new EventData { Code = ev.Code, CustomData = data, Sender = 2 });
            }
            // All events but the last are replayed, leaving the remote rider on a board whose
            // sound is playing.
            foreach (var e in sent.Take(sent.Count - 1)) Hand(e.Data);
            var board = GameObject.Find("THAW Skateboard");
            Assert.Contains(board.GetComponents<AudioSource>(), s => s.isPlaying);
            Host.Step(0.3f);
            // Takes the position at index 4 of the last riding update. The remote hip must be
            // within 1.5 m of it, with its animator off.
            var at = (Vector3)sent.Select(e => (object[])e.Data.CustomData).Last(d => d.Length > 2 && (bool)d[1])[4];
            Assert.True(Vector3.Distance(remote.GetRig(BodypartType.Hip).position, at) < 1.5f);
            Assert.False(remote.refs.animator.enabled);
            // The final event takes the remote rider off, removing the board and turning its
            // animator back on.
            Hand(sent[^1].Data);
            Host.Step(0.05f);
            Assert.Null(GameObject.Find("THAW Skateboard"));
            Assert.True(remote.refs.animator.enabled);
        }

        [Fact]
        public void WithoutABoneAnyPlainArtifactIsTheBaseAndWithNoneThereIsNoBoard()
        {
            World.Level();
            int mark = LogText.Length;
            // Keeps the real database and board so the finally can restore them for the tests that
            // follow.
            var (db, board) = (SingletonAsset<ItemDatabase>.Instance, SkateItem.Item);
            try
            {
                // A database holding only Skull must make Register base the board on it. An empty
                // database must leave no board and log the reason.
                SingletonAsset<ItemDatabase>.Instance = new ItemDatabase { Objects = { db.Objects.First(i => i.name == "Skull") } };
                SkateItem.Item = null;
                SkateItem.Register();
                Assert.Contains("based on 'Skull'", LogText.Substring(mark));
                SingletonAsset<ItemDatabase>.Instance = new ItemDatabase();
                SkateItem.Item = null;
                SkateItem.Register();
                Assert.Null(SkateItem.Item);
                Assert.Contains("no CW artifact to base it on", LogText.Substring(mark));
            }
            finally { (SingletonAsset<ItemDatabase>.Instance, SkateItem.Item) = (db, board); }
        }
    }
}
