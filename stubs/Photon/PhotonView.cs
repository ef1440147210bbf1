// Stand-in for Photon.Pun.PhotonView: unique view ids with a static look-up; a view id of 1000 or more belongs to
// actor id / 1000, a smaller one (a scene or room object) to the master client; RPCs run here and/or go out through Loopback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _lastId;

        /// <summary>The ids for the views of a copy being network-instantiated, taken in turn instead of new ones.</summary>
        internal static readonly Queue<int> Given = new Queue<int>();

        private int viewIdField;

        /// <summary>Given out on Awake or first read; a copy made by Instantiate gets its own id.</summary>
        public int ViewID
        {
            get
            {
                Register();
                return viewIdField;
            }
            set
            {
                if (Views.TryGetValue(viewIdField, out var old) && ReferenceEquals(old, this))
                {
                    Views.Remove(viewIdField);
                }
                viewIdField = value;
                Register();
            }
        }

        public Player Owner => ViewID >= 1000 && PhotonNetwork.CurrentRoom != null
            ? PhotonNetwork.CurrentRoom.GetPlayer(ViewID / 1000)
            : PhotonNetwork.MasterClient ?? PhotonNetwork.LocalPlayer;
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
        public bool IsMine => Owner == null || Owner.IsLocal;

        public static PhotonView Find(int viewID) =>
            Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        /// <summary>
        /// Calls the named method on this object's behaviours here when the target includes this
        /// player (offline: all but Others) and sends it to the other players it includes.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= new object[0];
            bool toMaster = target == RpcTarget.MasterClient;
            if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && !(toMaster && PhotonNetwork.IsMasterClient))
            {
                Loopback.Rpc(ViewID, methodName, parameters, toMaster);
            }
            if (toMaster ? PhotonNetwork.IsMasterClient : target != RpcTarget.Others)
            {
                RunRpc(methodName, parameters);
            }
        }

        /// <summary>Missing trailing arguments take their defaults.</summary>
        internal void RunRpc(string methodName, object[] parameters)
        {
            foreach (var behaviour in GetComponents<MonoBehaviour>())
            {
                var method = behaviour.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length >= parameters.Length);
                if (method == null)
                {
                    continue;
                }
                var args = method.GetParameters()
                    .Select((p, i) => i < parameters.Length ? parameters[i]
                        : p.HasDefaultValue ? p.DefaultValue
                        : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
                    .ToArray();
                method.Invoke(behaviour, args);
            }
        }

        internal void NetworkDestroy() => Destroy(gameObject);

        private void Awake()
        {
            Register();
        }

        private void OnDestroy()
        {
            if (Views.TryGetValue(viewIdField, out var view) && ReferenceEquals(view, this))
            {
                Views.Remove(viewIdField);
            }
        }

        private void Register()
        {
            if (Views.TryGetValue(viewIdField, out var known) && ReferenceEquals(known, this))
            {
                return;
            }
            if (Given.Count > 0)
            {
                viewIdField = Given.Dequeue();
            }
            else if (viewIdField == 0 || (known is object && known != null))
            {
                viewIdField = ++_lastId;
                while (Views.ContainsKey(viewIdField))
                {
                    viewIdField = ++_lastId;
                }
            }
            Views[viewIdField] = this;
        }
    }
}
