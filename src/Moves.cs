using System;
using System.Collections.Generic;
using CyleVel.Shared;
using HarmonyLib;
using UnityEngine;

namespace Parkour
{
  internal static class Moves
  {
    private static bool _forwardFresh;
    public static Move State = Move.None;
    private static float _since;
    private static Walls.Wall _wall;
    private static Walls.Ledge _ledge;
    private static Vector3 _runDir;
    private static Vector3 _pullFrom;
    private static float _runSpeed;
    private static float _runFor;
    private static float _vy;
    private static float _climbTop;
    private static float _climbHeight;
    private static float _missing;
    private static float _drained;
    private static float _nextRaise;
    private static float _lastFlash;
    private static bool _canPullUp;
    private static float _nextGrabSound;
    private static Vector3 _slideDir;
    private static float _slideSpeed;
    private static float _slideTop;
    private static float _slideFor;
    private static Walls.Wall _touch;
    private static bool _kicked;
    private static int _kicks;
    private static Vector3 _kickedNormal;
    private static Vector3 _kickedPoint;
    public const float KickGrace = 0.25f;
    private static Record _record;
    private static float _staminaAtStart;
    private static bool _sheathed;
    private static int _putAwayAgain;
    private static bool _toldFight;
    private static bool _toldRegrab;
    private const float DrawAfter = 0.3f;
    private const int PutAwayAgainMax = 2;
    private const string TooFast = "falling too fast to catch";
    private const string Forbidden = "a dungeon forbids it";

    private static float _hangFor = 3f;
    private static float _slideAt = -10f;
    private static float _slideEndAt = -10f;
    private static float _touchAt = -10f;
    private static float _kickAt = -10f;
    private static float _letGoAt = -10f;
    private static float _climbEndAt = -10f;
    private static float _otherClimbAt = -10f;
    private static float _jumpAt = -10f;
    private static float _crouchAt = -10f;

    /// <summary>Keys shown already, kept until <see cref="Reset"/>.</summary>
    private static readonly HashSet<string> Hinted = new HashSet<string>();

    // Character private fields
    internal static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    internal static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, bool> WallRunning = AccessTools.FieldRefAccess<Character, bool>("m_wallRunning");
    private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVel = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
    internal static readonly AccessTools.FieldRef<Character, Vector3> MoveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
    private static readonly AccessTools.FieldRef<Character, ZNetView> NView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    private static readonly Func<Character, float> RunSpeedFactor = AccessTools.MethodDelegate<Func<Character, float>>(
        AccessTools.Method(typeof(Character), "GetRunSpeedFactor"));
    private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
        AccessTools.Method(typeof(Player), "TakeInput"));

    internal sealed class Record
    {
      public string Move;
      public float Started;
      public float Seconds;
      public float Rise;
      public float Distance;
      public float Stamina;
      public Vector3 From;
      public Vector3 To;
      public string Ended = "";
    }

    public static readonly List<Record> Done = new List<Record>();
    public static string LastRefusal = "";

    private static float _offLedgeAt = -10f;
    private static readonly Action<Humanoid, bool, bool> ShowHandItems = AccessTools.MethodDelegate<Action<Humanoid, bool, bool>>(
        AccessTools.Method(typeof(Humanoid), "ShowHandItems"));
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

    /// <summary>The wall being stood against right now, or <c>Vector3.zero</c>.</summary>
    public static Vector3 WallNormal => _wall.Normal;

    /// <summary>Forgets everything and clears the game's wall-run flag if a move was on.</summary>
    public static void Reset()
    {
      var p = Player.m_localPlayer;
      // The wall-run flag is cleared only when a move set it.
      if (p != null && State != Move.None) WallRunning(p) = false;
      Fresh();
      Done.Clear();
      Hinted.Clear();
    }

    private static void Fresh()
    {
      State = Move.None;
      _since = 0;
      _missing = 0;
      _wall = _touch = default;
      _ledge = default;
      _forwardFresh = _kicked = _sheathed = false;
      _offLedgeAt = -10f;
      _putAwayAgain = 0;
      // Times start at −10 so no window measured from them is open after a reset.
      _slideEndAt = _slideAt = _crouchAt = _jumpAt = _otherClimbAt = _climbEndAt = _letGoAt = _kickAt = _touchAt = -10f;
      _kicks = 0;
      _record = null;
      LastRefusal = "";
    }

    /// <summary>True when the game's own jump should be taken out of the way, because a move is using it.</summary>
    public static bool TakesJump(Player p)
    {
      if (!Plugin.Enabled.Value) return false;
      // A wall jump can still come just after the wall was walked off.
      var coyote = State == Move.None && !p.IsOnGround() && Time.time - _touchAt <= KickGrace;
      var ours = State != Move.None
          || coyote && Plugin.WallJump.Value && !SameAsKicked(_touch) && KicksLeft(p) > 0 && !TooFastToCatch(p);
      // The dungeon is asked last, so the message is about a real move, not a guess.
      if (ours && State == Move.None && DungeonSaysNo(p)) ours = false;
      // Stamps the jump for Tick to pick up through Jumped() on the next motion step.
      if (ours) _jumpAt = Time.time;
      else if (coyote && TooFastToCatch(p)) LastRefusal = TooFast;
      else if (coyote && SameAsKicked(_touch)) LastRefusal = "the same wall twice in a row";
      else if (coyote && KicksLeft(p) <= 0) LastRefusal = "no wall jumps left: touch the ground";
      return ours;
    }

    /// <summary>True when the game's own crouch should be taken out of the way.</summary>
    public static bool TakesCrouch(Player p)
    {
      if (State == Move.Hang)
      {
        _crouchAt = Time.time;
        return true; // let go
      }
      if (State == Move.Slide) return true;
      // Off the ground the crouch is the roll's to take.
      return p.IsOnGround() ? CanSlide(p) : Roll.TakesCrouch(p);
    }

    /// <summary>True once: a jump taken by <see cref="TakesJump"/> in the last 0.2 s.</summary>
    private static bool Jumped()
    {
      // The jump is used up on read, so one press starts at most one kick, pull-up or slide jump.
      var jumped = Time.time - _jumpAt <= 0.2f;
      if (jumped) _jumpAt = -10f;
      return jumped;
    }

    private static bool Crouched()
    {
      var crouched = Time.time - _crouchAt <= 0.2f;
      if (crouched) _crouchAt = -10f;
      return crouched;
    }

