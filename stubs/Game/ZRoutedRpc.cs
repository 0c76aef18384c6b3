// Stand-in for the game's ZRoutedRpc: calls by name between the server and the clients. A call
// goes to one peer (by its uid) or to everybody; clients send through the server, which passes on
// what is not for itself. A call's arguments travel in a ZPackage and are read back by the types
// of the handler registered under that name; calls are handled on the frame loop (ZNet.Update).
// As in the game, a call to everybody is handled on the calling PC too.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0;

    public static ZRoutedRpc instance;

    readonly ZNet m_net;
    readonly bool m_server;
    readonly long m_id;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(ZNet net, bool server, long id)
    {
        m_net = net;
        m_server = server;
        m_id = id;
    }

    // Registering a name again replaces its handler, so a plugin that is loaded again takes over.
    public void Register(string name, Action<long> f) => m_functions[name] = (sender, p) => f(sender);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, p) => f(sender, Read<T>(p));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name] = (sender, p) =>
        {
            T a = Read<T>(p);
            f(sender, a, Read<U>(p));
        };

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name] = (sender, p) =>
        {
            T a = Read<T>(p);
            U b = Read<U>(p);
            f(sender, a, b, Read<V>(p));
        };

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object value in parameters ?? Array.Empty<object>()) Write(args, value);
        Route(null, m_id, targetPeerID, methodName, args.GetArray());
    }

    // One call, from this PC (from == null) or received from a peer: handled here when it is for
    // this PC or everybody, and sent on where it has still to go.
    internal void Route(ZNetPeer from, long sender, long target, string method, byte[] args)
    {
        if (m_server)
        {
            foreach (ZNetPeer peer in m_net.GetPeers().ToArray())
                if (peer != from && (target == Everybody || target == peer.m_uid))
                    m_net.SendRPC(peer, sender, target, method, args);
        }
        else if (from == null && target != m_id)
        {
            // A client only knows the server; the server passes the call on.
            foreach (ZNetPeer peer in m_net.GetPeers().ToArray()) m_net.SendRPC(peer, sender, target, method, args);
        }

        if (target == Everybody || target == m_id) Handle(sender, method, args);
    }

    void Handle(long sender, string method, byte[] args)
    {
        if (!m_functions.TryGetValue(method, out var handler)) return;
        // A failing handler is reported and the network goes on, as in the game.
        try { handler(sender, new ZPackage(args)); }
        catch (Exception e) { Debug.LogError("ZRoutedRpc: " + method + " failed: " + e); }
    }

    static void Write(ZPackage p, object value)
    {
        switch (value)
        {
            case int v: p.Write(v); break;
            case long v: p.Write(v); break;
            case float v: p.Write(v); break;
            case bool v: p.Write(v); break;
            case string v: p.Write(v); break;
            case ZPackage v: p.Write(v); break;
            case byte[] v: p.Write(v); break;
            case Vector3 v: p.Write(v); break;
            case null: throw new ArgumentNullException(nameof(value), "ZRoutedRpc: a null argument cannot be sent");
            default: throw new ArgumentException("ZRoutedRpc: cannot send a " + value.GetType().Name);
        }
    }

    static T Read<T>(ZPackage p)
    {
        Type t = typeof(T);
        object v;
        if (t == typeof(int)) v = p.ReadInt();
        else if (t == typeof(long)) v = p.ReadLong();
        else if (t == typeof(float)) v = p.ReadSingle();
        else if (t == typeof(bool)) v = p.ReadBool();
        else if (t == typeof(string)) v = p.ReadString();
        else if (t == typeof(ZPackage)) v = p.ReadPackage();
        else if (t == typeof(byte[])) v = p.ReadByteArray();
        else if (t == typeof(Vector3)) v = p.ReadVector3();
        else throw new ArgumentException("ZRoutedRpc: cannot receive a " + t.Name);
        return (T)v;
    }
}
