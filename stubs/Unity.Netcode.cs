// Stand-in for Unity Netcode: a network manager with no transport. Starting it as host marks this machine as the
// listening server and raises LethalNetworkAPI's network start, as that library does in the game.
namespace Unity.Netcode
{
    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }

        public bool StartHost()
        {
            Singleton = this;
            IsListening = IsServer = true;
            LethalNetworkAPI.Utils.LNetworkUtils.OnNetworkStart?.Invoke(true);
            return true;
        }
    }
}