    /// <summary>Puts the weapons away while hanging, and gives them back when off the ledge.</summary>
    /// <remarks>
    /// Right after getting off (a vault) the hands stay away a moment, in case a ledge is still there.
    /// If something gets the item back during a hang, it is put away again but not forever.
    /// </remarks>
    private static void Hands(Player p)
    {
      var hang = State == Move.Hang || State == Move.PullUp;
      if (hang)
      {
        if (_offLedgeAt >= 0 && !_toldRegrab)
        {
          _toldRegrab = true;
          Plugin.Log.LogInfo($"Parkour: back on a ledge {Time.time - _offLedgeAt:0.00} s after the last move ended ({LastEnded()}): the weapons stay away");
        }
        _offLedgeAt = -10f;
        // Marked put away only when HideHandItems reports it did something; otherwise it is tried
        // again next frame.
        if (!_sheathed) { if (p.HideHandItems(false, false)) { _sheathed = true; _putAwayAgain = 0; } }
        else if (RightItem(p) == null && LeftItem(p) == null) { }
        else if (_putAwayAgain >= PutAwayAgainMax)
        {
          if (!_toldFight)
          {
            _toldFight = true;
            Plugin.Log.LogWarning($"Parkour: something keeps drawing {Held(p)} during a hang (another mod?): left in the hands");
          }
        }
        else { _putAwayAgain++; p.HideHandItems(false, false); }
        return;
      }

      if (!_sheathed)
      {
        _offLedgeAt = -10f;
        return;
      }
      if (_offLedgeAt < 0) _offLedgeAt = Time.time;
      // Waits DrawAfter (0.3 s) off the ledge before drawing again, so a quick re-grab does not
      // draw and hide. A dead player skips the wait.
      if (Time.time - _offLedgeAt < DrawAfter && !p.IsDead()) return;

      _sheathed = false;
      _offLedgeAt = -10f;
      if (!p.IsDead()) ShowHandItems?.Invoke(p, false, true);
    }

    /// <summary>Names the weapon that is in the hand in the log.</summary>
    private static string Held(Player p)
    {
      var right = RightItem(p);
      var left = LeftItem(p);
      // Only reached from the hang branch where at least one hand holds an item, so right ?? left
      // is not null.
      return right != null && left != null ? $"{right.m_shared.m_name} and {left.m_shared.m_name}" : (right ?? left).m_shared.m_name;
    }

    /// <summary>What the one that just ended was and how, for the log.</summary>
    private static string LastEnded()
      => Done.Count > 0 ? $"{Done[Done.Count - 1].Move}: {Done[Done.Count - 1].Ended}" : "none";

    /// <summary>Gives the weapons back now, if a move had put them away.</summary>
    public static void GiveHandsBack()
    {
      var p = Player.m_localPlayer;
      if (_sheathed && p != null && !p.IsDead()) ShowHandItems?.Invoke(p, false, false);
      _sheathed = false;
    }

    /// <summary>Takes the weapons back on a dying character, before the game stores them.</summary>
    private static void HandsBackForDeath(Player p)
    {
      if (!_sheathed || p != Player.m_localPlayer) return;
      _sheathed = false;
      try { ShowHandItems?.Invoke(p, false, false); }
      catch (Exception e) { Plugin.Log.LogError($"Parkour hands at death: {e}"); }
    }

    /// <summary>One frame, after vanilla's motion: ends the move if something blocks it, else drives the state.</summary>
    private static void Tick(Player p, float dt, bool gameMoved)
    {
      Compat.Check();

      var body = Body(p);
      if (body == null) return;

      var why = Blocked(p, body, gameMoved);

      // The wall jumps come back on the ground.
      if (p.IsOnGround())
      {
        _kicked = false;
        _kicks = 0;
      }

      Roll.Step(p, body, p.IsOnGround(), why);

      // Roll steps first with the block reason; then the running move ends on that reason.
      if (State != Move.None && why != null) End(p, why);
      if (why != null)
      {
        LastRefusal = why;
        return;
      }
      // A dungeon that forbids the moves drops one already on, bar a slide.
      if (State != Move.None && State != Move.Slide && Compat.DungeonForbids(p))
      {
        End(p, Forbidden);
        LastRefusal = Forbidden;
        return;
      }

      if (!p.IsOnGround()) Touching(p);

      // Jumps are checked only on a wall run, a climb or while airborne with no move.
      if (State == Move.WallRun || State == Move.Climb || State == Move.None && !p.IsOnGround())
      {
        // A jump pressed in the air with no wall touched recently is dropped, so touching a wall
        // later in the same 0.2 s does not turn it into a kick.
        if (Time.time - _jumpAt <= 0.2f && State == Move.None && Time.time - _touchAt > KickGrace)
          // a fresh airborne jump with no wall near: a jump, not a wall kick
          _jumpAt = -10f;
        else if (Jumped())
        {
          var wall = State == Move.None ? _touch : _wall;
          // A kick off a wall run carries 60% of the run speed along the wall; other kicks carry
          // none.
          var v = State == Move.WallRun ? _runDir * _runSpeed * 0.6f : Vector3.zero;
          if (Plugin.WallJump.Value) Kick(p, body, wall, v);
          else if (State != Move.None) End(p, "jumped off");
        }
      }

      switch (State)
      {
        case Move.WallRun: TickRun(p, body, dt); break;
        case Move.Climb: TickClimb(p, body, dt); break;
        case Move.Hang: TickHang(p, body, dt); break;
        case Move.PullUp: TickPullUp(p, body, dt); break;
        case Move.Slide: TickSlide(p, body, dt); break;
      }

      // Moves start only in the air; slides start on the ground below.
      if (State == Move.None && !p.IsOnGround()) TryStart(p, body);
      // CanSlide armed the slide on the crouch; it starts here within 0.2 s if still on the
      // ground.
      if (State == Move.None && p.IsOnGround() && Time.time - _slideAt <= 0.2f)
      {
        _slideAt = -10f;
        StartSlide(p, body);
      }

      if (State != Move.None)
      {
        WallRunning(p) = true;
        // Resets the fall start every frame of a move, so landing from a long wall run does no
        // fall damage.
        MaxAirAltitude(p) = p.transform.position.y; // so the landing is not taken as a fall
        if (_record != null) _record.Rise = Mathf.Max(_record.Rise, p.transform.position.y - _record.From.y);
      }
    }

    /// <summary>True while pulling up over an edge to vault it.</summary>
    internal static bool Vaulting => State == Move.PullUp && _ledge.Over;

    /// <summary>What the held wall or edge is. Zero when there is nothing.</summary>
    internal static void Shared(out Vector3 edge, out Vector3 normal)
    {
      switch (State)
      {
        case Move.Hang: case Move.PullUp: edge = _ledge.Edge; normal = _ledge.Normal; return;
        case Move.WallRun: case Move.Climb: edge = _wall.Point; normal = _wall.Normal; return;
        // A slide reports where the player is and the backward direction as its normal.
        case Move.Slide: edge = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero; normal = -_slideDir; return;
        default: edge = normal = Vector3.zero; return;
      }
    }

    /// <summary>True while the player takes input, not typing or in a menu.</summary>
    internal static bool TakingInput(Player p)
    {
      // If the method was not found, input is taken as on.
      return TakeInput == null || TakeInput(p);
    }

