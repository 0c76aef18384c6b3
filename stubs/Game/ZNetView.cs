// Stand-in for the game's ZNetView: joins a GameObject to its ZDO and carries the object's RPCs.
// The stand-in keeps each object on this PC, so an RPC to anybody runs the handlers registered on
// this view, at once.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // The target meaning every client.
    public const long Everybody = 0;

    ZDO m_zdo;
    readonly Dictionary<string, List<Action<long, object[]>>> m_functions =
        new Dictionary<string, List<Action<long, object[]>>>();

    void Awake()
    {
        m_zdo = new ZDO();
    }

    void OnDestroy()
    {
        // A destroyed view's ZDO is gone, so IsValid turns false for whoever still holds it.
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public void Register(string name, Action<long> f) => Add(name, (sender, args) => f(sender));

    public void Register<T>(string name, Action<long, T> f) => Add(name, (sender, args) => f(sender, (T)args[0]));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        Add(name, (sender, args) => f(sender, (T)args[0], (U)args[1]));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        Add(name, (sender, args) => f(sender, (T)args[0], (U)args[1], (V)args[2]));

    void Add(string name, Action<long, object[]> handler)
    {
        if (!m_functions.TryGetValue(name, out var list)) m_functions[name] = list = new List<Action<long, object[]>>();
        list.Add(handler);
    }

    // Every handler registered under the name on this view runs with this session as the sender.
    // An RPC nobody registered is dropped, as the game drops it.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (targetID != Everybody && targetID != ZDO.SessionID && targetID != m_zdo.m_owner) return;
        if (!m_functions.TryGetValue(method, out var list)) return;
        foreach (var handler in list.ToArray()) handler(ZDO.SessionID, parameters ?? Array.Empty<object>());
    }
}
