// Stand-in for the game's FootStep: the sound of a body's steps. While the body's walk or run
// animation plays (the animator has the feet down and a forward speed; in the game its events
// bring each foot down) it takes a step with each foot in turn, chooses the step effect for the
// ground underfoot and the way the body moves, and sends it to everybody through the "Step" RPC;
// receiving the RPC plays the effect, which here means recording it in m_played.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    [Flags]
    public enum GroundMaterial
    {
        None = 0,
        Default = 1,
        Water = 2,
        Stone = 4,
        Wood = 8,
        Snow = 16,
        Mud = 32,
        Grass = 64,
        GenericGround = 128,
        Metal = 256,
        Tar = 512,
        Ash = 1024,
        Lava = 2048,
        Everything = Default | Water | Stone | Wood | Snow | Mud | Grass | GenericGround | Metal | Tar | Ash | Lava,
    }

    [Flags]
    public enum MotionType
    {
        Jog = 1,
        Run = 2,
        Sneak = 4,
        Climbing = 8,
        Swimming = 16,
        Land = 32,
        Walk = 64,
    }

    // One kind of step sound: the grounds and the motions it is for.
    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType;
        public GroundMaterial m_material;

        public StepEffect(string name, GroundMaterial material, MotionType motion)
        {
            m_name = name;
            m_material = material;
            m_motionType = motion;
        }
    }

    // A step that played: the chosen effect's name, the grounds and motions that effect is for
    // (all a receiver knows from the index it was sent), and where the foot came down.
    public struct PlayedStep
    {
        public string effect;
        public GroundMaterial material;
        public MotionType motion;
        public Vector3 point;
        public float time;
    }

    const GroundMaterial Ground = GroundMaterial.Default | GroundMaterial.GenericGround | GroundMaterial.Grass |
                                  GroundMaterial.Mud | GroundMaterial.Snow | GroundMaterial.Tar |
                                  GroundMaterial.Lava;
    // The list keeps only the latest steps, so a long run does not grow it without end.
    const int MaxPlayed = 500;

    // The feet bones, given by whoever builds the body.
    public Transform[] m_feet = new Transform[0];
    public List<StepEffect> m_stepEffects;
    public readonly List<PlayedStep> m_played = new List<PlayedStep>();

    static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");
    static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");

    ZNetView m_nview;
    ZSyncAnimation m_zanim;
    bool m_registered;
    Character m_character;
    Rigidbody m_body;
    float m_stepTimer;
    int m_nextFoot;

    void Awake()
    {
        // The first effect whose grounds and motions both fit is played. Each ground has its own
        // effect for each way of moving, so a landing is not played as a walk, and a received
        // step tells which ground and motion it was for.
        var grounds = new (string name, GroundMaterial material)[]
        {
            ("wood", GroundMaterial.Wood), ("stone", GroundMaterial.Stone), ("metal", GroundMaterial.Metal),
            ("ash", GroundMaterial.Ash), ("ground", Ground), ("water", GroundMaterial.Water),
        };
        var motions = new (string name, MotionType motion)[]
        {
            ("jog", MotionType.Jog | MotionType.Walk), ("run", MotionType.Run), ("sneak", MotionType.Sneak),
            ("land", MotionType.Land),
        };
        m_stepEffects = new List<StepEffect>();
        foreach (var g in grounds)
            foreach (var m in motions)
                m_stepEffects.Add(new StepEffect("footstep_" + g.name + "_" + m.name, g.material, m.motion));
        m_stepEffects.Add(new StepEffect("footstep_water_swim", GroundMaterial.Water, MotionType.Swimming));
        Register();
    }

    // The ZNetView may be added after this component; then the RPC is registered on the first
    // Update instead.
    void Register()
    {
        if (m_registered) return;
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview == null) return;
        m_nview.Register<int, Vector3>("Step", RPC_Step);
        m_registered = true;
    }

    void Update()
    {
        Register();
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        if (m_character == null || m_body == null || m_zanim == null || !m_zanim.GetBool(s_onGround))
        {
            m_stepTimer = 0f;
            return;
        }

        Vector3 v = m_body.linearVelocity;
        v.y = 0f;
        if (v.magnitude <= 0.5f || m_zanim.GetFloat(s_forwardSpeed) <= 0.5f)
        {
            m_stepTimer = 0f;
            return;
        }

        m_stepTimer += Time.deltaTime;
        float every = m_character.IsRunning() ? 0.3f : 0.45f;
        if (m_stepTimer < every) return;
        m_stepTimer -= every;

        Transform foot = m_feet != null && m_feet.Length > 0 ? m_feet[m_nextFoot % m_feet.Length] : transform;
        m_nextFoot = (m_nextFoot + 1) % Math.Max(1, m_feet != null ? m_feet.Length : 1);
        OnFoot(foot != null ? foot : transform);
    }

    // One foot coming down on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnFoot(Transform foot)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null) return;

        GroundMaterial material = GroundUnder(m_character, foot.position);
        MotionType motion = m_character.IsRunning() ? MotionType.Run
            : m_character.IsCrouching() ? MotionType.Sneak
            : MotionType.Jog;
        int effect = FindBestStepEffect(material, motion);
        if (effect < 0) return;
        m_nview.InvokeRPC(ZNetView.Everybody, "Step", effect, foot.position);
    }

    // The ground the character last stood on: terrain says its own, a collider can carry a
    // material, a building piece is what it is built of; anything else is plain ground.
    static GroundMaterial GroundUnder(Character character, Vector3 point)
    {
        Collider c = character.GetLastGroundCollider();
        if (c == null) return GroundMaterial.Default;
        Heightmap terrain = c.GetComponent<Heightmap>();
        if (terrain != null) return terrain.GetGroundMaterial(character.GetLastGroundNormal(), point, 0.6f);
        FootStepCollider custom = c.GetComponent<FootStepCollider>();
        if (custom != null) return custom.m_material;
        WearNTear piece = c.GetComponentInParent<WearNTear>();
        if (piece == null) return GroundMaterial.Default;
        switch (piece.m_materialType)
        {
            case WearNTear.MaterialType.Wood:
            case WearNTear.MaterialType.HardWood:
                return GroundMaterial.Wood;
            case WearNTear.MaterialType.Iron:
                return GroundMaterial.Metal;
            case WearNTear.MaterialType.Ashwood:
                return GroundMaterial.Ash;
            default:
                return GroundMaterial.Stone;
        }
    }

    // The index of the first effect made for both this ground and this motion; -1 when none is.
    int FindBestStepEffect(GroundMaterial material, MotionType motion)
    {
        for (int i = 0; i < m_stepEffects.Count; i++)
        {
            StepEffect e = m_stepEffects[i];
            if ((e.m_material & material) != 0 && (e.m_motionType & motion) != 0) return i;
        }
        return -1;
    }

    void RPC_Step(long sender, int effectIndex, Vector3 point)
    {
        if (effectIndex < 0 || effectIndex >= m_stepEffects.Count) return;
        StepEffect e = m_stepEffects[effectIndex];
        if (m_played.Count >= MaxPlayed) m_played.RemoveAt(0);
        m_played.Add(new PlayedStep
        {
            effect = e.m_name, material = e.m_material, motion = e.m_motionType, point = point, time = Time.time,
        });
    }
}

// Stand-in for the game's FootStepCollider: a collider that says which ground it is for steps.
public class FootStepCollider : MonoBehaviour
{
    public FootStep.GroundMaterial m_material = FootStep.GroundMaterial.Default;
}
