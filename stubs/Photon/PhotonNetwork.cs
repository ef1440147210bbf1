// Stand-in for Photon.Pun.PhotonNetwork: offline by default - one room holding only the local player, who is master;
// online through Loopback (a room shared by example processes on this machine).
using ExitGames.Client.Photon;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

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

        /// <summary>The prefabs network instantiation makes, by resource path (the game's Resources folder and REPOLib's additions).</summary>
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        private static int _lastRoomViewId = 1000;

        /// <summary>
        /// The master client's game makes the prefab here and on every other game of the room, each copy's views
        /// with the same ids: room ids from 999 down, clear of those the games give their own objects (from 1 up,
        /// actor x 1000 + n for players). Null on another game or for an unknown prefab.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (!IsMasterClient || !Prefabs.TryGetValue(prefabName, out var prefab))
            {
                return null;
            }
            int[] viewIds = prefab.GetComponentsInChildren<PhotonView>(true).Select(_ => NextRoomViewId()).ToArray();
            if (InRoom && !OfflineMode)
            {
                Loopback.Instantiate(prefabName, position, rotation, viewIds);
            }
            return Make(prefabName, position, rotation, viewIds);
        }

        /// <summary>A copy of the prefab, named as it, whose views take the given ids in turn.</summary>
        internal static GameObject Make(string prefabName, Vector3 position, Quaternion rotation, int[] viewIds)
        {
            if (!Prefabs.TryGetValue(prefabName, out var prefab))
            {
                return null;
            }
            foreach (int id in viewIds)
            {
                PhotonView.Given.Enqueue(id);
            }
            var copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView.Given.Clear();
            copy.name = prefab.name;
            return copy;
        }

        /// <summary>Destroys a network object on this game and on every other game of the room.</summary>
        public static void Destroy(GameObject target) => target.GetComponent<PhotonView>().RPC(nameof(PhotonView.NetworkDestroy), RpcTarget.All);

        private static int NextRoomViewId()
        {
            do
            {
                _lastRoomViewId--;
            }
            while (PhotonView.Find(_lastRoomViewId) != null);
            return _lastRoomViewId;
        }

        private static Room NewOfflineRoom()
        {
            var room = new Room(LocalPlayer.ActorNumber);
            room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            return room;
        }
    }
}
