// Stand-in for the game's ZSyncAnimation, which sets the body's animation parameters and shares
// them with the other players. Here the parameters are kept by hash, so the code and a test can
// read back what was set.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetBool(int hash, bool value) => m_bools[hash] = value;

    public void SetFloat(int hash, float value) => m_floats[hash] = value;

    public bool GetBool(int hash) => m_bools.TryGetValue(hash, out bool v) && v;

    public float GetFloat(int hash) => m_floats.TryGetValue(hash, out float v) ? v : 0f;
}
