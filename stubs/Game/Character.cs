// Stand-in for the game's Character: the body that stands on the ground, walks, jogs and sprints, falls,
// takes fall damage and dies. Player and Humanoid build on it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    // Speeds in m/s, as the game tunes a human.
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    // How fast the speed on the ground follows the input (m/s²), and the little steering there is in the air.
    public float m_acceleration = 20f;
    public float m_airControl = 2f;
    public float m_turnSpeed = 360f; // degrees a second
    public float m_jumpForce = 6f;
    public float m_jumpStaminaUsage = 10f;
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_slideEffects = new EffectList();

    // A fall up to this height does no harm; past it, the damage grows to all of a human's health 16 m further.
    public const float SafeFall = 4f;
    public const float MaxHealth = 100f;

    private static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");
    private static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");

    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected SEMan m_seman;
    protected Transform m_visual;

    // What the controls ask for (set by Player.SetControls): the move direction in the world, and sprint held.
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_running;
    // The horizontal velocity the legs give, eased toward what the input asks.
    protected Vector3 m_currentVel;
    // Set by whatever runs the body along a wall: sprinting then costs no stamina.
    protected bool m_wallRunning;
    // Raised while the body slides; the slide effects play while it is up. Cleared every step.
    protected bool m_sliding;
    protected float m_health = MaxHealth;
    private bool m_dead;

    // Ground contact: gathered by OnCollisionStay during the physics step, read at the next fixed update.
    private bool m_groundContact;
    private Vector3 m_groundContactNormal;
    private Collider m_groundContactCollider;
    private bool m_onGround;
    protected Collider m_lastGroundCollider;
    protected Vector3 m_lastGroundNormal = Vector3.up;
    // While airborne the highest point of the fall so far; on the ground the height of the feet.
    protected float m_maxAirAltitude;
    private Vector3 m_groundTiltNormal = Vector3.up;
    private float m_nextSlideEffect;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        m_visual = transform.Find("Visual");
        m_maxAirAltitude = transform.position.y;
        m_lookDir = transform.forward;
        // Put down with the feet on something, the body stands on it from the start.
        if (Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out var hit, 0.15f)
            && hit.normal.y > 0.6f)
        {
            m_onGround = true;
            m_lastGroundCollider = hit.collider;
            m_lastGroundNormal = hit.normal;
        }
    }

    // The body is simulated only where its ZDO is owned; elsewhere it stays where the network puts it.
    protected bool IsOwner()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo == null || zdo.IsOwner();
    }

    protected void FixedUpdate()
    {
        if (m_body == null) return;
        if (!IsOwner()) { m_body.isKinematic = true; return; }
        float dt = Time.fixedDeltaTime;
        m_sliding = false;
        UpdateGroundContact();
        CheckDeath();
        UpdateMotion(dt);
        UpdateGroundTilt(dt);
        if (m_sliding && Time.time >= m_nextSlideEffect)
        {
            m_nextSlideEffect = Time.time + 0.2f;
            m_slideEffects.Create(transform.position, transform.rotation, transform, 1f, -1, GetZDOID());
        }
        CustomFixedUpdate(dt);
    }

    // What a kind of character adds to the fixed step after the motion.
    protected virtual void CustomFixedUpdate(float dt) { }

    // A contact whose normal points mostly up is ground; the steepest-up one of the step is kept.
    protected void OnCollisionStay(Collision collision)
    {
        foreach (var contact in collision.contacts)
        {
            if (contact.normal.y <= 0.6f) continue;
            if (m_groundContact && contact.normal.y <= m_groundContactNormal.y) continue;
            m_groundContact = true;
            m_groundContactNormal = contact.normal;
            m_groundContactCollider = collision.collider;
        }
    }

    // Takes the contact of the last physics step: on the ground or not, the landing and its fall damage, and
    // the top of the fall.
    private void UpdateGroundContact()
    {
        bool was = m_onGround;
        m_onGround = m_groundContact;
        m_groundContact = false;
        float feet = transform.position.y;
        if (!m_onGround)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, feet);
            return;
        }
        m_lastGroundNormal = m_groundContactNormal;
        m_lastGroundCollider = m_groundContactCollider;
        float fall = m_maxAirAltitude - feet;
        if (!was && fall > SafeFall)
        {
            float damage = Mathf.Clamp01((fall - SafeFall) / 16f) * 100f;
            // Status effects (and mods) may change the damage of a fall.
            m_seman.ModifyFallDamage(damage, ref damage);
            if (damage > 0f) m_health = Mathf.Max(0f, m_health - damage);
        }
        m_maxAirAltitude = feet;
    }

    private void CheckDeath()
    {
        if (m_dead || m_health > 0f) return;
        m_dead = true;
        OnDeath();
    }

    protected virtual void OnDeath() { }

    // The legs: eases the horizontal velocity toward jog, sprint or crouch speed along the move direction. On the
    // ground the body moves with it and turns toward where it goes; in the air it keeps its speed and steers a little.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt)
    {
        m_running = CheckRun(m_moveDir, dt);
        float speed = IsCrouching() ? m_crouchSpeed : m_running ? m_runSpeed * GetRunSpeedFactor() : m_speed;
        var target = m_moveDir * speed;
        var v = m_body.linearVelocity;
        if (IsOnGround())
        {
            m_currentVel = Vector3.MoveTowards(m_currentVel, target, m_acceleration * dt);
            m_body.linearVelocity = new Vector3(m_currentVel.x, v.y, m_currentVel.z);
            var facing = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
            if (facing.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(facing.normalized), m_turnSpeed * dt);
        }
        else
        {
            var flat = new Vector3(v.x, 0f, v.z);
            if (m_moveDir.sqrMagnitude > 0.01f) flat = Vector3.MoveTowards(flat, target, m_airControl * dt);
            m_body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
            m_currentVel = flat;
        }
        // The animator follows the legs: the feet down on the ground, and the speed they carry the body at.
        if (m_zanim != null)
        {
            m_zanim.SetBool(s_onGround, IsOnGround());
            m_zanim.SetFloat(s_forwardSpeed, IsOnGround() ? m_currentVel.magnitude : 0f);
        }
    }

    // Tilts the visual body toward the ground it stands on (a third of the way stays upright), easing there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundTilt(float dt)
    {
        if (m_visual == null) return;
        var target = (Vector3.up * 0.35f + m_lastGroundNormal * 0.65f).normalized;
        m_groundTiltNormal = Vector3.Lerp(m_groundTiltNormal, target, Mathf.Clamp01(10f * dt)).normalized;
        m_visual.rotation = Quaternion.FromToRotation(Vector3.up, m_groundTiltNormal) * transform.rotation;
    }

    // Sprinting needs sprint held, a direction to go, and neither a crouch nor a dodge.
    protected virtual bool CheckRun(Vector3 moveDir, float dt)
    {
        return m_run && moveDir.magnitude >= 0.1f && !IsCrouching() && !IsEncumbered() && !InDodge();
    }

    // The sprint speed grows a quarter with the Run skill.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetRunSpeedFactor() => 1f + GetSkillFactor(Skills.SkillType.Run) * 0.25f;

    public bool IsOnGround() => m_onGround;
    public bool IsRunning() => m_running;
    public virtual bool IsCrouching() => false;
    public virtual bool InDodge() => false;
    public Vector3 GetLookDir() => m_lookDir;
    public CapsuleCollider GetCollider() => m_collider;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public Vector3 GetLastGroundNormal() => m_lastGroundNormal;
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    // Death follows at the next fixed step when health reaches 0.
    public void SetHealth(float health) => m_health = Mathf.Clamp(health, 0f, MaxHealth);
    public bool IsDead() => m_health <= 0f;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public ZDOID GetZDOID()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    // Nothing in this world carries, swims, rides, fights, flies or plays cutscenes: these states never come up.
    public bool IsEncumbered() => false;
    public bool IsSwimming() => false;
    public bool IsAttached() => false;
    public bool IsRiding() => false;
    public bool InAttack() => false;
    public bool IsBlocking() => false;
    public bool IsStaggering() => false;
    public bool IsKnockedBack() => false;
    public bool IsDebugFlying() => false;
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool CanMove() => !IsDead() && !IsStaggering() && !InAttack();
}
