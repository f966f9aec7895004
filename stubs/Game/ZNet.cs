// Stand-in for the game's ZNet: the network of a world. A server (dedicated or a player's host)
// listens on 127.0.0.1 when its server is open; a client connects to the server it joined. Sockets
// are pumped every frame from Update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The world's network: peers, the peer-info handshake, the admin list.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set before the world loads: what this ZNet will be.
    public static bool m_isServer = true;
    public static bool m_openServer;
    public static bool m_isDedicated;
    public static int m_hostPort;
    public static string m_serverHost;
    public static int m_serverPort;

    /// <summary>Platform ids of the administrators (the server reads &lt;game dir&gt;/adminlist.txt).</summary>
    public List<string> m_adminList = new List<string>();

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener m_listener;
    private ZRoutedRpc m_routedRpc;
    private long m_uid;
    private string m_worldName;
    private int m_nrOfPlayers;
    private bool m_connectFailed;
    private bool m_isShutdown;

    private void Awake()
    {
        instance = this;
        m_uid = NewUid();
        m_routedRpc = new ZRoutedRpc(m_isServer, m_uid);
        if (m_isServer)
        {
            m_worldName = GameHost.WorldName;
            string file = Path.Combine(GameHost.GameDir, "adminlist.txt");
            if (File.Exists(file))
                m_adminList = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList();
            if (m_openServer)
            {
                m_listener = new TcpListener(IPAddress.Loopback, m_hostPort);
                m_listener.Start();
                System.Console.WriteLine("[game] server listening on 127.0.0.1:" + m_hostPort + ", world " + m_worldName);
            }
            else System.Console.WriteLine("[game] world " + m_worldName + " started");
            return;
        }
        try
        {
            var peer = new ZNetPeer(ZSocket.Connect(m_serverHost, m_serverPort, GameHost.PlatformId), true);
            AddPeer(peer);
            var info = new ZPackage();
            info.Write(m_uid);
            info.Write(GameHost.PlayerName);
            info.Write("");
            peer.m_rpc.Invoke("PeerInfo", info);
            System.Console.WriteLine("[game] connecting to " + m_serverHost + ":" + m_serverPort);
        }
        catch (Exception e)
        {
            System.Console.WriteLine("[game] could not connect to " + m_serverHost + ":" + m_serverPort + ": " + e.Message);
            m_connectFailed = true;
        }
    }

    private static long NewUid()
    {
        long id = 0;
        while (id <= 0) id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        return id;
    }

    private void AddPeer(ZNetPeer peer)
    {
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("RoutedRPC", (rpc, pkg) => m_routedRpc.RPC_RoutedRPC(GetPeer(rpc), pkg));
        peer.m_rpc.Register("NrOfPlayers", (rpc, pkg) => m_nrOfPlayers = pkg.ReadInt());
        m_peers.Add(peer);
    }

    private void Update()
    {
        if (m_isShutdown) return;
        if (m_connectFailed || (!m_isServer && m_peers.Count == 0))
        {
            // The connection is gone: back to the main menu, as when logging out.
            if (!m_connectFailed) System.Console.WriteLine("[game] connection to the server lost");
            m_connectFailed = false;
            Game.instance?.Logout();
            return;
        }
        while (m_listener != null && m_listener.Pending())
            AddPeer(new ZNetPeer(new ZSocket(m_listener.AcceptSocket()), false));
        foreach (ZNetPeer peer in m_peers.ToList())
        {
            if (!m_peers.Contains(peer)) continue;
            if (peer.m_rpc.Update()) continue;
            m_peers.Remove(peer);
            if (m_isServer && peer.IsReady())
            {
                System.Console.WriteLine("[game] player left: " + peer.m_playerName + " (" + peer.m_socket.GetHostName() + ")");
                SendNrOfPlayers();
            }
        }
    }

    /// <summary>
    /// The peer-info handshake. The server learns the client's uid and name, answers with its own,
    /// and the client then loads the world.
    /// </summary>
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string name = pkg.ReadString();
        string world = pkg.ReadString();
        if (m_isServer)
        {
            peer.m_uid = uid;
            peer.m_playerName = name;
            var info = new ZPackage();
            info.Write(m_uid);
            info.Write(m_isDedicated ? "" : GameHost.PlayerName);
            info.Write(m_worldName);
            rpc.Invoke("PeerInfo", info);
            System.Console.WriteLine("[game] player joined: " + name + " (" + peer.m_socket.GetHostName() + ")");
            SendNrOfPlayers();
        }
        else
        {
            peer.m_uid = uid;
            peer.m_playerName = name;
            m_worldName = world;
            System.Console.WriteLine("[game] connected to world " + world);
            GameHost.WorldReady();
        }
    }

    private void SendNrOfPlayers()
    {
        var pkg = new ZPackage();
        pkg.Write(GetNrOfPlayers());
        foreach (ZNetPeer peer in m_peers.Where(p => p.IsReady())) peer.m_rpc.Invoke("NrOfPlayers", pkg);
    }

    /// <summary>Closes every connection and the listener.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Close();
        System.Console.WriteLine("[game] network shut down");
    }

    private void Close()
    {
        m_isShutdown = true;
        m_listener?.Stop();
        m_listener = null;
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
    }

    private void OnDestroy()
    {
        Close();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);

    /// <summary>Players in the world: on a server its ready peers and its own player; a client hears it from the server.</summary>
    public int GetNrOfPlayers() =>
        m_isServer ? m_peers.Count(p => p.IsReady()) + (m_isDedicated ? 0 : 1) : m_nrOfPlayers;

    public bool ListContainsId(List<string> list, string id) => list.Contains(id);
}
