// Stand-in for the game's EffectList, a set of sounds and particles played together (a jump, a
// landing). Nothing is heard or seen here: each Create is recorded, where and for whom, so the
// host and a test can tell that the effect played.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    public struct Played
    {
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent;
        public float scale;
        public int variant;
        public ZDOID zdoid;
        public float time;
    }

    // Every Create of every effect list, for a quick count.
    public static int s_created;

    public readonly List<Played> m_played = new List<Played>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID zdoid = default)
    {
        s_created++;
        m_played.Add(new Played
        {
            position = basePos, rotation = baseRot, parent = baseParent, scale = scale, variant = variant,
            zdoid = zdoid, time = Time.time,
        });
        // The game gives back the objects it spawned; there are none here.
        return new GameObject[0];
    }
}
