// Stand-in for the game's ZSyncAnimation, which sets the body's animation parameters and shares
// them with the other players. Here the parameters are kept by hash, so the code and a test can
// read back what was set. It also stands for the body's Animator writing the pose: in the game the
// animation puts every bone of Visual/Armature in place each frame, before LateUpdate, so whatever
// a LateUpdate turned a bone to lasts one frame; here the pose the body was built with is put back.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly List<(Transform bone, Vector3 position, Quaternion rotation)> m_pose = new List<(Transform, Vector3, Quaternion)>();

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetBool(int hash, bool value) => m_bools[hash] = value;

    public void SetFloat(int hash, float value) => m_floats[hash] = value;

    public bool GetBool(int hash) => m_bools.TryGetValue(hash, out bool v) && v;

    public float GetFloat(int hash) => m_floats.TryGetValue(hash, out float v) ? v : 0f;

    // Runs after Update and before LateUpdate, where the engine animates. The bones are taken as
    // they are the first time (the body is built before its first frame).
    void FixedUpdate()
    {
        if (m_pose.Count == 0)
        {
            Transform armature = transform.Find("Visual/Armature");
            if (armature == null) return;
            foreach (Transform bone in armature.GetComponentsInChildren<Transform>(true))
                m_pose.Add((bone, bone.localPosition, bone.localRotation));
        }
        foreach (var (bone, position, rotation) in m_pose)
        {
            if (bone == null) continue;
            bone.localPosition = position;
            bone.localRotation = rotation;
        }
    }
}
