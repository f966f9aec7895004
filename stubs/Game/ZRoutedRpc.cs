// Stand-in for the game's ZRoutedRpc: named calls addressed to a peer uid (0 = everybody), carried as
// (target, sender, method, parameters) through the server, which runs or forwards them.
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Calls routed between the peers of a world by uid.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server, long id)
    {
        instance = this;
        m_server = server;
        m_id = id;
    }

    /// <summary>Registers a handler taking the sender's uid and one parameter.</summary>
    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (sender, pkg) => f(sender, (T)ReadParameter(pkg, typeof(T)));

    /// <summary>The server's uid: its own on the server, else that of the connection to it.</summary>
    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        return ZNet.instance?.GetServerPeer()?.m_uid ?? 0L;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object p in parameters) WriteParameter(args, p);
        var data = new ZPackage();
        data.Write(targetPeerID);
        data.Write(m_id);
        data.Write(methodName);
        data.Write(args);
        if (targetPeerID != m_id)
        {
            // A client sends everything to the server; the server sends to the target or everybody.
            foreach (ZNetPeer peer in Peers())
                if (!m_server || targetPeerID == Everybody || peer.m_uid == targetPeerID)
                    peer.m_rpc.Invoke("RoutedRPC", data);
        }
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(m_id, methodName, args.GetArray());
    }

    /// <summary>A routed call arrived from a connection: run it here, and on the server pass it on.</summary>
    internal void RPC_RoutedRPC(ZNetPeer from, ZPackage data)
    {
        long target = data.ReadLong();
        long sender = data.ReadLong();
        string method = data.ReadString();
        byte[] args = data.ReadByteArray();
        if (m_server && target != m_id)
        {
            foreach (ZNetPeer peer in Peers())
                if (peer != from && (target == Everybody || peer.m_uid == target))
                    peer.m_rpc.Invoke("RoutedRPC", data);
        }
        if (!m_server || target == m_id || target == Everybody) Handle(sender, method, args);
    }

    private static IEnumerable<ZNetPeer> Peers() =>
        ZNet.instance == null ? Enumerable.Empty<ZNetPeer>() : ZNet.instance.GetPeers().Where(p => p.IsReady()).ToList();

    private void Handle(long sender, string method, byte[] args)
    {
        if (m_functions.TryGetValue(method, out var f)) f(sender, new ZPackage(args));
    }

    private static void WriteParameter(ZPackage pkg, object p)
    {
        if (p is ZPackage z) pkg.Write(z);
        else throw new ArgumentException("Unsupported RPC parameter type " + p?.GetType());
    }

    private static object ReadParameter(ZPackage pkg, Type t)
    {
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        throw new ArgumentException("Unsupported RPC parameter type " + t);
    }
}
