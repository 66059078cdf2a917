// Stand-in for the Mirror networking library's client side (NetworkClient): a small working
// replacement written from its callers. Messages from the server wait in a queue that the engine's
// frame loop empties at the start of each frame (ProcessQueued).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        private static readonly Dictionary<ushort, Action<NetworkReader>> Handlers = new Dictionary<ushort, Action<NetworkReader>>();
        private static readonly List<byte[]> Queue = new List<byte[]>();

        public static bool active { get; internal set; }

        /// <summary>Prefabs by asset id; filled by the host.</summary>
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        /// <summary>Spawned objects by netId.</summary>
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>
        /// Calls handler for each T received. requireAuthentication is accepted and not checked:
        /// the only client is the host's own, which is always authenticated.
        /// </summary>
        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            ushort id = MessageId<T>.Value;
            if (Handlers.ContainsKey(id))
            {
                Debug.LogWarning("NetworkClient.RegisterHandler replacing the handler for " + typeof(T).FullName + ", id=" + id + ".");
            }
            Handlers[id] = reader =>
            {
                T message;
                try
                {
                    var read = Reader<T>.read
                        ?? throw new InvalidOperationException("No Reader<" + typeof(T).FullName + ">.read assigned.");
                    message = read(reader);
                }
                catch (Exception e)
                {
                    Debug.LogError("NetworkClient: could not read " + typeof(T).FullName + "; message dropped. " + e);
                    return;
                }
                try
                {
                    handler(message);
                }
                catch (Exception e)
                {
                    Debug.LogError("NetworkClient: the handler for " + typeof(T).FullName + " threw. " + e);
                }
            };
        }

        internal static void Enqueue(byte[] bytes) => Queue.Add(bytes);

        /// <summary>
        /// Called by the engine's frame loop at the start of every frame. Delivers the messages
        /// queued before this call; ones sent while handling them wait for the next frame.
        /// </summary>
        internal static void ProcessQueued()
        {
            byte[][] batch = Queue.ToArray();
            Queue.Clear();
            foreach (byte[] bytes in batch)
            {
                if (!active)
                {
                    return;
                }
                var reader = new NetworkReader(bytes);
                ushort id = reader.ReadUShort();
                if (Handlers.TryGetValue(id, out Action<NetworkReader> handle))
                {
                    handle(reader);
                }
                else
                {
                    Debug.LogWarning("NetworkClient: no handler for message id " + id + "; message dropped.");
                }
            }
        }

        /// <summary>The client side of NetworkServer.StopHost.</summary>
        internal static void Shutdown()
        {
            active = false;
            spawned.Clear();
            Handlers.Clear();
            Queue.Clear();
        }
    }
}
