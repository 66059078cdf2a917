// Stand-in for the Mirror networking library's server side (NetworkServer): a small working
// replacement written from its callers. Only host mode exists: the server and its own client in
// one process, with messages handed over through NetworkClient's queue.
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        private static uint _nextNetId = 1;

        public static bool active { get; internal set; }

        /// <summary>Whether the server accepts remote connections.</summary>
        public static bool listen { get; internal set; }

        /// <summary>Stand-in only: the host's entry. Starts the server and connects its own client.</summary>
        public static void StartHost()
        {
            active = true;
            listen = true;
            NetworkClient.active = true;
        }

        /// <summary>
        /// Stand-in only: the host's entry. Stops both sides: spawned objects are forgotten (not
        /// destroyed), netIds start again at 1, and the client drops its handlers and unread messages.
        /// </summary>
        public static void StopHost()
        {
            active = false;
            listen = false;
            _nextNetId = 1;
            NetworkClient.Shutdown();
        }

        public static void Spawn(GameObject obj)
        {
            if (!active)
            {
                Debug.LogError("NetworkServer.Spawn: the server is not active; cannot spawn " + obj?.name + ".");
                return;
            }
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError("NetworkServer.Spawn: " + obj?.name + " has no NetworkIdentity.");
                return;
            }
            // Checked through spawned, not netId alone: a copy of a spawned object carries its netId.
            if (NetworkClient.spawned.TryGetValue(identity.netId, out NetworkIdentity known) && known == identity)
            {
                Debug.LogWarning("NetworkServer.Spawn: " + obj.name + " is already spawned (netId " + identity.netId + ").");
                return;
            }
            identity.netId = _nextNetId++;
            NetworkClient.spawned[identity.netId] = identity;
        }

        public static void Destroy(GameObject obj)
        {
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy: the server is not active; only the server can destroy networked objects.");
                return;
            }
            if (obj == null)
            {
                Debug.LogWarning("NetworkServer.Destroy: the object is null.");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("NetworkServer.Destroy: " + obj.name + " has no NetworkIdentity.");
                return;
            }
            NetworkClient.spawned.Remove(identity.netId);
            Object.Destroy(obj);
        }

        /// <summary>
        /// Writes the message id and the message (with Writer&lt;T&gt;.write) and hands the bytes to
        /// each connected client; here that is the host's own client, which reads them next frame.
        /// </summary>
        public static void SendToAll<T>(T message) where T : struct, NetworkMessage
        {
            if (!active)
            {
                Debug.LogWarning("NetworkServer.SendToAll<" + typeof(T).Name + ">: the server is not active.");
                return;
            }
            var write = Writer<T>.write
                ?? throw new System.InvalidOperationException("No Writer<" + typeof(T).FullName + ">.write assigned.");
            var writer = new NetworkWriter();
            writer.WriteUShort(MessageId<T>.Value);
            write(writer, message);
            if (NetworkClient.active)
            {
                NetworkClient.Enqueue(writer.ToArray());
            }
        }
    }
}
