/*
 * Tests the mystery box: its paid spin, footage event, weighted tiers and take window, all through
 * MysteryBox.Instance and the MysteryBoxUse interactable found under it. Money is read from
 * SurfaceNetworkHandler.RoomStats. A spin runs in stages: pay, wait while the box shows items,
 * then either take within the window or see the box return to its prompt.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CWRepoMonsters.Tests
{
    /// <summary>The mystery box beside the shop, its $200 spin, tiers and take window.</summary>
    public class MysteryBoxTests
    {
        static MysteryBoxUse Use() => MysteryBox.Instance.GetComponentInChildren<MysteryBoxUse>();

        [Fact]
        public void SpinPaysRollsAndTheSpinnerTakesTheItem()
        {
            var player = World.Level();
            var box = MysteryBox.Instance;
            // The box must stand within 6 m of (6, 0, 0).
            Assert.True(Vector3.Distance(box.transform.position, new Vector3(6, 0, 0)) < 6f);
            Assert.NotNull(MysteryBoxData.Instance.Jingle);
            var use = Use();
            Assert.Equal("Mystery Box [$200]", use.hoverText);
            use.Interact(player);
            // One spin at 200 leaves 800, so the level starts with 1000.
            Assert.Equal(800, SurfaceNetworkHandler.RoomStats.Money);
            Host.Step(1f);
            var frames = new System.Collections.Generic.List<ContentEventFrame>();
            // While spinning, the box's content provider yields exactly one frame, named
            // mystery_box.
            box.GetComponent<ModContentProvider>().GetContent(frames, 1, null, 0);
            Assert.Equal("mystery_box", frames.Single().contentEvent.GetName());
            Assert.NotEqual(Quaternion.identity, box.transform.Find("Model/bone 1").localRotation);
            Host.Step(4f);
            // Counting inactive children too, mesh filters must sit under more than one distinct
            // parent whose name starts with Showing.
            Assert.True(box.GetComponentsInChildren<MeshFilter>(true).Select(f => f.transform.parent.name).Where(n => n.StartsWith("Showing")).Distinct().Count() > 1);
            Assert.True(use.IsValid(player));
            // The hover text is read before taking, because taking returns it to the spin prompt.
            var hover = use.hoverText;
            use.Interact(player);
            var item = player.refs.inventory.slots[0].ItemInSlot.item;
            Assert.Equal("Take " + item.name, hover);
            Assert.Equal(0, player.data.selectedItemSlot);
            Host.Step(0.5f);
            Assert.Equal("Mystery Box [$200]", use.hoverText);
        }

        [Fact]
        public void SpinIsRefusedWithoutTheMoney()
        {
            var player = World.Level();
            // 150 is below the 200 price, so the spin is refused, the money is untouched and no
            // footage is live.
            SurfaceNetworkHandler.RoomStats.Money = 150;
            Use().Interact(player);
            Host.Step(0.5f);
            Assert.Equal(150, SurfaceNetworkHandler.RoomStats.Money);
            Assert.Null(MysteryBox.Instance.GetComponent<ModContentProvider>().Live());
        }

        [Fact]
        public void TiersAreDrawnByWeight()
        {
            World.Level();
            var pool = MysteryBox.Pool();
            // The pool must hold items of all four rarities, 0 to 3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, pool.Select(i => (int)MysteryBox.RarityOf(i)).Distinct().OrderBy(r => r));
            // Weighted is private and static, so it is reached by reflection and fed a seeded
            // Random for repeatable draws.
            var weighted = typeof(MysteryBox).GetMethod("Weighted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var rng = new System.Random(7);
            var count = new int[4];
            for (int i = 0; i < 20000; i++) count[(int)MysteryBox.RarityOf((Item)weighted.Invoke(null, new object[] { pool, rng }))]++;
            var expect = new[] { 0.50, 0.30, 0.15, 0.05 };
            // Over 20000 draws each tier must land within 1.5 points of 50, 30, 15 and 5 percent.
            // Tier 0, for example, must come up between 9700 and 10300 times.
            for (int r = 0; r < 4; r++) Assert.InRange(count[r] / 20000.0, expect[r] - 0.015, expect[r] + 0.015);
        }

        [Fact]
        public void OnlyTheSpinnerMayTakeAndTheBoxClosesAfterTheWindow()
        {
            var player = World.Level();
            // The request's event code is event_base plus 26, and it is delivered as sent by actor
            // 2.
            var request = (byte)((int)Plugin.Cache.World.Network["event_base"] + 26);
            PhotonNetwork.Deliver(new EventData { Code = request, Sender = 2, CustomData = new object[] { 0, 2, 99 } });
            // The remote request is paid from the same shared money.
            Assert.Equal(800, SurfaceNetworkHandler.RoomStats.Money);
            Host.Step(5f);
            var use = Use();
            // Only the spinner, actor 2, may take, so for the local player the box is invalid and
            // the hover text is empty.
            Assert.False(use.IsValid(player));
            Assert.Equal("", use.hoverText);
            // After 13 s in all, the window has closed, the prompt is back and nothing reached the
            // local player's first slot.
            Host.Step(8f);
            Assert.Equal("Mystery Box [$200]", use.hoverText);
            Assert.Null(player.refs.inventory.slots[0].ItemInSlot);
        }
    }
}
