using ExitGames.Client.Photon;
using UnityEngine;

namespace CWRepoMonsters
{
    /// Pick up a gnome: a sphere on the gnome to interact with, which asks the
    /// server to hand the gnome to the player.
    public class GnomeGrab : Interactable
    {
        public Monster Gnome;

        public static void AddTo(Monster gnome)
        {
            GameObject go = new GameObject("Grab") { layer = LayerMask.NameToLayer("Interactable") };
            go.transform.SetParent(gnome.transform, false);
            go.transform.localPosition = Vector3.up * (gnome.Def.Height * 0.5f);
            // At least 0.3 metres across, so small gnomes can still be aimed at.
            go.AddComponent<SphereCollider>().radius = Mathf.Max(0.3f, gnome.Def.Radius * 1.4f);
            GnomeGrab g = go.AddComponent<GnomeGrab>();
            g.Gnome = gnome;
            g.hoverText = "Pick up gnome";
        }

        public override bool IsValid(Player player) => Gnome != null && Gnome.CanBeGrabbed;

        public override void Interact(Player player)
        {
            // Checked again, because the gnome can change between hover and press. The server
            // makes the final call.
            if (Gnome == null || !Gnome.CanBeGrabbed) return;
            MonsterNet.Instance.RequestGrabGnome(Gnome.NetId, player.refs.view.ViewID);
        }
    }
}
