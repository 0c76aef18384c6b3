// Stand-in for the game's Player (and its TombStone): the local player's buttons turned into controls, the look,
// jumping, crouching, the dodge roll, stamina, skills, messages, death and the tomb stone.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_crouching = ZSyncAnimation.GetHash("crouching");

    public float m_dodgeStaminaUsage = 10f;
    public float m_runStaminaDrain = 10f;  // per second of sprint
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 20f;     // per second, once m_staminaRegenDelay has passed without use
    public float m_staminaRegenDelay = 1f;
    public float m_dodgeTime = 0.6f;
    public float m_dodgeSpeed = 5f;

    private float m_stamina = 100f;
    private float m_staminaRegenTimer;
    // Where the player looks, apart from where the body faces (the camera's yaw).
    private Quaternion m_lookYaw = Quaternion.identity;
    private bool m_crouchToggled;
    private float m_dodgeTimer;
    private Vector3 m_dodgeDir;
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills();
        s_players.Add(this);
        SetMouseLookForward();
    }

    protected void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    // Clears the players list, for a fresh world.
    internal static void ResetStatics()
    {
        s_players.Clear();
        m_localPlayer = null;
    }

    // The local player's buttons, every frame: nothing while input goes elsewhere (a menu) or the player is dead.
    protected void Update()
    {
        if (this != m_localPlayer) return;
        var move = Vector3.zero;
        bool jump = false, crouch = false, run = false;
        if (TakeInput() && !IsDead())
        {
            move.x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
            move.z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
            jump = ZInput.GetButtonDown("Jump");
            crouch = ZInput.GetButtonDown("Crouch");
            run = ZInput.GetButton("Run");
        }
        SetControls(move, false, false, false, false, false, false, jump, crouch, run, false, false);
    }

    // Input goes to the player unless a menu, the map, the inventory or a shop is open, or the camera flies free.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !Menu.IsVisible() && !Minimap.IsOpen() && !InventoryGui.IsVisible() && !StoreGui.IsVisible()
               && !GameCamera.InFreeFly();
    }

    // The controls of one frame. movedir is in the look's frame (x right, z forward); it is turned by the look's yaw
    // into the world. Nothing here attacks or blocks: those inputs are taken and left unused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Auto-run walks ahead where no direction is given.
        if (autoRun && movedir.sqrMagnitude < 0.01f) movedir = Vector3.forward;
        if (movedir.magnitude > 1f) movedir = movedir.normalized;
        m_moveDir = m_lookYaw * movedir;
        m_run = run;
        if (jump) Jump();
        if (crouch) OnSneaking();
        if (dodge && m_moveDir.sqrMagnitude > 0.01f) Dodge(m_moveDir);
    }

    // The look turns to where the body faces (there is no pitch here to keep or drop).
    public void SetMouseLookForward(bool includePitch = true)
    {
        var forward = transform.forward;
        forward.y = 0f;
        m_lookYaw = forward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(forward.normalized) : Quaternion.identity;
        m_lookDir = m_lookYaw * Vector3.forward;
    }

    // A jump from the ground: up at m_jumpForce, for the jump's stamina.
    private void Jump()
    {
        if (!IsOnGround() || IsDead() || InDodge()) return;
        float cost = JumpStaminaUse();
        if (!HaveStamina(cost))
        {
            if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
            return;
        }
        UseStamina(cost);
        var v = m_body.linearVelocity;
        v.y = m_jumpForce;
        m_seman.ApplyStatusEffectJumpMods(ref v);
        m_body.linearVelocity = v;
        m_jumpEffects.Create(transform.position, transform.rotation, transform, 1f, -1, GetZDOID());
    }

    // A jump given whole by someone else (a move): the body takes the velocity, and the jump's stamina when asked.
    public void ForceJump(Vector3 vel, bool useStamina = true)
    {
        if (useStamina) UseStamina(JumpStaminaUse());
        m_body.linearVelocity = vel;
        m_jumpEffects.Create(transform.position, transform.rotation, transform, 1f, -1, GetZDOID());
    }

    private float JumpStaminaUse()
    {
        float use = m_jumpStaminaUsage - m_jumpStaminaUsage * GetEquipmentMovementModifier()
                    + m_jumpStaminaUsage * GetEquipmentJumpStaminaModifier();
        m_seman.ModifyJumpStaminaUsage(use, ref use);
        return use * Game.m_moveStaminaRate;
    }

    // The crouch key: crouches, or stands up again. A sprint can't go into a crouch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSneaking()
    {
        if (m_crouchToggled) m_crouchToggled = false;
        else if (!IsRunning()) m_crouchToggled = true;
    }

    public override bool IsCrouching() => m_crouchToggled;

    // Sprinting, past the base checks, costs stamina every step and stops when it runs out; not on a wall.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!base.CheckRun(moveDir, dt) || !HaveStamina()) return false;
        if (!m_wallRunning)
        {
            float drain = m_runStaminaDrain - m_runStaminaDrain * GetEquipmentMovementModifier()
                          + m_runStaminaDrain * GetEquipmentRunStaminaModifier();
            m_seman.ModifyRunStaminaDrain(drain, ref drain, moveDir);
            UseStamina(drain * dt * Game.m_moveStaminaRate);
        }
        return true;
    }

    // A dodge roll along the direction: m_dodgeTime long at m_dodgeSpeed, from the ground, for its stamina.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Dodge(Vector3 dodgeDir)
    {
        if (InDodge() || IsDead() || !IsOnGround()) return;
        float cost = GetDodgeStaminaUse();
        if (!HaveStamina(cost))
        {
            if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
            return;
        }
        UseStamina(cost);
        dodgeDir.y = 0f;
        m_dodgeDir = dodgeDir.sqrMagnitude > 0.0001f ? dodgeDir.normalized : transform.forward;
        m_dodgeTimer = m_dodgeTime;
        transform.rotation = Quaternion.LookRotation(m_dodgeDir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetDodgeStaminaUse()
        => (m_dodgeStaminaUsage - m_dodgeStaminaUsage * GetEquipmentMovementModifier()) * Game.m_moveStaminaRate;

    public override bool InDodge() => m_dodgeTimer > 0f;

    // After the motion: the crouch pose, the roll carrying the body, and stamina coming back.
    protected override void CustomFixedUpdate(float dt)
    {
        UpdateCrouch(dt);
        if (m_dodgeTimer > 0f)
        {
            m_dodgeTimer -= dt;
            m_currentVel = m_dodgeDir * m_dodgeSpeed;
            m_body.linearVelocity = new Vector3(m_currentVel.x, m_body.linearVelocity.y, m_currentVel.z);
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    // Sprinting away (or dying) stands the player up; the animation shows the crouch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrouch(float dt)
    {
        if (m_crouchToggled && (IsDead() || m_run && m_moveDir.sqrMagnitude > 0.01f)) m_crouchToggled = false;
        if (m_zanim != null) m_zanim.SetBool(s_crouching, m_crouchToggled);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    // What the game shows on the screen, printed: "[TopLeft] text" or "[Center] text".
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Console.WriteLine("[" + type + "] " + msg);
    }

    // The local player has come into the world: the look starts where the body faces, the fall from the feet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        SetMouseLookForward();
        m_maxAirAltitude = transform.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        CreateTombStone();
    }

    // A grave where the player fell, holding the items that were in the hands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        var grave = new GameObject("TombStone");
        grave.transform.position = transform.position;
        var stone = grave.AddComponent<TombStone>();
        if (m_rightItem != null) stone.m_items.Add(m_rightItem.m_shared.m_name);
        if (m_leftItem != null) stone.m_items.Add(m_leftItem.m_shared.m_name);
    }
}

// Stand-in for the game's TombStone: the names of the items it keeps.
public class TombStone : MonoBehaviour
{
    public List<string> m_items = new List<string>();
}
