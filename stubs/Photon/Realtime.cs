// Stand-in for Photon.Realtime's Player, Room, LoadBalancingClient and event options.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(string nickName, int actorNumber, bool isLocal)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
        public bool IsLocal { get; }
    }

    public class Room
    {
        public Room(int masterClientId)
        {
            MasterClientId = masterClientId;
        }

        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var player) ? player : null;
    }

    public class LoadBalancingClient
    {
        /// <summary>Raised for every event received from the room; nothing arrives while offline.</summary>
        public event Action<EventData> EventReceived;

        internal void Receive(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }

    public enum ReceiverGroup
    {
        /// <summary>
        /// Photon's ReceiverGroup also has All, which this stub leaves out, so MasterClient has a
        /// different numeric value here than in Photon.
        /// </summary>
        Others,
        MasterClient,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }
}
