// Plain stand-in for the Photon networking library (not the real thing): players, room, event options.

using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>A client in the room.</summary>
    public class Player
    {
        public Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
    }

    /// <summary>The room: its players by actor number.</summary>
    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    /// <summary>Who gets a raised event: TargetActors, when set, wins over Receivers.</summary>
    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    /// <summary>A target of raised events (registered with PhotonNetwork.AddCallbackTarget).</summary>
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}
