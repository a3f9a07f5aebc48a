// Plain stand-in for the Photon networking library (not the real thing): event data and send options.

namespace ExitGames.Client.Photon
{
    /// <summary>An event as a receiver sees it.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }

        /// <summary>Actor number of the client that raised the event.</summary>
        public int Sender { get; set; }
    }

    /// <summary>How an event is sent (every event arrives here).</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
        public static readonly SendOptions SendUnreliable = new SendOptions();
    }
}
