// Plain stand-in for the Photon networking library (not the real thing): PhotonNetwork as one client
// in an offline room, PhotonView and its RPCs, and the hooks tests use to see and hand in traffic.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Pun
{
    using Photon.Realtime;

    /// <summary>
    /// One client in an offline room. Actor 1 is the master; turning <see cref="IsMasterClient"/>
    /// off makes this client actor 2, so events captured as master can be handed in with
    /// <see cref="Deliver"/> as if they came from the master.
    /// </summary>
    public static class PhotonNetwork
    {
        static readonly List<object> Targets = new List<object>();

        /// <summary>Test hook: every event this client raised, in order.</summary>
        public static readonly List<(EventData Data, RaiseEventOptions Options, SendOptions Send)> Raised =
            new List<(EventData, RaiseEventOptions, SendOptions)>();

        public static bool InRoom { get; set; }
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient => CurrentRoom.Players[1];
        public static double Time => UnityEngine.Time.timeAsDouble;

        /// <summary>True: this client is actor 1, the master. False: this client is actor 2.</summary>
        public static bool IsMasterClient
        {
            get => LocalPlayer.ActorNumber == 1;
            set => LocalPlayer = Join(value ? 1 : 2);
        }

        /// <summary>Starts in an offline room with this client as the only player and master.</summary>
        static PhotonNetwork()
        {
            InRoom = true;
            CurrentRoom = new Room();
            LocalPlayer = Join(1);
        }

        static Player Join(int actor)
        {
            if (!CurrentRoom.Players.TryGetValue(actor, out var p))
                CurrentRoom.Players[actor] = p = new Player(actor);
            return p;
        }

        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target))
                Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        /// <summary>Records the event and hands it at once to this client's targets if it is a receiver.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var ev = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            Raised.Add((ev, raiseEventOptions, sendOptions));
            bool toMe = raiseEventOptions.TargetActors != null
                ? raiseEventOptions.TargetActors.Contains(LocalPlayer.ActorNumber)
                : raiseEventOptions.Receivers == ReceiverGroup.All
                  || (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toMe)
                Deliver(ev);
            return true;
        }

        /// <summary>Test hook: hands an event to every registered IOnEventCallback, as if received.</summary>
        public static void Deliver(EventData ev)
        {
            foreach (var t in Targets.ToArray())
                (t as IOnEventCallback)?.OnEvent(ev);
        }

        /// <summary>Test hook: a player joins the room; registered callback behaviours hear of it.</summary>
        public static void SimulatePlayerEntered(Player newPlayer)
        {
            CurrentRoom.Players[newPlayer.ActorNumber] = newPlayer;
            foreach (var t in Targets.ToArray())
                (t as MonoBehaviourPunCallbacks)?.OnPlayerEnteredRoom(newPlayer);
        }

        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
    }

    /// <summary>Marks a method PhotonView.RPC may call.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    /// <summary>A networked object's id and owner; RPCs run locally when this client is a receiver.</summary>
    public class PhotonView : MonoBehaviour
    {
        static int _nextId;

        public int ViewID { get; set; }
        public int OwnerActorNr { get; set; } = PhotonNetwork.LocalPlayer.ActorNumber;
        public Player Owner => PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out var p) ? p : null;

        // Each view (also an instantiated copy) gets a fresh id; tests may set another after.
        void Awake() => ViewID = ++_nextId;

        /// <summary>A live view with this id, active or not.</summary>
        public static PhotonView Find(int viewID)
            => Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => v != null && v.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient))
                Run(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer != null && targetPlayer.IsLocal)
                Run(methodName, parameters);
        }

        // Calls the [PunRPC] method of that name on the object's behaviours, by reflection (so patches run).
        void Run(string methodName, object[] parameters)
        {
            bool found = false;
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                var m = mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == parameters.Length
                        && x.IsDefined(typeof(PunRPC), true));
                if (m == null)
                    continue;
                found = true;
                m.Invoke(mb, parameters);
            }
            if (!found)
                Debug.LogError("PhotonView with ID " + ViewID + " has no [PunRPC] method " + methodName);
        }
    }

    /// <summary>A behaviour registered for network callbacks while enabled.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
    }
}
