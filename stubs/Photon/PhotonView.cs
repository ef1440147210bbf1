// Stand-in for Photon.Pun.PhotonView: unique view ids with a static look-up; offline every view is the local player's and RPCs run locally.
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
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _lastId;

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

        public Player Owner => PhotonNetwork.LocalPlayer;
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
        public bool IsMine => Owner == null || Owner.IsLocal;

        public static PhotonView Find(int viewID) =>
            Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        /// <summary>
        /// Calls the named method on this object's behaviours for every target that includes this
        /// player (offline: all but Others). Missing trailing arguments take their defaults.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered)
            {
                return;
            }
            parameters ??= new object[0];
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
            if (viewIdField == 0 || (known is object && known != null))
            {
                viewIdField = ++_lastId;
                while (Views.ContainsKey(viewIdField))
                {
                    viewIdField = ++_lastId;
                }
            }
            Views[viewIdField] = this;
            _lastId = Math.Max(_lastId, viewIdField);
        }
    }
}
