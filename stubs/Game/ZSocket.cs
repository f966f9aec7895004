// Stand-in for the game's network connections: ZSocket (one TCP connection on 127.0.0.1 carrying
// length-prefixed frames), ZRpc (named calls over a socket) and ZNetPeer (the other end of a
// connection as the game knows it).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// One connection. Frames are an int length then the bytes of a ZPackage. The connecting side opens
/// with a frame holding its platform id, which the accepting side keeps as the host name.
/// </summary>
public class ZSocket
{
    private readonly Socket _socket;
    private string _hostName;
    private readonly List<byte> _in = new List<byte>();
    private readonly byte[] _buffer = new byte[64 * 1024];
    private bool _closed;

    /// <summary>An accepted connection; its host name comes with the first frame.</summary>
    public ZSocket(Socket socket)
    {
        _socket = socket;
        _socket.NoDelay = true;
    }

    /// <summary>Connects to a server and introduces itself with the given id.</summary>
    public static ZSocket Connect(string host, int port, string id)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Connect(host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host), port);
        var socket = new ZSocket(s) { _hostName = host + ":" + port };
        var hello = new ZPackage();
        hello.Write(id ?? "");
        socket.Send(hello);
        return socket;
    }

    /// <summary>The other end's id (a client's platform id, or the server's address).</summary>
    public string GetHostName() => _hostName ?? "";

    public bool IsConnected() => !_closed;

    public void Send(ZPackage pkg)
    {
        if (_closed) return;
        byte[] data = pkg.GetArray();
        try
        {
            _socket.Send(BitConverter.GetBytes(data.Length));
            _socket.Send(data);
        }
        catch (SocketException) { Close(); }
    }

    /// <summary>The next whole frame, or null. Never blocks.</summary>
    public ZPackage Recv()
    {
        while (true)
        {
            if (_in.Count >= 4)
            {
                int n = BitConverter.ToInt32(_in.GetRange(0, 4).ToArray(), 0);
                if (_in.Count >= 4 + n)
                {
                    byte[] frame = _in.GetRange(4, n).ToArray();
                    _in.RemoveRange(0, 4 + n);
                    var pkg = new ZPackage(frame);
                    if (_hostName != null) return pkg;
                    _hostName = pkg.ReadString();
                    continue;
                }
            }
            if (_closed) return null;
            try
            {
                if (_socket.Available == 0)
                {
                    if (!_socket.Poll(0, SelectMode.SelectRead)) return null;
                    // Readable with nothing to read: the other end has closed.
                    if (_socket.Available == 0) { Close(); return null; }
                }
                int read = _socket.Receive(_buffer);
                if (read <= 0) { Close(); return null; }
                _in.AddRange(new ArraySegment<byte>(_buffer, 0, read));
            }
            catch (SocketException) { Close(); return null; }
            catch (ObjectDisposedException) { _closed = true; return null; }
        }
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        _socket.Close();
    }
}

/// <summary>Named calls over one socket; each call carries one ZPackage.</summary>
public class ZRpc
{
    private readonly ZSocket _socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ZSocket socket) { _socket = socket; }

    public void Register(string name, Action<ZRpc, ZPackage> f) => _functions[name] = f;

    public void Invoke(string method, ZPackage pkg)
    {
        var msg = new ZPackage();
        msg.Write(method);
        msg.Write(pkg);
        _socket.Send(msg);
    }

    /// <summary>Runs the calls that have arrived. False once the connection is gone.</summary>
    public bool Update()
    {
        ZPackage msg;
        while ((msg = _socket.Recv()) != null)
        {
            string method = msg.ReadString();
            ZPackage pkg = msg.ReadPackage();
            if (_functions.TryGetValue(method, out var f)) f(this, pkg);
        }
        return _socket.IsConnected();
    }
}

/// <summary>The other end of a connection: its uid and player name once its peer info has arrived.</summary>
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    /// <summary>True on a client for its connection to the server.</summary>
    public bool m_server;

    public ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;
}
