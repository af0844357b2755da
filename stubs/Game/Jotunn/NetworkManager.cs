// Stand-in for Jotunn's NetworkManager and CustomRPC: a named RPC channel with a server and a
// client handler. SendPackage hands a package to the target peer's RPC channel as (sender,
// package); one sent to this peer runs its own handler (the server's on the server).
using System;
using System.Collections;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
            => new CustomRPC(name, serverReceive, clientReceive);
    }
}

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public string Name;
        private readonly Func<long, ZPackage, IEnumerator> m_serverReceive;
        private readonly Func<long, ZPackage, IEnumerator> m_clientReceive;

        public CustomRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            Name = name;
            m_serverReceive = serverReceive;
            m_clientReceive = clientReceive;
        }

        // The receiver reads a copy from its start. A local handler's coroutine runs to its end at once.
        public void SendPackage(long target, ZPackage package)
        {
            ZPackage copy = new ZPackage(package.GetArray());
            if (target != ZNet.GetUID())
            {
                ZNet.instance.GetPeer(target)?.m_rpc.Invoke(Name, ZNet.GetUID(), copy);
                return;
            }
            IEnumerator run = (ZNet.instance.IsServer() ? m_serverReceive : m_clientReceive)(ZNet.GetUID(), copy);
            while (run.MoveNext())
            {
            }
        }
    }
}
