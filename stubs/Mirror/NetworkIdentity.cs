// Stand-in for the Mirror networking library's NetworkIdentity component: a small working
// replacement written from its callers.
namespace Mirror
{
    public class NetworkIdentity : UnityEngine.MonoBehaviour
    {
        /// <summary>0 until NetworkServer.Spawn gives it one.</summary>
        public uint netId { get; internal set; }

        /// <summary>The prefab's key in NetworkClient.prefabs; set by the host when it registers prefabs.</summary>
        public uint assetId { get; set; }
    }
}
