// Stand-in for the game's ZNetPeer: a player in the game as the network knows it (ids, name,
// character object), with its RPC channel.
using System;
using System.Collections.Generic;

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public ZRpc m_rpc = new ZRpc();

    // A peer exists here only once it has joined the game.
    public bool IsReady() => true;
}

// Stand-in for the game's ZRpc: a peer's channel of named calls.
public class ZRpc
{
    private readonly Dictionary<string, Action<object[]>> m_functions = new Dictionary<string, Action<object[]>>();

    public void Register(string method, Action<object[]> handler) => m_functions[method] = handler;

    public void Invoke(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Action<object[]> handler)) handler(parameters);
    }
}