    /// <summary>Why nothing fires right now, for the status line: a reason, or <c>null</c>.</summary>
    public static string WhyNot(Player p)
    {
      var body = p != null ? Body(p) : null;
      if (body == null) return "no player";
      var why = Blocked(p, body, true);
      if (why != null) return why;
      if (TakeInput != null && !TakeInput(p)) return "typing or in a menu";
      return null;
    }

    private static string Blocked(Player p, Rigidbody body, bool gameMoved)
    {
      if (!Plugin.Enabled.Value) return "off in the settings";
      if (!gameMoved) return "another mod is moving the player";
      if (p.IsDead()) return "dead";
      if (p.IsEncumbered()) return "over-encumbered";
      if (p.IsSwimming()) return "swimming";
      if (p.IsAttached() || p.IsRiding()) return "attached or riding";
      if (p.InAttack()) return "attacking";
      if (p.IsBlocking()) return "blocking";
      if (p.InDodge()) return "dodging";
      if (p.IsStaggering() || p.IsKnockedBack()) return "staggered";
      if (p.IsDebugFlying()) return "flying";
      if (p.IsTeleporting() || p.InCutscene()) return "teleporting";
      if (!p.CanMove()) return "can't move";
      if (body.isKinematic || !body.useGravity) return "another mod holds the body";
      // Webslinger is moving the player: stay out of its way.
      var web = Compat.WebMove();
      if (web >= 1 && web <= 3) return "Webslinger is moving the player";
      // Smooth Climbing climbs on its own: leave it alone while it is busy, and a moment after.
      if (Compat.SmoothClimbing)
      {
        // Blocks for 1.5 s after the last busy frame, not only while busy.
        if (Compat.SmoothClimbingBusy(p, NView(p) != null ? NView(p).GetZDO() : null)) _otherClimbAt = Time.time;
        if (Time.time - _otherClimbAt < 1.5f) return "Smooth Climbing is climbing";
      }
      return null;
    }

    /// <summary>Why no move can start right now: a reason, or <c>null</c>.</summary>
    internal static string Why(Player p)
    {
      return Body(p) != null ? Blocked(p, Body(p), true) : "no player";
    }

    private static void Touching(Player p)
    {
      if (!Walls.Around(p, 0.3f, out var wall)) return;
      if (_kicked && !SameAsKicked(wall)) _kicked = false;
      _touch = wall;
      _touchAt = Time.time;
    }

    private static bool SameAsKicked(Walls.Wall w)
    {
      // The same wall means facing within about 45° of the kicked one and within 1 m of its plane,
      // so a parallel wall across a gap counts as new.
      return _kicked && Vector3.Dot(w.Normal, _kickedNormal) > 0.7f && Mathf.Abs(Vector3.Dot(w.Point - _kickedPoint, _kickedNormal)) < 1f;
    }

    private static void TryStart(Player p, Rigidbody body)
    {
      if (TakeInput != null && !TakeInput(p) && Controls.Driving == null) { LastRefusal = "typing or in a menu"; return; }
      if (TooFastToCatch(p)) { LastRefusal = TooFast; return; }
      if (Compat.WebMove() == 4) { LastRefusal = "flying off a web (Webslinger's wall crawl takes walls)"; return; }

      var velocity = body.linearVelocity;
      var horizontal = new Vector3(velocity.x, 0, velocity.z);
      var look = MoveDir(p);
      // Uses the horizontal velocity above 2 m/s, else the move input, else where the body faces.
      var towards = horizontal.magnitude > 2 ? horizontal.normalized : look.sqrMagnitude > 0.01f ? look.normalized : p.transform.forward;
      var jumping = Controls.JumpPressed(0.7f) || Time.time - _kickAt < 0.7f;

      // Up for grabs first: a target in front and a fall gives the hang, not one of the wall moves that
      // search a wide cone for the same wall anyway.
      if (LedgeOn && Controls.Forward && Time.time - _letGoAt > 0.5f && velocity.y < 6)
      {
        var gaze = look.sqrMagnitude > 0.01f ? look : p.transform.forward;
        // A ledge is grabbed while falling or barely rising, or when it is high (over 1.6 m) even
        // on the way up.
        if (Walls.FindLedge(p, gaze, out var grabbed, 0.6f, 2.25f) && (velocity.y < 1.5f || grabbed.Height > 1.6f)) { StartHang(p, body, grabbed); return; }
      }

      // Wall runs and climbs need a recent jump (within 0.7 s, press or kick) and sprinting.
      if (!jumping || !p.IsRunning()) return;

      // A dot above 0.94 means heading within about 20° of straight at the wall.
      if (ClimbOn && Controls.Forward && Time.time - _climbEndAt > 0.5f && Walls.Find(p, towards, 0.55f, out var climb)
          && Vector3.Dot(towards, -climb.Normal) > 0.94f && !SameAsKicked(climb))
      {
        StartClimb(p, body, climb);
        return;
      }

      if (WallRunOn && horizontal.magnitude > 3)
      {
        // both sides first, then the two diagonals ahead of the heading
        var side = Vector3.Cross(Vector3.up, towards);
        foreach (var sense in new[] { side, -side, (side + towards).normalized, (towards - side).normalized })
        {
          if (!Walls.Find(p, sense, 0.5f, out var wall) || SameAsKicked(wall)) continue;
          float a = Vector3.Dot(towards, -wall.Normal);
          // The angle between the heading and the wall plane. A dot of 0.5 is 30°, which starts a
          // run; 0.1 is about 6°, too flat.
          float lean = Mathf.Asin(Mathf.Clamp(a, -1, 1)) * Mathf.Rad2Deg;
          if (lean < 12f || lean > 70f) continue; // too flat along the wall or too straight into it
          StartRun(p, body, wall, towards, horizontal.magnitude);
          return;
        }
      }
    }

    /// <summary>Whether the fall so far is past what is safe to land from.</summary>
    internal static bool TooFastToCatch(Player p)
      => MaxAirAltitude(p) - p.transform.position.y > Roll.SafeHeight(p);

    /// <summary>Turns the request away when a dungeon forbids the moves, before anything is spent or changed.</summary>
    private static bool DungeonSaysNo(Player p)
    {
      if (!Compat.DungeonForbids(p)) return false;
      LastRefusal = Forbidden;
      Hint(p, "parkour_dungeon");
      return true;
    }

    private static bool WallRunOn => Plugin.WallRun.Value;
    private static bool ClimbOn => Plugin.WallClimb.Value && !Compat.ClimbOff;
    private static bool LedgeOn => Plugin.LedgeGrab.Value && !Compat.LedgeOff;

