// Stand-in for the game's ZNet: the connection between a dedicated server and its clients, each
// in its own process, over TCP on 127.0.0.1 only. Background threads accept connections and read
// messages into a queue; Update, on the frame loop, takes in new peers and hands the messages to
// ZRoutedRpc, so handlers run with the game's other code. When a client loses its server, its
// ZNet is destroyed (the game goes back to the menu); the server forgets a client that left.
//
// On the wire every message is a length-prefixed byte array: a 4-byte count, then that many bytes.
// The first message each side sends is a hello carrying its uid; a connection counts as a peer
// (GetPeers) once its hello has arrived.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    const byte Hello = 1;
    const byte Rpc = 2;
    const int MaxMessage = 64 * 1024 * 1024;
    // A client keeps trying to reach a server that is not listening yet for this long.
    const int ConnectSeconds = 10;

    bool m_isServer;
    long m_uid;
    int m_port;
    volatile bool m_closed;
    volatile bool m_connectFailed;
    TcpListener m_listener;

    // Peers whose hello has arrived; the connections also hold those still waiting for it.
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly List<ZNetPeer> m_connections = new List<ZNetPeer>();
    readonly ConcurrentQueue<ZNetPeer> m_newConnections = new ConcurrentQueue<ZNetPeer>();
    // A message from a peer; null bytes mean its connection ended.
    readonly ConcurrentQueue<(ZNetPeer peer, byte[] data)> m_inbox = new ConcurrentQueue<(ZNetPeer, byte[])>();

    // A dedicated server (no player of its own) listening on 127.0.0.1:port.
    public static ZNet StartServer(int port)
    {
        ZNet net = Make("_ZNet server", true, port);
        net.m_listener = new TcpListener(IPAddress.Loopback, port);
        net.m_listener.Start();
        net.Background("ZNet accept", net.AcceptLoop);
        Debug.Log("ZNet: server listening on 127.0.0.1:" + port);
        return net;
    }

    // A client of the server on 127.0.0.1:port. The connection is made in the background; the
    // server shows up in GetPeers once it has answered.
    public static ZNet Connect(int port)
    {
        ZNet net = Make("_ZNet client", false, port);
        net.Background("ZNet connect", net.ConnectLoop);
        return net;
    }

    static ZNet Make(string name, bool server, int port)
    {
        if (instance != null) Destroy(instance.gameObject);
        var go = new GameObject(name);
        ZNet net = go.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_port = port;
        net.m_uid = System.Random.Shared.NextInt64(1, long.MaxValue);
        ZRoutedRpc.instance = new ZRoutedRpc(net, server, net.m_uid);
        return net;
    }

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        m_closed = true;
        try { m_listener?.Stop(); } catch (SocketException) { }
        foreach (ZNetPeer peer in m_connections) peer.Close();
        while (m_newConnections.TryDequeue(out ZNetPeer pending)) pending.Close();
        m_connections.Clear();
        m_peers.Clear();
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    void Update()
    {
        while (m_newConnections.TryDequeue(out ZNetPeer peer))
        {
            m_connections.Add(peer);
            var hello = new ZPackage();
            hello.Write(Hello);
            hello.Write(m_uid);
            Send(peer, hello);
        }

        // Only what had arrived when this frame began; later messages wait for the next frame.
        for (int n = m_inbox.Count; n > 0 && !m_closed && m_inbox.TryDequeue(out var message); n--)
        {
            if (message.data == null) Lost(message.peer);
            else Receive(message.peer, message.data);
        }

        if (m_connectFailed && !m_closed)
        {
            Debug.Log("ZNet: could not reach the server on 127.0.0.1:" + m_port);
            Destroy(gameObject);
        }
    }

    void Receive(ZNetPeer peer, byte[] data)
    {
        if (!m_connections.Contains(peer)) return;
        var p = new ZPackage(data);
        byte kind = p.ReadByte();
        if (kind == Hello)
        {
            if (peer.m_ready) return;
            peer.m_uid = p.ReadLong();
            peer.m_ready = true;
            m_peers.Add(peer);
            Debug.Log(m_isServer ? "ZNet: client " + peer.m_uid + " joined" : "ZNet: connected to the server on 127.0.0.1:" + m_port);
        }
        else if (kind == Rpc && peer.m_ready)
        {
            long sender = p.ReadLong();
            long target = p.ReadLong();
            string method = p.ReadString();
            byte[] args = p.ReadByteArray();
            ZRoutedRpc.instance?.Route(peer, sender, target, method, args);
        }
    }

    // A connection ended: the server forgets the client; a client without its server is done.
    void Lost(ZNetPeer peer)
    {
        if (!m_connections.Remove(peer)) return;
        m_peers.Remove(peer);
        peer.Close();
        if (m_isServer)
        {
            Debug.Log("ZNet: client " + peer.m_uid + " left");
            return;
        }
        Debug.Log("ZNet: the connection to the server ended");
        Destroy(gameObject);
    }

    internal void SendRPC(ZNetPeer peer, long sender, long target, string method, byte[] args)
    {
        var p = new ZPackage();
        p.Write(Rpc);
        p.Write(sender);
        p.Write(target);
        p.Write(method);
        p.Write(args);
        Send(peer, p);
    }

    // A failed send means the connection is gone; the reader reports it, and then it is dropped.
    void Send(ZNetPeer peer, ZPackage package)
    {
        try { peer.Send(package.GetArray()); }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
            peer.Close();
        }
    }

    void Background(string name, ThreadStart work)
    {
        new Thread(work) { IsBackground = true, Name = name }.Start();
    }

    void AcceptLoop()
    {
        try
        {
            while (!m_closed)
            {
                TcpClient client = m_listener.AcceptTcpClient();
                Open(new ZNetPeer(client));
            }
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            // The listener was stopped.
        }
    }

    void ConnectLoop()
    {
        var clock = Stopwatch.StartNew();
        while (!m_closed)
        {
            var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, m_port);
                Open(new ZNetPeer(client));
                return;
            }
            catch (SocketException)
            {
                client.Dispose();
                if (clock.Elapsed.TotalSeconds > ConnectSeconds) break;
                Thread.Sleep(200);
            }
        }
        m_connectFailed = true;
    }

    // A new connection: its reader starts at once, and Update takes it in as a peer.
    void Open(ZNetPeer peer)
    {
        if (m_closed)
        {
            peer.Close();
            return;
        }
        m_newConnections.Enqueue(peer);
        Background("ZNet read", () => ReadLoop(peer));
    }

    void ReadLoop(ZNetPeer peer)
    {
        var count = new byte[4];
        try
        {
            while (!m_closed)
            {
                peer.m_stream.ReadExactly(count, 0, 4);
                int length = BitConverter.ToInt32(count, 0);
                if (length < 0 || length > MaxMessage) break;
                var data = new byte[length];
                peer.m_stream.ReadExactly(data, 0, length);
                m_inbox.Enqueue((peer, data));
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is EndOfStreamException)
        {
            // The other side closed, or this side did.
        }
        m_inbox.Enqueue((peer, null));
    }
}

// Stand-in for the game's ZNetPeer: one connection, known by the uid of the PC at its other end.
public class ZNetPeer
{
    public long m_uid;
    internal bool m_ready;
    internal readonly TcpClient m_socket;
    internal readonly NetworkStream m_stream;
    readonly object m_sendLock = new object();

    internal ZNetPeer(TcpClient socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_stream = socket.GetStream();
    }

    internal void Send(byte[] data)
    {
        lock (m_sendLock)
        {
            m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            m_stream.Write(data, 0, data.Length);
        }
    }

    internal void Close()
    {
        try { m_socket.Close(); } catch (Exception) { }
    }
}
