// Stands in for the game's class ZRoutedRpc: remote calls addressed to a game by its id. With one game here, a call
// reaches this game's handler, from this game's id.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() => instance = this;

    // A name registered twice throws ArgumentException, as in the game.
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name.GetStableHashCode(), f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}
