// Stand-in for the Photon game server: example processes on this machine meet in one room over TCP on
// 127.0.0.1. The host (actor 1, master client until it hands that on) listens and relays; each joiner connects and gets the next
// actor number. Events, RPCs, instantiations and voice frames are queued as they arrive and handed to the game
// on its frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class Loopback
    {
        private enum Kind : byte
        {
            Event,
            Rpc,
            Sync,
            Welcome,
            Entered,
            Voice,
            Instantiate,
            Master,
        }

        private sealed class Message
        {
            public Kind Kind;
            public int Sender;
            public int[] Targets = new int[0];
            public int Number;
            public string Name = "";
            public object Data;
        }

        /// <summary>The host: each joiner's connection by actor; a joiner: the host's (actor 1).</summary>
        private static readonly Dictionary<int, BinaryWriter> Peers = new Dictionary<int, BinaryWriter>();
        private static readonly ConcurrentQueue<Message> Inbox = new ConcurrentQueue<Message>();
        private static readonly Dictionary<string, HashSet<int>> Reached = new Dictionary<string, HashSet<int>>();
        private static int _lastActor = 1;

        /// <summary>Opens the room as actor 1 and takes joiners on the port.</summary>
        public static void Host(int port)
        {
            Enter(1);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    int actor = Interlocked.Increment(ref _lastActor);
                    var writer = new BinaryWriter(client.GetStream());
                    lock (Peers)
                    {
                        Write(writer, new Message { Kind = Kind.Welcome, Sender = 1, Number = actor });
                        foreach (var peer in Peers.Values)
                        {
                            Write(peer, new Message { Kind = Kind.Entered, Sender = 1, Number = actor });
                        }
                        Peers[actor] = writer;
                    }
                    Inbox.Enqueue(new Message { Kind = Kind.Entered, Number = actor });
                    Background(() => Read(client));
                }
            });
        }

        /// <summary>Joins the room of the host on the port as the next actor.</summary>
        public static void Join(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            Peers[1] = new BinaryWriter(client.GetStream());
            Enter(ReadMessage(new BinaryReader(client.GetStream())).Number);
            Background(() => Read(client));
        }

        /// <summary>
        /// Tells the others this player reached the name, then waits until at least that many other players
        /// and every other player in the room reached it too. What they sent before is then queued.
        /// </summary>
        public static void Sync(string name, int players = 1)
        {
            var told = new HashSet<int>();
            while (true)
            {
                int[] others;
                lock (Reached)
                {
                    var reached = Reached.TryGetValue(name, out var set) ? set : new HashSet<int>();
                    others = PhotonNetwork.PlayerListOthers.Select(p => p.ActorNumber).Union(reached).ToArray();
                    if (reached.Count >= players && others.All(reached.Contains) && others.All(told.Contains))
                    {
                        return;
                    }
                }
                var untold = others.Where(told.Add).ToArray();
                if (untold.Length > 0)
                {
                    Send(new Message { Kind = Kind.Sync, Name = name, Targets = untold });
                }
                Thread.Sleep(5);
            }
        }

        /// <summary>Hands the master client's part to another actor of the room (PhotonNetwork.SetMasterClient), on every game.</summary>
        public static void SetMaster(int actor)
        {
            // Any game can send this and every game applies it, while Photon's SetMasterClient is
            // accepted only when the current master client calls it.
            Send(new Message { Kind = Kind.Master, Targets = PhotonNetwork.CurrentRoom.Players.Keys.ToArray(), Number = actor });
        }

        internal static void RaiseEvent(byte eventCode, object content, RaiseEventOptions options)
        {
            var room = PhotonNetwork.CurrentRoom.Players.Keys;
            int[] targets = options?.TargetActors ?? (options?.Receivers switch
            {
                ReceiverGroup.MasterClient => new[] { PhotonNetwork.CurrentRoom.MasterClientId },
                _ => room.Where(a => a != PhotonNetwork.LocalPlayer.ActorNumber).ToArray(),
            });
            Send(new Message { Kind = Kind.Event, Targets = targets, Number = eventCode, Data = content });
        }

        internal static void Rpc(int viewId, string method, object[] parameters, bool toMaster)
        {
            int[] targets = toMaster
                ? new[] { PhotonNetwork.CurrentRoom.MasterClientId }
                : PhotonNetwork.PlayerListOthers.Select(p => p.ActorNumber).ToArray();
            Send(new Message { Kind = Kind.Rpc, Targets = targets, Number = viewId, Name = method, Data = parameters });
        }

        /// <summary>A prefab the master instantiated, made on the other games with the same view ids.</summary>
        internal static void Instantiate(string prefabName, Vector3 position, Quaternion rotation, int[] viewIds) =>
            Send(new Message
            {
                Kind = Kind.Instantiate,
                Targets = PhotonNetwork.PlayerListOthers.Select(p => p.ActorNumber).ToArray(),
                Name = prefabName,
                Data = new object[] { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w, viewIds.Cast<object>().ToArray() },
            });

        /// <summary>A voice frame from the local recorder to the target actors only.</summary>
        internal static void Voice(int[] targets, int frequency, int channels, float[] frame) =>
            Send(new Message { Kind = Kind.Voice, Targets = targets, Number = frequency, Data = new object[] { channels, frame } });

        private static void Send(Message message)
        {
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            message.Sender = me;
            if (message.Targets.Contains(me))
            {
                Deliver(message);
            }
            lock (Peers)
            {
                foreach (var peer in Peers.Where(p => me != 1 || message.Targets.Contains(p.Key)))
                {
                    Write(peer.Value, message);
                }
            }
        }

        /// <summary>Runs on the game's frame: raises the events, calls the RPCs and adds entered players.</summary>
        private static void Dispatch()
        {
            while (Inbox.TryDequeue(out var message))
            {
                if (message.Kind == Kind.Event)
                {
                    PhotonNetwork.NetworkingClient.Receive(new EventData { Code = (byte)message.Number, CustomData = message.Data, Sender = message.Sender });
                }
                else if (message.Kind == Kind.Rpc)
                {
                    PhotonView.Find(message.Number)?.RunRpc(message.Name, (object[])message.Data);
                }
                else if (message.Kind == Kind.Instantiate)
                {
                    var d = (object[])message.Data;
                    PhotonNetwork.Make(message.Name, new Vector3((float)d[0], (float)d[1], (float)d[2]),
                        new Quaternion((float)d[3], (float)d[4], (float)d[5], (float)d[6]), ((object[])d[7]).Cast<int>().ToArray());
                }
                else if (message.Kind == Kind.Voice)
                {
                    var voice = (object[])message.Data;
                    Photon.Voice.Unity.Speaker.Receive(message.Sender, message.Number, (int)voice[0], (float[])voice[1]);
                }
                else if (message.Kind == Kind.Entered)
                {
                    // The nickname is built from the actor number, while Photon passes on the
                    // nickname the joining client set for itself.
                    var player = new Player(NameOf(message.Number), message.Number, false);
                    PhotonNetwork.CurrentRoom.Players[message.Number] = player;
                    PhotonNetwork.PlayerEntered?.Invoke(player);
                }
                else if (message.Kind == Kind.Master)
                {
                    // Only the id changes here, while Photon also calls OnMasterClientSwitched on
                    // every client when the master client changes; nothing like that runs on this
                    // path.
                    PhotonNetwork.CurrentRoom.MasterClientId = message.Number;
                }
            }
        }

        private static string NameOf(int actor) => "Player " + actor;

        /// <summary>Makes the room as this actor sees it on entering: actors 1 to this one.</summary>
        private static void Enter(int actor)
        {
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.LocalPlayer = new Player(NameOf(actor), actor, true);
            // A joiner assumes every actor from 1 up to its own is in the room, while Photon gives
            // a joiner the actors actually present, which can have gaps after players leave.
            var room = new Room(1);
            for (int a = 1; a <= actor; a++)
            {
                room.Players[a] = a == actor ? PhotonNetwork.LocalPlayer : new Player(NameOf(a), a, false);
            }
            PhotonNetwork.Room = room;
            var handler = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(handler);
            handler.AddComponent<PhotonHandler>();
        }

        private static void Deliver(Message message)
        {
            if (message.Kind != Kind.Sync)
            {
                Inbox.Enqueue(message);
                return;
            }
            lock (Reached)
            {
                if (!Reached.TryGetValue(message.Name, out var set))
                {
                    Reached[message.Name] = set = new HashSet<int>();
                }
                set.Add(message.Sender);
            }
        }

        /// <summary>Takes messages off a connection; the host passes on those meant for others.</summary>
        private static void Read(TcpClient client)
        {
            var reader = new BinaryReader(client.GetStream());
            // A game that ends is never taken out of the room: its actor stays in
            // CurrentRoom.Players and no player-left callback runs, unlike Photon, which removes a
            // leaving player and calls OnPlayerLeftRoom.
            try
            {
                while (true)
                {
                    var message = ReadMessage(reader);
                    if (message.Kind == Kind.Entered)
                    {
                        Inbox.Enqueue(message);
                        continue;
                    }
                    if (PhotonNetwork.LocalPlayer.ActorNumber != 1 || message.Targets.Contains(1))
                    {
                        Deliver(message);
                    }
                    lock (Peers)
                    {
                        foreach (var peer in Peers.Where(p => p.Key != 1 && p.Key != message.Sender && message.Targets.Contains(p.Key)))
                        {
                            Write(peer.Value, message);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The other game has ended.
            }
        }

        private static void Background(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        private static void Write(BinaryWriter writer, Message message)
        {
            try
            {
                writer.Write((byte)message.Kind);
                writer.Write(message.Sender);
                writer.Write(message.Targets.Length);
                foreach (int target in message.Targets)
                {
                    writer.Write(target);
                }
                writer.Write(message.Number);
                writer.Write(message.Name);
                WriteValue(writer, message.Data);
                writer.Flush();
            }
            catch (IOException)
            {
                // The other game has ended.
            }
        }

        private static Message ReadMessage(BinaryReader reader)
        {
            var message = new Message { Kind = (Kind)reader.ReadByte(), Sender = reader.ReadInt32() };
            message.Targets = new int[reader.ReadInt32()];
            for (int i = 0; i < message.Targets.Length; i++)
            {
                message.Targets[i] = reader.ReadInt32();
            }
            message.Number = reader.ReadInt32();
            message.Name = reader.ReadString();
            message.Data = ReadValue(reader);
            return message;
        }

        /// <summary>The types Photon carries here, each kept exactly: null, int, byte, float, bool, string, object[], float[].</summary>
        private static void WriteValue(BinaryWriter writer, object value)
        {
            // Photon's own serializer also carries types such as short, long, double, int arrays,
            // string arrays and Hashtable, and any of those throws the ArgumentException here.
            switch (value)
            {
                case null: writer.Write((byte)0); break;
                case int i: writer.Write((byte)1); writer.Write(i); break;
                case byte b: writer.Write((byte)2); writer.Write(b); break;
                case float f: writer.Write((byte)3); writer.Write(f); break;
                case bool b: writer.Write((byte)4); writer.Write(b); break;
                case string s: writer.Write((byte)5); writer.Write(s); break;
                case object[] array:
                    writer.Write((byte)6);
                    writer.Write(array.Length);
                    foreach (var item in array)
                    {
                        WriteValue(writer, item);
                    }
                    break;
                case float[] samples:
                    writer.Write((byte)7);
                    writer.Write(samples.Length);
                    foreach (float sample in samples)
                    {
                        writer.Write(sample);
                    }
                    break;
                default: throw new ArgumentException("Photon cannot send a " + value.GetType().Name);
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            switch (reader.ReadByte())
            {
                case 1: return reader.ReadInt32();
                case 2: return reader.ReadByte();
                case 3: return reader.ReadSingle();
                case 4: return reader.ReadBoolean();
                case 5: return reader.ReadString();
                case 6:
                    var array = new object[reader.ReadInt32()];
                    for (int i = 0; i < array.Length; i++)
                    {
                        array[i] = ReadValue(reader);
                    }
                    return array;
                case 7:
                    var samples = new float[reader.ReadInt32()];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        samples[i] = reader.ReadSingle();
                    }
                    return samples;
                default: return null;
            }
        }

        /// <summary>Hands what arrived to the game each frame.</summary>
        private sealed class PhotonHandler : MonoBehaviour
        {
            private void Update() => Dispatch();
        }
    }
}
