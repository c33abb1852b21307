// Stand-in for LethalNetworkAPI, for one process: the host is also its own and only client, so what it sends to
// the clients is delivered here at once.
using System;

namespace LethalNetworkAPI
{
    public sealed class LNetworkVariable<T>
    {
        public T Value { get; set; }

        public static LNetworkVariable<T> Connect(string identifier, T defaultValue = default)
        {
            return new LNetworkVariable<T> { Value = defaultValue };
        }
    }

    public sealed class LNetworkMessage<T>
    {
        private Action<T> _onClientReceived;

        public static LNetworkMessage<T> Connect(string identifier, Action<T, ulong> onServerReceived = null, Action<T> onClientReceived = null)
        {
            return new LNetworkMessage<T> { _onClientReceived = onClientReceived };
        }

        public void SendClients(T data) => _onClientReceived?.Invoke(data);
    }

    public sealed class LNetworkEvent
    {
        private Action _onClientReceived;

        public static LNetworkEvent Connect(string identifier, Action<ulong> onServerReceived = null, Action onClientReceived = null)
        {
            return new LNetworkEvent { _onClientReceived = onClientReceived };
        }

        public void InvokeClients() => _onClientReceived?.Invoke();
    }
}

namespace LethalNetworkAPI.Utils
{
    public static class LNetworkUtils
    {
        // Raised when this machine's network starts; true on the host.
        public static Action<bool> OnNetworkStart;
    }
}