    private static void StartRun(Player p, Rigidbody body, Walls.Wall wall, Vector3 heading, float speed)
    {
      if (DungeonSaysNo(p)) return;

      // Paid before anything changes: no stamina, no move.
      if (!Pay(p, Cost(p, Plugin.WallRunCost.Value, true, heading))) return;

      Begin(p, Move.WallRun, wall);

      // keep only the sideways part of the heading, parallel to the wall, and a bit faster
      _runDir = Vector3.ProjectOnPlane(heading, wall.Normal);
      _runDir.y = 0;
      _runDir.Normalize();
      var factor = Skill.Factor(p);
      _runSpeed = Mathf.Max(speed, RunSpeed(p));
      _runSpeed *= 1f + Plugin.WallRunSpeedBonus.Value / 100f * factor;

      _runFor = Mathf.Lerp(Plugin.WallRunMin.Value, Plugin.WallRunMax.Value, factor);
      if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) _runFor *= 1f - Plugin.WetShorter.Value / 100f;
      _vy = body.linearVelocity.y;

      Feel.Touch(p, wall);
      Raise(p, 1f);
      Hint(p, "parkour_hint_wallrun");
    }

    private static void StartClimb(Player p, Rigidbody body, Walls.Wall wall)
    {
      if (DungeonSaysNo(p)) return;

      if (!Pay(p, Cost(p, Plugin.ClimbCost.Value, true, -wall.Normal))) return;

      Begin(p, Move.Climb, wall);
      _climbHeight = Mathf.Lerp(Plugin.ClimbMin.Value, Plugin.ClimbMax.Value, Skill.Factor(p));
      _climbTop = p.transform.position.y + _climbHeight;
      _vy = Mathf.Max(body.linearVelocity.y, 3f);

      Feel.Touch(p, wall);
      Raise(p, 1f);
      Hint(p, "parkour_hint_climb");
    }

    private static void StartHang(Player p, Rigidbody body, Walls.Ledge ledge)
    {
      if (DungeonSaysNo(p)) return;

      var from = State;
      // The running move is recorded as caught but not ended, so the wall-run flag stays on
      // through the switch to the hang.
      if (from != Move.None) Finish(p, "caught the edge");
      // The ledge face stands in for the wall, so a kick from the hang pushes off the ledge's
      // face.
      Begin(p, Move.Hang, new Walls.Wall { Point = ledge.Edge, Normal = ledge.Normal, Collider = ledge.Face });
      Feel.Grab(p, ledge);
      _ledge = ledge;

      _hangFor = Mathf.Lerp(Plugin.HangMin.Value, Plugin.HangMax.Value, Skill.Factor(p));
      // Not up, unless the player lets go first: holding W at the frame the grab starts must not pull up.
      _forwardFresh = !Controls.Forward;
      // a low edge: never hang below where the player already is
      if (ledge.Height < 1.3f) _ledge.Hang.y = Mathf.Max(ledge.Hang.y, p.transform.position.y);
      _canPullUp = Plugin.PullUp.Value;
      Hint(p, _canPullUp ? "parkour_hint_hang" : Compat.JustVault ? "parkour_hint_hang_vault" : "parkour_hint_hang_kick");
      if (Plugin.Shimmy.Value) Hint(p, "parkour_hint_shimmy");
    }

    private static void Begin(Player p, Move move, Walls.Wall wall)
    {
      // Kicking a different wall clears the kicked mark, so the old wall counts again later.
      if (_kicked && !SameAsKicked(wall)) _kicked = false;
      State = move;
      _since = 0;
      _wall = wall;
      _missing = 0;
      _drained = 0;
      _nextRaise = 1;
      _record = new Record { Move = move.ToString(), Started = Time.time, From = p.transform.position };
      _staminaAtStart = p.GetStamina();
    }

    private static void TickRun(Player p, Rigidbody body, float dt)
    {
      _since += dt;

      // keep hugging the same wall, following its curve
      if (Walls.Find(p, -_wall.Normal, 0.6f, out var more))
      {
        // Turns halfway toward the new normal each frame, so a curved wall is followed without
        // snapping.
        _wall.Normal = Vector3.Slerp(_wall.Normal, more.Normal, 0.5f).normalized;
        _wall.Point = more.Point;
        _wall.Gap = more.Gap;
        _wall.Collider = more.Collider;
        _missing = 0;
      }
      else if ((_missing += dt) > 0.12f) { End(p, "the wall ended"); return; }

      var look = MoveDir(p);
      if (_since >= _runFor) { End(p, "time"); return; }
      if (!Controls.Run || !p.IsRunning()) { End(p, Controls.Run ? "out of stamina" : "let go of sprint"); return; }
      if (Vector3.Dot(look, _runDir) < 0.1f || Vector3.Dot(look, _wall.Normal) > 0.5f) { End(p, "turned away"); return; }
      // Ground is ignored for the first 0.15 s, while the feet may still be touching it at the
      // start.
      if (p.IsOnGround() && _since > 0.15f) { End(p, "landed"); return; }
      if (Walls.Find(p, _runDir, 0.15f, out _)) { End(p, "something in the way"); return; }

      float cost = Cost(p, Plugin.WallRunCostPerSecond.Value, false, _runDir) * dt;
      if (!Drain(p, cost)) { End(p, "out of stamina"); return; }

      // run up a bit before sliding down, over the length of the run
      _runDir = Vector3.ProjectOnPlane(_runDir, _wall.Normal);
      _runDir.y = 0;
      _runDir.Normalize();
      float t = _since / _runFor;
      // The sink target grows with the square of the elapsed share. At half the run it is 0.4 +
      // 3.6·0.25 = 1.3 m/s down, at the end 4 m/s.
      _vy = Mathf.MoveTowards(_vy, -Mathf.Lerp(0.4f, 4f, t * t), 20f * dt);

      // Pulls the body toward the wall when the gap is over 0.05 m. A 0.3 m gap gives (0.25·6) =
      // 1.5 m/s inward; pushing out is capped at 1 m/s.
      var v = _runDir * _runSpeed - _wall.Normal * Mathf.Clamp((_wall.Gap - 0.05f) * 6f, -1f, 3f) + Vector3.up * _vy;
      Drive(p, body, v, _runDir, dt);
      CurrentVel(p) = _runDir * _runSpeed;
      Look.Lean(_wall.Normal, 22f);
      Look.Running(p, _runSpeed);
      Feel.OnWall(p, _wall);

      // One skill raise per second of running, besides the one at the start.
      if (_since >= _nextRaise) { _nextRaise += 1f; Raise(p, 0.5f); }
    }

    private static void TickClimb(Player p, Rigidbody body, float dt)
    {
      _since += dt;

      if (LedgeOn && Walls.FindLedge(p, -_wall.Normal, out var grabbed, 1f, 1.75f)) { StartHang(p, body, grabbed); return; }

      var keeping = Walls.Find(p, -_wall.Normal, 0.7f, out var more);
      if (keeping)
      {
        _wall.Normal = more.Normal;
        _wall.Point = more.Point;
        _wall.Gap = more.Gap;
        _wall.Collider = more.Collider;
      }
      if (!keeping) { DropOff(p, body, "the wall ended"); return; }
      if (p.transform.position.y >= _climbTop)
      {
        if (LedgeOn && Walls.FindLedge(p, -_wall.Normal, out grabbed, 1f, 2.25f)) { StartHang(p, body, grabbed); return; }
        DropOff(p, body, "as high as it goes");
        return;
      }
      if (!Controls.Forward) { DropOff(p, body, "let go of forward"); return; }
      if (_since > 2.5f) { DropOff(p, body, "time"); return; }
      if (!p.HaveStamina()) { DropOff(p, body, "out of stamina"); return; }

      // 0 far below the top, 1 at it. The climb speed eases from 6 toward 2.5 m/s as the top
      // nears.
      float pace = Mathf.Clamp01(1f - (_climbTop - p.transform.position.y) / Mathf.Max(0.5f, Plugin.ClimbMax.Value));
      _vy = Mathf.MoveTowards(_vy, Mathf.Lerp(6f, 2.5f, pace), 30f * dt);
      var v = Vector3.up * _vy - _wall.Normal * Mathf.Clamp((_wall.Gap - 0.05f) * 6f, -1f, 2f);
      Drive(p, body, v, -_wall.Normal, dt);
      CurrentVel(p) = Vector3.zero;
      Look.Lean(_wall.Normal, 12f);
      Look.Running(p, 6f);
      Feel.OnWall(p, _wall);
    }

    private static void TickHang(Player p, Rigidbody body, float dt)
    {
      _since += dt;
      // Rechecks the edge every 0.3 s, on the first frame past each multiple. The hang point found
      // at the grab is kept, so the body does not jump to the new hit.
      if (_since > 0.3f && Mathf.Repeat(_since, 0.3f) < dt)
        if (!Walls.FindLedge(p, -_ledge.Normal, out var fresh, 0.5f, 2.6f)) { LetGo(p, body, "the edge is gone"); return; }
        else { fresh.Hang = _ledge.Hang; _ledge = fresh; }
      if (_since >= _hangFor) { LetGo(p, body, "the bar ran out"); return; }
      if (!Drain(p, Cost(p, Plugin.HangCostPerSecond.Value, true, -_ledge.Normal) * dt)) { LetGo(p, body, "out of stamina"); return; }

      var jumping = Jumped();
      if (Crouched() || Controls.Back) { LetGo(p, body, "let go"); return; }
      // Not up again until the stick or the keys have already come off forward once.
      if (!Controls.Forward) _forwardFresh = true;
      var look = p.GetLookDir();
      look.y = 0;
      var inside = look.sqrMagnitude > 0.01f && Vector3.Dot(look.normalized, _ledge.Normal) > 0.2f;

      if (jumping && _since > 0.1f && Plugin.WallJump.Value && (inside || !_canPullUp))
      {
        Kick(p, body, _wall, Vector3.zero);
        // The kick can be refused (same wall, no kicks or stamina); then the hang goes on.
        if (State != Move.Hang) return;
      }
      else if (_canPullUp && (_since > 0.25f && _forwardFresh && Controls.Forward || _since > 0.1f && jumping))
      {
        StartPullUp(p, body);
        if (State != Move.Hang) return;
      }

      // Sideways input past 0.3 shimmies; smaller stick drift is ignored.
      if (Plugin.Shimmy.Value && Mathf.Abs(Controls.Move.x) > 0.3f) Shimmy(p, Mathf.Sign(Controls.Move.x), dt);

      // ease onto the grab point, then stay; feet drop against the wall
      var gap = _ledge.Hang - p.transform.position;
      // A quarter of the remaining gap per frame, capped at 6 m/s. At 60 fps a 0.2 m gap asks for
      // 3 m/s.
      Drive(p, body, Vector3.ClampMagnitude(gap / Mathf.Max(dt, 0.001f) * 0.25f, 6f), -_ledge.Normal, dt);
      CurrentVel(p) = Vector3.zero;
      Look.Lean(_ledge.Normal, 0);
      Look.Hanging(p, _ledge.Edge, _ledge.Normal);
    }

    private static void Shimmy(Player p, float side, float dt)
    {
      var along = Vector3.Cross(Vector3.up, -_ledge.Normal) * side;
      float pace = Mathf.Lerp(Plugin.ShimmyMin.Value, Plugin.ShimmyMax.Value, Skill.Factor(p));
      var look = _ledge.Hang + along * 0.35f;

      if (!Walls.FindLedge(p, -_ledge.Normal, out var next, 0.4f, 2.6f, look))
      { LastRefusal = "the end of the edge"; return; }
      if (Vector3.Dot(next.Normal, _ledge.Normal) < 0.8f || Mathf.Abs(next.Edge.y - _ledge.Edge.y) > 0.4f)
      { LastRefusal = "a corner"; return; }

      // step along, then keep the body against the face of the edge ahead
      var inward = next.Normal;
      var stand = _ledge.Hang + along * (pace * dt);
      // Sets the body the collider radius plus 2 cm out from the edge ahead, along its face
      // normal.
      stand += inward * (p.GetCollider().radius + 0.02f - Vector3.Dot(stand - next.Edge, inward));
      // Drops at most 1 m/s and never more than 0.3 m below the current hang height.
      stand.y = Mathf.MoveTowards(stand.y, Mathf.Max(next.Hang.y, _ledge.Hang.y - 0.3f), dt);
      if (!Walls.Fits(stand, p.GetCollider().radius, p.GetCollider().height))
      { LastRefusal = "something in the way"; return; }

      var moved = stand - _ledge.Hang;
      _ledge.Hang = stand;
      // The edge moves with the body across the ground plane and takes its height from the edge
      // ahead.
      _ledge.Edge = new Vector3(_ledge.Edge.x + moved.x, next.Edge.y, _ledge.Edge.z + moved.z);
      _ledge.Stand = next.Stand - along * 0.35f;
      _ledge.Normal = Vector3.Slerp(_ledge.Normal, next.Normal, 0.5f).normalized;
      _ledge.Top = next.Top;
      _ledge.Face = next.Face;
      _ledge.Over = next.Over;
      _wall.Normal = _ledge.Normal;
      _wall.Point = _ledge.Edge;
      _wall.Collider = next.Face;

      if (Time.time >= _nextGrabSound) { _nextGrabSound = Time.time + 0.4f; Feel.Grab(p, _ledge); }
      Look.Shimmying(side, pace);
    }

    private static void StartPullUp(Player p, Rigidbody body)
    {
      if (DungeonSaysNo(p)) { LetGo(p, body, Forbidden); return; }

      // pull up onto it: in over the middle, then across to stand on top
      var over = new Vector3(_ledge.Hang.x, _ledge.Edge.y + 0.08f, _ledge.Hang.z);
      // Both the point over the edge and the standing spot must have room, or the player lets go.
      if (!Walls.Fits(over, p.GetCollider().radius, p.GetCollider().height)
          || !Walls.Fits(_ledge.Stand + Vector3.up * 0.05f, p.GetCollider().radius, p.GetCollider().height))
        { LetGo(p, body, "no room on top"); return; }
      float cost = Cost(p, Plugin.MantleCost.Value, true, -_ledge.Normal);
      // Not enough stamina leaves the player hanging; Pay has already set the refusal.
      if (!Pay(p, cost)) return;

      // Finish, not End: the state moves straight from Hang to PullUp without clearing the
      // wall-run flag.
      Finish(p, "pulling up");
      Begin(p, Move.PullUp, _wall);
      _pullFrom = p.transform.position;
      Feel.PullUp(p);
      Raise(p, 1f);
    }

    private static void TickPullUp(Player p, Rigidbody body, float dt)
    {
      _since += dt;
      // The move is timed over 0.4 s. The first 60% goes from the hang to over the edge, the last
      // 40% onto the stand point.
      float u = _since / 0.4f;
      var over = new Vector3(_ledge.Hang.x, _ledge.Edge.y + 0.08f, _ledge.Hang.z);
      var up = _ledge.Stand + Vector3.up * 0.05f;
      float a = Mathf.SmoothStep(0, 1, Mathf.Clamp01(u / 0.6f));
      float b = Mathf.SmoothStep(0, 1, Mathf.Clamp01((u - 0.6f) / 0.4f));
      var target = b <= 0 ? Vector3.Lerp(_pullFrom, over, a) : Vector3.Lerp(over, up, b);

      var gap = target - p.transform.position;
      // Past half the time and still more than 0.7 m off the path means something is holding the
      // body.
      if (u > 0.5f && gap.magnitude > 0.7f) { End(p, "stuck"); return; }
      // It also ends after 0.8 s (u > 2) even if the stand point was never reached.
      if (u >= 1f && gap.magnitude < 0.25f || u > 2f)
      {
        End(p, _ledge.Over ? "vaulted over" : "pulled up");
        if (!_ledge.Over) Feel.OnTop(p, _ledge);
        // a vault carries on over, away from the edge
        body.linearVelocity = _ledge.Over ? -_ledge.Normal * 2.5f : Vector3.zero;
        _letGoAt = Time.time;
        return;
      }

      // The whole gap per frame, capped at 16 m/s, so the pull-up follows its path tightly.
      Drive(p, body, Vector3.ClampMagnitude(gap / Mathf.Max(dt, 0.001f), 16f), -_ledge.Normal, dt);
      CurrentVel(p) = Vector3.zero;
      Look.Lean(-_ledge.Normal, 0);
      Look.PullingUp(p, _ledge.Edge, _ledge.Normal, b, u, _ledge.Over);
    }

    private static void Kick(Player p, Rigidbody body, Walls.Wall wall, Vector3 carry)
    {
      if (DungeonSaysNo(p)) return;

      if (SameAsKicked(wall)) { LastRefusal = "the same wall twice in a row"; return; }
      if (State == Move.None && TooFastToCatch(p)) { LastRefusal = TooFast; return; }
      if (KicksLeft(p) <= 0) { LastRefusal = "no wall jumps left: touch the ground"; return; }
      if (!p.HaveStamina(p.m_jumpStaminaUsage)) { LastRefusal = "not enough stamina"; if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash(); return; }
      float stamina = p.GetStamina();
      End(p, "kicked off");

      // off and up, pushed toward where the player is looking: never along the wall, never into it
      float factor = Skill.Factor(p);
      var v = Steer(wall.Normal, p.GetLookDir()) * 6 + Vector3.up * (p.m_jumpForce * (1 + factor * 0.2f)) + carry;
      // Lets status effects scale the kick as they would a normal jump.
      p.GetSEMan().ApplyStatusEffectJumpMods(ref v);
      // The fall is counted from the kick.
      MaxAirAltitude(p) = p.transform.position.y;
      p.ForceJump(v, true);
      Feel.Touch(p, wall);
      Feel.Widen();

      // Whatever the jump itself took from stamina; End does not change it.
      float used = stamina - p.GetStamina();
      _kicks++;
      _kicked = true;
      _kickedNormal = wall.Normal;
      _kickedPoint = wall.Point;
      _kickAt = Time.time;
      // Clears the touch so the coyote window cannot fire a second kick off the same contact.
      _touchAt = -10f;
      Raise(p, 1f);
      Done.Add(new Record { Move = "WallJump", Started = Time.time, From = p.transform.position, To = p.transform.position, Ended = $"kicked off at {v.magnitude:0.0} m/s", Stamina = used });
      Trim();
    }

    /// <summary>True when the crouch would start a slide now, and arms it for the next frame.</summary>
    private static bool CanSlide(Player p)
    {
      if (!Plugin.Enabled.Value || !Plugin.Slide.Value || State != Move.None) return false;
      if (Time.time - _slideEndAt < 0.5f) return false; // a slide just ended, keep it on the ground
      var body = Body(p);
      if (body == null || Blocked(p, body, true) != null || p.IsCrouching() || !p.IsRunning()) return false;
      var flat = new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z);
      if (flat.magnitude < p.m_walkSpeed) return false;
      // Arms the slide for Tick instead of starting it inside the input check.
      _slideAt = Time.time;
      return true;
    }

    /// <summary>Crouch while running at speed: a short slide on the ground, along the heading.</summary>
    private static void StartSlide(Player p, Rigidbody body)
      => StartSlide(p, new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z), false);

    /// <summary>A slide started on landing, with the speed the player came down with.</summary>
    internal static void SlideFromLanding(Player p, Vector3 flat)
    {
      var body = Body(p);
      if (State != Move.None || body == null || Blocked(p, body, true) != null) return;
      StartSlide(p, flat, true);
    }

    private static void StartSlide(Player p, Vector3 flat, bool landing)
    {
      flat.y = 0;
      if (flat.magnitude < 1) return; // nothing to slide with
      Begin(p, Move.Slide, default);
      _slideDir = flat.normalized;
      // A landing slide keeps the speed it came down with, at least the boosted run speed;
      // any other slide boosts the faster of its speed and the run speed.
      var run = RunSpeed(p) * (1 + Plugin.SlideBoost.Value / 100f);
      // With a run speed of 8 and a 25% boost, run is 10. A landing at 12 m/s keeps 12, while a
      // crouch-slide at 12 m/s becomes 15.
      _slideSpeed = landing ? Mathf.Max(flat.magnitude, run) : Mathf.Max(flat.magnitude, RunSpeed(p)) * (1 + Plugin.SlideBoost.Value / 100f);
      // The slope cap is 1.6 times the starting speed.
      _slideTop = _slideSpeed * 1.6f;
      _slideFor = Mathf.Lerp(Plugin.SlideMin.Value, Plugin.SlideMax.Value, Skill.Factor(p));
      Feel.Ground(p, FootStep.MotionType.Sneak);
      Raise(p, 1f);
      Hint(p, "parkour_hint_slide");
    }

    private static void TickSlide(Player p, Rigidbody body, float dt)
    {
      _since += dt;

      // jump out of a slide: forward and up past what jumping off the ground gives, so it is a move
      if (Jumped())
      {
        var jump = _slideDir * (_slideSpeed * (1 + Plugin.SlideJumpBoost.Value / 100f)) + Vector3.up * (p.m_jumpForce * (1 + Plugin.SlideJumpHeight.Value / 100f));
        p.GetSEMan().ApplyStatusEffectJumpMods(ref jump);
        EndSlide(p, "jumped");
        p.ForceJump(jump, true);
        Feel.Widen();
        Raise(p, 1f);
        return;
      }
      if (_since >= _slideFor) { EndSlide(p, "the bar ran out"); return; }
      // let go of crouch to get up
      if (!Controls.CrouchHeld) { EndSlide(p, "let go of crouch"); return; }
      if (!p.IsOnGround()) { EndSlide(p, "left the ground"); return; }
      if (Walls.Find(p, _slideDir, 0.25f, out _)) { EndSlide(p, "something in front"); return; }

      // Down a slope it speeds up, still capped; on the flat it brakes, and uphill it brakes
      // more the steeper it is.
      var normal = p.GetLastGroundNormal();
      var dir = Vector3.ProjectOnPlane(_slideDir, normal).normalized;
      float downhill = -dir.y; // >0 going down, <0 going up
      float frictionBrake = _slideSpeed * 0.5f;
      // Down a slope steeper than about 10° (the drop per metre is over 0.17), speed grows by 0.8
      // of gravity along it. Otherwise it brakes: at 10 m/s with a 1 s slide, that is 5 m/s² on
      // the flat, plus gravity's pull uphill.
      float change = downhill > 0.17f
          ? -Physics.gravity.y * downhill * 0.8f
          : -frictionBrake / Mathf.Max(0.1f, _slideFor) + Mathf.Min(0f, -Physics.gravity.y * downhill);
      _slideSpeed = Mathf.Min(_slideTop, _slideSpeed + change * dt);
      if (_slideSpeed < p.m_walkSpeed) { EndSlide(p, "slowed down"); return; }

      var v = dir * _slideSpeed;
      // Never upward beyond what the body already has, so a slide does not lift off a crest.
      v.y = Mathf.Min(v.y, body.linearVelocity.y); // gravity held down so it stays on the slope
      body.linearVelocity = v;
      p.transform.rotation = Quaternion.RotateTowards(p.transform.rotation, Quaternion.LookRotation(_slideDir), 720f * dt);
      CurrentVel(p) = _slideDir * _slideSpeed;
      Look.Lean(-_slideDir, 18f);
      Look.Sliding(p, _slideDir);
      Feel.SlideDust(p);
    }

    private static void EndSlide(Player p, string why)
    {
      End(p, why);
      // A new slide is refused for 0.5 s after this one.
      _slideEndAt = Time.time;
      Feel.Ground(p, FootStep.MotionType.Land); // a thud when it ends
    }

    /// <summary>
    /// The direction to kick off in: the view blended into the wall's normal, kept within
    /// 70 degrees of that normal. Never along the wall, never into it.
    /// </summary>
    private static Vector3 Steer(Vector3 n, Vector3 look)
    {
      var gaze = look;
      gaze.y = 0;
      // With no flat view, or a view more than about 134° from the normal (looking into the wall),
      // the kick goes straight out.
      if (gaze.sqrMagnitude < 0.01f || Vector3.Dot(gaze.normalized, n) < -0.7f) return n;

      var blended = (gaze.normalized + n * 0.5f).normalized;
      float cosed = Vector3.Dot(blended, n);
      // The view plus half the normal is kept as is while within 70° of the normal. Looking along
      // the wall, (1,0,0) + 0.5·n normalises to a cosine of about 0.45, which passes.
      if (cosed >= 0.342f) return blended;
      var along = blended - n * cosed;
      if (along.sqrMagnitude < 0.0001f) return n;
      // 0.342 is cos 70° and 0.883036 is 1 − 0.342², so its root is sin 70° ≈ 0.94. The result is
      // a unit vector exactly 70° off the normal, keeping the side part of the view.
      return (along.normalized * Mathf.Sqrt(0.883036f) + n * 0.342f).normalized;
    }

    private static void DropOff(Player p, Rigidbody body, string why)
    {
      End(p, why);
      // Pushes out from the wall at 1.5 m/s and keeps only a downward vertical speed, so dropping
      // off never lifts.
      body.linearVelocity = _wall.Normal * 1.5f + Vector3.up * Mathf.Min(body.linearVelocity.y, 0);
      // Blocks a new climb for 0.5 s.
      _climbEndAt = Time.time;
    }

    private static void LetGo(Player p, Rigidbody body, string why)
    {
      End(p, why);
      body.linearVelocity = _ledge.Normal * 1f;
      _letGoAt = Time.time;
    }

    public static void End(Player p, string why)
    {
      if (State == Move.None) return;
      Finish(p, why);
      State = Move.None;
      _since = 0;
      if (p != null) WallRunning(p) = false;
    }

    private static void Finish(Player p, string why)
    {
      // With no record (or no player) nothing is logged, but the look is still stopped.
      if (_record == null || p == null) { _record = null; Look.Stop(); return; }
      _record.Ended = why;
      _record.Seconds = Time.time - _record.Started;
      _record.To = p.transform.position;
      _record.Distance = Vector3.Distance(new Vector3(_record.From.x, 0, _record.From.z), new Vector3(_record.To.x, 0, _record.To.z));
      _record.Stamina = _staminaAtStart - p.GetStamina();
      Done.Add(_record);
      Trim();
      _record = null;
      Look.Stop();
    }

    private static void Trim()
    {
      while (Done.Count > 20) Done.RemoveAt(0);
    }

    /// <summary>Adds a finished record without touching the current one.</summary>
    internal static void Note(Record r)
    {
      Done.Add(r);
      Trim();
    }

    /// <summary>Kicks the player may make before landing, from the player's skill.</summary>
    public static int KicksAllowed(Player p) => KicksAt(Skill.Level(p));

    public static int KicksAt(float level)
    {
      // With KicksAtSkill0 = 1 and KickEveryLevels = 25, level 60 gives 1 + 2 = 3, never above
      // KicksMax. The Max(1, …) keeps a zero setting from dividing by zero.
      return Mathf.Min(Plugin.KicksMax.Value, Plugin.KicksAtSkill0.Value + Mathf.FloorToInt(level / Mathf.Max(1, Plugin.KickEveryLevels.Value)));
    }

    public static int KicksLeft(Player p) => Mathf.Max(0, KicksAllowed(p) - _kicks);
    public static int KicksUsed => _kicks;

    /// <summary>0..1 for the drain bar, or -1 when hidden.</summary>
    public static float BarValue(Player p)
    {
      switch (State)
      {
        case Move.WallRun: return 1f - Mathf.Clamp01(_since / Mathf.Max(0.01f, _runFor));
        // The climb bar is the height still left, as a share of the climb's full height.
        case Move.Climb: return Mathf.Clamp01((_climbTop - p.transform.position.y) / Mathf.Max(0.1f, _climbHeight));
        case Move.Hang: return 1f - Mathf.Clamp01(_since / Mathf.Max(0.01f, _hangFor));
        case Move.PullUp: return 1f;
        case Move.Slide: return 1f - Mathf.Clamp01(_since / Mathf.Max(0.01f, _slideFor));
        case Move.None:
          // The bar shows the share of kicks left for 1.5 s after a kick, while in the air.
          if (_kicks > 0 && !p.IsOnGround() && Time.time - _kickAt < 1.5f) return (float)KicksLeft(p) / Mathf.Max(1, KicksAllowed(p));
          return -1;
        default:
          return -1;
      }
    }

    private static void Drive(Player p, Rigidbody body, Vector3 v, Vector3 face, float dt)
    {
      // Adds back the gravity the physics step will take off this frame, so the set velocity is
      // what the body really moves with.
      body.linearVelocity = v - Physics.gravity * dt;
      face.y = 0;
      if (face.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.RotateTowards(p.transform.rotation, Quaternion.LookRotation(face.normalized), 720f * dt);
    }

    private static float RunSpeed(Player p)
    {
      float factor = 1;
      // Falls back to the plain run speed if the factor cannot be read.
      try { if (RunSpeedFactor != null) factor = RunSpeedFactor(p); }
      catch (Exception) { }
      return p.m_runSpeed * factor;
    }

    /// <summary>The stamina a move costs, after gear, status effects, the world's rate and the skill's cut.</summary>
    private static float Cost(Player p, float cost, bool jumpLike, Vector3 dir)
    {
      if (cost <= 0) return 0;
      // The armour's movement modifier takes a share off and the jump or run stamina modifier adds
      // one. A cost of 10 with 0.1 and 0.2 gives 10 − 1 + 2 = 11.
      cost = cost - cost * p.GetEquipmentMovementModifier() + cost * (jumpLike ? p.GetEquipmentJumpStaminaModifier() : p.GetEquipmentRunStaminaModifier());
      if (jumpLike) p.GetSEMan().ModifyJumpStaminaUsage(cost, ref cost, true);
      else p.GetSEMan().ModifyRunStaminaDrain(cost, ref cost, dir, true);
      cost *= Game.m_moveStaminaRate;
      // At full skill a cut of 50 halves the cost; at skill 0 there is no cut.
      cost *= 1f - Plugin.SkillCostCut.Value / 100f * Skill.Factor(p);
      return Mathf.Max(0, cost);
    }

    private static bool Pay(Player p, float cost)
    {
      if (!p.HaveStamina(cost))
      {
        LastRefusal = "not enough stamina";
        if (Time.time - _lastFlash > 1 && Hud.instance != null) { Hud.instance.StaminaBarEmptyFlash(); _lastFlash = Time.time; }
        return false;
      }
      p.UseStamina(cost);
      return true;
    }

    /// <returns>True while stamina is left.</returns>
    private static bool Drain(Player p, float cost)
    {
      if (cost > 0) { p.UseStamina(cost); _drained += cost; }
      return p.HaveStamina();
    }

    internal static void Raise(Player p, float amount)
    {
      // A gain of zero or below turns skill raises off.
      if (amount * Plugin.SkillGain.Value <= 0) return;
      float was = Skill.Level(p);
      p.RaiseSkill(Skill.Type, amount);
      int unlocks = Plugin.AutoRollLevel.Value;
      // An unlock level above 100 is never reached, so no message is shown.
      if (was < unlocks && Skill.Level(p) >= unlocks && unlocks <= 100) p.Message(MessageHud.MessageType.Center, Translations.T("parkour_autoroll_unlocked"));
    }

    internal static void Hint(Player p, string key)
    {
      // Each key is shown at most once until Reset; Add returns false on a repeat.
      if (!Plugin.Hints.Value || !Hinted.Add(key)) return;
      p.Message(MessageHud.MessageType.TopLeft, Translations.T(key));
    }

    /// <summary>Starts fresh when the local player spawns.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Player_OnSpawned
    {
      private static void Postfix(Player __instance)
      {
        // Only the local player's spawn resets the shared state.
        if (__instance != Player.m_localPlayer) return;
        Fresh();
        Roll.Reset();
        Share.Forget();
        Compat.ForgetDungeons();
        Feel.Reset();
      }
    }

    /// <summary>Steps the moves after vanilla's own motion, for the local player.</summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    private static class Character_UpdateMotion
    {
      private static void Postfix(Character __instance, float dt, bool __runOriginal)
      {
        if (__instance != Player.m_localPlayer) return;
        var p = (Player)__instance;
        try
        {
          // __runOriginal is false when another prefix skipped vanilla motion, and Blocked then
          // turns the moves off.
          Tick(p, dt, __runOriginal);
        }
        catch (Exception e)
        {
          Plugin.Log.LogError($"Parkour step: {e}");
          // Ends the move after an error so the state does not stay on with the wall-run flag set.
          End(p, "error");
        }
        try
        {
          // Runs in its own try, so a failed step still gives the weapons back.
          Hands(p);
          Share.Publish(p);
        }
        catch (Exception e) { Plugin.Log.LogError($"Parkour hands: {e}"); }
      }
    }

    /// <summary>Gives the weapons back before OnDeath stores them.</summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class Player_OnDeath
    {
      /// <summary>
      /// First priority so the items are back in the hands before other prefixes and the original
      /// read them.
      /// </summary>
      [HarmonyPriority(Priority.First)]
      private static void Prefix(Player __instance) => HandsBackForDeath(__instance);
    }

    /// <summary>Same for the tomb stone, which is made from what the player holds.</summary>
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static class Player_CreateTombStone
    {
      [HarmonyPriority(Priority.First)]
      private static void Prefix(Player __instance) => HandsBackForDeath(__instance);
    }

    /// <summary>Keeps the game from crouching the local player while a slide runs.</summary>
    [HarmonyPatch(typeof(Player), "OnSneaking")]
    private static class Player_OnSneaking
    {
      /// <summary>
      /// Returning false skips the game's sneak toggle only for the local player during a slide.
      /// </summary>
      private static bool Prefix(Player __instance) => State != Move.Slide || __instance != Player.m_localPlayer;
    }
  }
}
