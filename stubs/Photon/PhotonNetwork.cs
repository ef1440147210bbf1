// Stand-in for Photon.Pun.PhotonNetwork: offline by default - one room holding only the local player, who is master;
// online through Loopback (a room shared by example processes on this machine).
using ExitGames.Client.Photon;
using Photon.Realtime;
using System;
using System.Linq;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        // Declared first: static initialisers run in this order and the room needs the local player.
        public static Player LocalPlayer { get; internal set; } = new Player("", 1, true);
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        private static bool _offlineMode = true;
        internal static Room Room = NewOfflineRoom();

        /// <summary>Called on the game's frame when another player enters the room.</summary>
        internal static Action<Player> PlayerEntered;

        /// <summary>True (the default): a one-player room exists; false: not connected, no room.</summary>
        public static bool OfflineMode
        {
            get => _offlineMode;
            set
            {
                _offlineMode = value;
                Room = value ? NewOfflineRoom() : null;
            }
        }

        public static Room CurrentRoom => Room;
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => OfflineMode || (MasterClient != null && MasterClient == LocalPlayer);
        public static Player[] PlayerListOthers =>
            CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.Where(p => !p.IsLocal).OrderBy(p => p.ActorNumber).ToArray();

        /// <summary>Sends an event to the room. Offline there is nobody else, so nothing is delivered.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (InRoom && !OfflineMode)
            {
                Loopback.RaiseEvent(eventCode, eventContent, raiseEventOptions);
            }
            return InRoom;
        }

        private static Room NewOfflineRoom()
        {
            var room = new Room(LocalPlayer.ActorNumber);
            room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            return room;
        }
    }
}
