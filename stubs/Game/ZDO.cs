// Stand-in for the game's ZDO: the networked data of one object (here a player), values kept by
// the hash of their name. The owner is the session that may write it; a new ZDO belongs to this
// session. Values of each type are kept apart, as the game does: a float and an int under the same
// key are two values.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    // This game session's id; a ZDO whose m_owner is another id belongs to another player's PC.
    public static long SessionID = 1;

    static uint s_nextId;

    public ZDOID m_uid;
    public long m_owner;

    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

    public ZDO()
    {
        m_owner = SessionID;
        m_uid = new ZDOID(SessionID, ++s_nextId);
    }

    public bool IsOwner() => m_owner == SessionID;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;

    // The game keeps a bool as an int (1 or 0).
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;

    // okForNotOwner is the caller saying that writing someone else's ZDO is meant; the stand-in
    // writes either way, the ownership check being the caller's.
    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        if (m_ints.TryGetValue(hash, out int old) && old == value) return;
        m_ints[hash] = value;
    }

    public void Set(int hash, float value)
    {
        if (m_floats.TryGetValue(hash, out float old) && old == value) return;
        m_floats[hash] = value;
    }

    public void Set(int hash, Vector3 value)
    {
        if (m_vec3.TryGetValue(hash, out Vector3 old) && old == value) return;
        m_vec3[hash] = value;
    }

    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
}

// Stand-in for the game's ZDOID: the id of a ZDO, made of the session that made it and a number.
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}
