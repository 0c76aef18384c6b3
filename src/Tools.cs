/*
 * Registers a parkour test command with another BepInEx plugin through reflection, polling every
 * five seconds for that plugin to appear or change. The command coroutine parses its arguments,
 * refuses every verb but status unless the shared test-command check allows cheats, and dispatches
 * to status, skill, watch or one of the try routines. Each try installs a Controls.Drive as
 * Controls.Driving to supply input, samples the player every frame while that drive stays
 * installed, then clears it and reports the Moves.Done records added since it began. A new try is
 * refused while any drive is installed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Parkour;

// Adds a parkour command to Claude Tools when that plugin is loaded. The command shows what the
// player can do now, steers the player through a move and reports what happened.
internal static class Tools
{
    /// <summary>
    /// Last plugin instance seen, compared by reference so registration happens once per new
    /// instance; Unregister clears it so the next Update registers again.
    /// </summary>
    private static BaseUnityPlugin _claudeTools;
    /// <summary>
    /// Unscaled time before which Update returns at once; unscaled time keeps the poll running even
    /// when the game's time scale is zero.
    /// </summary>
    private static float _next;

    /// <summary>
    /// Looks the plugin up at most once every five seconds. If the result is the same instance as
    /// before, including null both times, nothing happens. The new instance is stored before
    /// registering, so a failed registration is not retried for that same instance.
    /// </summary>
    public static void Update()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 5f;

        BaseUnityPlugin tools = Chainloader.PluginInfos.TryGetValue("com.quad.claudetools", out PluginInfo info) ? info.Instance : null;
        if (tools == _claudeTools) return;
        _claudeTools = tools;
        if (tools == null) return;

        try
        {
            // If RegisterCommand is not found, the ?. skips the call and the info line is still
            // logged. The delegate must match the parameter type the target expects, or Invoke
            // throws and the warning is logged instead.
            MethodInfo register = tools.GetType().GetMethod("RegisterCommand", BindingFlags.Static | BindingFlags.Public);
            register?.Invoke(null, new object[]
            {
                "Parkour", "parkour",
                "parkour status | try <wallrun|walljump|climb|ledge> [left|right] [yaw=degrees] [lead=seconds] [hold=seconds] | try roll [height=6] [auto] | try shimmy [left|right] [hold=2] | try slide [lead=0.8] [hold=1.6] | skill <level>: what the player can do now (walls, ledge, skill, bar, settings, last moves); press the keys for a move and report what happened; set the Parkour skill",
                (Func<string[], Action<JObject>, Action<string>, IEnumerator>)Command,
            });
            Plugin.Log.LogInfo("Claude Tools found: parkour command added");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not add the parkour command to Claude Tools: " + e.Message);
        }
    }

    /// <summary>
    /// Asks the plugin to drop every command in the Parkour group and ignores any failure. Both
    /// fields are then reset so the next Update looks the plugin up at once and registers again.
    /// </summary>
    public static void Unregister()
    {
        try
        {
            _claudeTools?.GetType().GetMethod("UnregisterAll", BindingFlags.Static | BindingFlags.Public)?.Invoke(null, new object[] { "Parkour" });
        }
        catch (Exception) { }
        _claudeTools = null;
        _next = 0f;
    }

    /// <summary>
    /// Coroutine run by the tools plugin. Each branch calls either output or error once and then
    /// ends.
    /// </summary>
    private static IEnumerator Command(string[] args, Action<JObject> output, Action<string> error)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { error("no player in the world"); yield break; }
        // The first argument is dropped, so args[0] is the verb; with nothing after it, the verb
        // defaults to status.
        args = args.Skip(1).ToArray();
        string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "status";
        // status is always allowed; every other verb, including skill and watch, needs the cheat
        // check to pass.
        if (verb != "status" && !CyleVel.Shared.TestCommands.CheatsAllowed())
        { error(CyleVel.Shared.TestCommands.Refusal("parkour " + verb)); yield break; }

        if (verb == "status") { output(Status(player)); yield break; }
        if (verb == "skill")
        {
            // The level is parsed with the invariant culture, so "12.5" is read the same way
            // whatever the system locale.
            if (args.Length < 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float level))
            { error("parkour skill <level 0-100>"); yield break; }
            // GetSkill is called through AccessTools reflection. A null or non-Skill result is
            // reported as an error instead of being thrown.
            object found = AccessTools.Method(typeof(Skills), "GetSkill")?.Invoke(player.GetSkills(), new object[] { Skill.Type });
            if (found is not Skills.Skill reached) { error("could not reach the skill"); yield break; }
            // The level is clamped to 0-100, so 150 becomes 100. The accumulator is zeroed so
            // progress toward the next level starts over.
            reached.m_level = Mathf.Clamp(level, 0f, 100f);
            reached.m_accumulator = 0f;
            output(new JObject { ["skill"] = Skill.Level(player), ["factor"] = Math.Round(Skill.Factor(player), 2) });
            yield break;
        }
        if (verb == "watch")
        {
            // Move names are matched without regard to case, and None is rejected because it is
            // the idle state.
            if (args.Length < 2 || !Enum.TryParse(args[1], true, out Move wanted) || wanted == Move.None)
            { error("parkour watch <" + string.Join("|", Enum.GetNames(typeof(Move)).Where(n => n != "None")) + "> [shots=0.15,0.35,0.6] [for=60]"); yield break; }
            // Waits up to for= seconds of game time (60 by default) for Moves.State to become the
            // wanted move. It stops early if the local player changes.
            float waitFor = Option(args, "for", 60f);
            float expires = Time.time + waitFor;
            while (Time.time < expires && Player.m_localPlayer == player && Moves.State != wanted)
                yield return null;
            if (Moves.State != wanted) { error($"no {wanted} within {waitFor:0} s"); yield break; }
            // The value after the six-character "shots=" prefix is the schedule. Here the
            // screenshots finish before output is sent; try instead starts them beside the drive.
            string schedule = args.FirstOrDefault(x => x.StartsWith("shots="))?.Substring(6) ?? "0.15,0.35,0.6";
            yield return Shots(wanted.ToString().ToLowerInvariant(), schedule);
            output(new JObject { ["watched"] = wanted.ToString(), ["shots"] = schedule, ["folder"] = Path.Combine(Paths.BepInExRootPath, "claude", "shots") });
            yield break;
        }
        if (verb != "try") { error("parkour status | try <wallrun|walljump|climb|ledge|roll> ... | skill <level>"); yield break; }

        // kind must be one of the seven listed moves; the check is case-insensitive because kind
        // was lowered.
        string kind = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        if (Array.IndexOf(new[] { "wallrun", "walljump", "climb", "ledge", "roll", "shimmy", "slide" }, kind) < 0)
        { error("parkour try <wallrun|walljump|climb|ledge> [left|right] [yaw=degrees] [lead=seconds] [hold=seconds] | try roll [height=6] [auto] | try shimmy [left|right] [hold=2] | try slide [lead=0.8] [hold=1.6]"); yield break; }
        // Only one drive can be installed at a time, so a second try is refused while one runs.
        if (Controls.Driving != null) { error("a try is already running"); yield break; }

        // shots=0.15,0.35 adds screenshots along a try, into the claude/shots folder.
        string shots = args.FirstOrDefault(x => x.StartsWith("shots="));
        // The screenshots run as a separate coroutine on the plugin, so they are taken during the
        // try without delaying it. They are skipped if the plugin instance is null.
        if (shots != null && Plugin.Instance != null) Plugin.Instance.StartCoroutine(Shots(kind, shots.Substring(6)));

        if (kind == "roll") { yield return TryRoll(player, args, output, error); yield break; }
        // Any argument equal to "left" makes side -1, otherwise +1. Default timings are lead 0.1 s
        // and hold 2.0 s for the ledge, and 0.6 s and 2.5 s for the other moves.
        float side = args.Contains("left") ? -1f : 1f;
        float lead = Option(args, "lead", kind == "ledge" ? 0.1f : 0.6f);
        float hold = Option(args, "hold", kind == "ledge" ? 2.0f : 2.5f);
        // yaw= sets an absolute world yaw. The wait for a fixed update lets the rotation take
        // effect before any input is given.
        if (args.Any(a => a.StartsWith("yaw=")))
        {
            player.transform.rotation = Quaternion.Euler(0f, Option(args, "yaw", 0f), 0f);
            player.SetMouseLookForward(false);
            yield return new WaitForFixedUpdate();
        }
        // Shimmy and slide use their own routines, but only after the optional yaw has been
        // applied.
        if (kind == "shimmy" || kind == "slide") { yield return kind == "shimmy" ? TryShimmy(player, args, side, output, error) : TrySlide(player, args, output, error); yield break; }

        // Start after the player is aimed, not while it still holds the start yaw.
        float started = Time.time;
        // Run is on for every try but the ledge: the ledge is probed by walking forward across
        // the edge, and the game's ledge test decides.
        Controls.Drive drive = new()
        {
            Move = (kind == "wallrun" || kind == "walljump") ? new Vector3(0.6f * side, 0f, 1f).normalized : Vector3.forward,
            Run = kind != "ledge",
            Until = started + lead + hold,
        };
        // Walljump's first jump comes during the run; two more jumps follow as kicks off the wall.
        drive.Jumps.Add(started + lead);
        // With the default lead of 0.6 s, walljump jumps come at 0.6, 1.15 and 1.4 s after start.
        // For these two moves the input is (0.6·side, 0, 1) normalized, about (0.51, 0, 0.86) to
        // the right: a diagonal toward the wall side.
        if (kind == "walljump") { drive.Jumps.Add(started + lead + 0.55f); drive.Jumps.Add(started + lead + 0.8f); }
        // These baselines are taken just before the drive is installed, so every delta in the
        // report covers only this try.
        Vector3 start = player.transform.position;
        float stamina = player.GetStamina();
        float skill = Skill.Level(player);
        float topY = start.y;
        float farthest = 0f;
        // Skip(before) later keeps only the Moves.Done records added after this count.
        int before = Moves.Done.Count;
        JArray states = new();
        Move seen = Moves.State;
        // Installing the drive starts the input. The loop ends when the drive is replaced or
        // cleared, when Until plus 0.1 s has passed, or when the local player changes.
        Controls.Driving = drive;
        while (Controls.Driving == drive && Time.time <= drive.Until + 0.1f && Player.m_localPlayer == player)
        {
            if (Moves.State != seen)
            {
                seen = Moves.State;
                // Each state change is logged with the seconds since start, for example "0.62s
                // WallRun".
                states.Add($"{Time.time - started:0.00}s {seen}");
            }
            topY = Mathf.Max(topY, player.transform.position.y);
            // farthest is the horizontal distance from the start point; height changes do not
            // count.
            farthest = Mathf.Max(farthest, Flat(player.transform.position - start));
            yield return null;
        }
        // Driving is cleared only if it still holds this drive, so a drive installed in the
        // meantime is kept.
        if (Controls.Driving == drive) Controls.Driving = null;
        // A move may outlast the drive: wait up to two seconds for it to end and the player to land.
        float end = Time.time + 2f;
        while (Time.time < end && Player.m_localPlayer == player && (Moves.State != Move.None || !player.IsOnGround()))
        {
            if (Moves.State != seen)
            {
                seen = Moves.State;
                states.Add($"{Time.time - started:0.00}s {seen}");
            }
            topY = Mathf.Max(topY, player.transform.position.y);
            yield return null;
        }

        // Only the records added during this try. Because roll, shimmy and slide have already
        // returned, every kind left besides wallrun, walljump and climb is the ledge, which maps
        // to Hang.
        List<Moves.Record> did = Moves.Done.Skip(before).ToList();
        // A ledge try counts as done when the player hung from the edge, or hangs there still.
        Move expected = kind == "wallrun" ? Move.WallRun
            : kind == "walljump" ? Move.WallJump
            : kind == "climb" ? Move.Climb
            : Move.Hang;
        // happened is true if a record of the expected move was added or the player is in that
        // move now. rose is the highest point reached minus the start height, endedHigher is the
        // final height minus the start height, stamina is the amount spent and skill shows the
        // level before and after.
        output(new JObject
        {
            ["move"] = kind,
            ["happened"] = did.Any(r => r.Move == expected.ToString()) || Moves.State == expected,
            ["pulledUp"] = did.Any(r => r.Move == "PullUp" && r.Ended == "pulled up"),
            ["states"] = states,
            ["moves"] = new JArray(did.Select(Json)),
            ["rose"] = Math.Round(topY - start.y, 2),
            ["endedHigher"] = Math.Round(player.transform.position.y - start.y, 2),
            ["farthest"] = Math.Round(farthest, 2),
            ["stamina"] = Math.Round(stamina - player.GetStamina(), 1),
            ["skill"] = $"{skill:0} -> {Skill.Level(player):0}",
            ["health"] = Math.Round(player.GetHealth(), 1),
            ["lastRefusal"] = Moves.LastRefusal,
        });
    }

    // Jumps at the edge ahead; once hanging, moves sideways along it for the given seconds,
    // then lets go with crouch, and reports how far along the edge the player got.
    private static IEnumerator TryShimmy(Player player, string[] args, float side, Action<JObject> output, Action<string> error)
    {
        // With the default hold of 2 s the drive lasts 5 s: up to 2 s to catch the edge, then hold
        // seconds of shimmying, then 1 s to spare. The jump comes 0.05 s in.
        float hold = Option(args, "hold", 2f);
        float now = Time.time;
        int before = Moves.Done.Count;
        Controls.Drive drive = new() { Move = Vector3.forward, Until = now + 2f + hold + 1f };
        drive.Jumps.Add(now + 0.05f);
        Controls.Driving = drive;
        // caught is -1 before the player hangs and the hang start time while shimmying. After the
        // release it is set to float.MaxValue, so the hold timer cannot fire again.
        float caught = -1f;
        Vector3 hangFrom = Vector3.zero;
        string stopped = "";
        while (Controls.Driving == drive && Player.m_localPlayer == player)
        {
            // If no Hang is reached within 2 s of the start, the loop gives up and the report
            // shows caught false.
            if (caught < 0f)
            {
                // On the first Hang frame the position is kept as the reference point, and the
                // input turns from forward to purely sideways.
                if (Moves.State == Move.Hang)
                {
                    caught = Time.time;
                    hangFrom = player.transform.position;
                    drive.Move = new Vector3(side, 0f, 0f);
                }
                else if (Time.time - now > 2f) break;
            }
            else
            {
                // Leaving Hang, whether by letting go, falling or pulling up, ends the
                // measurement.
                if (Moves.State != Move.Hang) break;
                // After hold seconds, LastRefusal is saved as the likely reason sideways movement
                // stopped. The input is zeroed and crouch is pressed once to let go.
                if (Time.time - caught > hold)
                {
                    stopped = Moves.LastRefusal;
                    drive.Move = Vector3.zero;
                    drive.Crouches.Add(Time.time);
                    caught = float.MaxValue;
                }
            }
            yield return null;
        }
        // along is the horizontal distance from the hang point, and 0 if no hang happened.
        float along = caught > 0f ? Flat(player.transform.position - hangFrom) : 0f;
        if (Controls.Driving == drive) Controls.Driving = null;
        List<Moves.Record> did = Moves.Done.Skip(before).ToList();
        output(new JObject
        {
            ["move"] = "shimmy",
            ["caught"] = caught > 0f,
            ["along"] = Math.Round(along, 2),
            ["stoppedBy"] = stopped,
            ["moves"] = new JArray(did.Select(Json)),
            ["lastRefusal"] = Moves.LastRefusal,
        });
    }

    // Takes screenshots at the given seconds after the start, into the claude/shots folder,
    // through Unity's own capture found by reflection.
    private static IEnumerator Shots(string move, string times)
    {
        // Times are measured from this coroutine's start. Entries that do not parse are skipped
        // without taking a shot, and an entry earlier than one before it fires at once.
        float started = Time.time;
        string folder = Path.Combine(Paths.BepInExRootPath, "claude", "shots");
        Directory.CreateDirectory(folder);
        // The HHmmss stamp and running count produce names such as parkour-roll-HHmmss-1.png.
        string stamp = DateTime.Now.ToString("HHmmss");
        int taken = 0;
        // If ScreenCapture cannot be found, capture is null. The schedule still waits out each
        // time, but no file is written.
        MethodInfo capture = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")?.GetMethod("CaptureScreenshot", new[] { typeof(string) });
        foreach (string time in times.Split(','))
        {
            if (!float.TryParse(time, NumberStyles.Float, CultureInfo.InvariantCulture, out float t)) continue;
            while (Time.time - started < t) yield return null;
            capture?.Invoke(null, new object[] { Path.Combine(folder, $"parkour-{move}-{stamp}-{++taken}.png") });
        }
    }

    // Runs forward, then presses and holds crouch to slide, and reports the run speed before,
    // the top speed while sliding and the distance slid.
    private static IEnumerator TrySlide(Player player, string[] args, Action<JObject> output, Action<string> error)
    {
        // With the defaults, crouch is pressed and held from 0.8 s to 2.4 s and the drive lasts
        // until 2.7 s.
        float lead = Option(args, "lead", 0.8f);
        float hold = Option(args, "hold", 1.6f);
        float started = Time.time;
        int before = Moves.Done.Count;
        // The side= option rotates the forward input by that many degrees of yaw.
        Controls.Drive drive = new()
        {
            Move = Quaternion.Euler(0f, Option(args, "side", 0f), 0f) * Vector3.forward,
            Run = true,
            Until = started + lead + hold + 0.3f,
            HoldCrouchFrom = started + lead,
            HoldCrouchUntil = started + lead + hold,
        };
        // the crouch press starts the slide; the hold keeps it going
        drive.Crouches.Add(started + lead);
        // Moves.Body provides the rigidbody whose velocity gives the speeds below.
        Controls.Driving = drive;
        Rigidbody body = Moves.Body(player);
        float sprint = 0f;
        float top = 0f;
        float ridden = 0f;
        Vector3 at = player.transform.position;
        while (Controls.Driving == drive && Player.m_localPlayer == player && Time.time <= drive.Until + 0.1f)
        {
            // Horizontal speed from the rigidbody velocity, or 0 if there is no body.
            float speed = body != null ? new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z).magnitude : 0f;
            // While sliding, the top speed is tracked and the distance is summed frame by frame.
            // Before lead, sprint keeps the latest speed, so it holds the speed just before the
            // crouch.
            if (Moves.State == Move.Slide)
            {
                top = Mathf.Max(top, speed);
                ridden += Flat(player.transform.position - at);
            }
            else if (Time.time < started + lead) sprint = speed;
            // at is updated on every frame, so only the movement made during Slide frames is added
            // to ridden.
            at = player.transform.position;
            yield return null;
        }
        if (Controls.Driving == drive) Controls.Driving = null;
        List<Moves.Record> did = Moves.Done.Skip(before).ToList();
        output(new JObject
        {
            ["move"] = "slide",
            ["slid"] = did.Any(r => r.Move == "Slide"),
            ["sprintSpeed"] = Math.Round(sprint, 2),
            ["topSpeed"] = Math.Round(top, 2),
            ["distance"] = Math.Round(ridden, 2),
            ["moves"] = new JArray(did.Select(Json)),
            ["lastRefusal"] = Moves.LastRefusal,
        });
    }

    // Lifts the player by the given height and lets it fall holding forward; unless auto,
    // crouch is pressed shortly before landing. The fall and its outcome are reported.
    private static IEnumerator TryRoll(Player player, string[] args, Action<JObject> output, Action<string> error)
    {
        // The height defaults to 6 and is clamped to 1-40. For example, height=100 lifts the
        // player 40.
        float height = Mathf.Clamp(Option(args, "height", 6f), 1f, 40f);
        bool auto = args.Contains("auto");
        Rigidbody body = Moves.Body(player);
        if (body == null) { error("no body"); yield break; }
        if (!player.IsOnGround()) { error("stand on the ground first"); yield break; }
        Vector3 spot = player.transform.position;
        float health = player.GetHealth();
        float stamina = player.GetStamina();
        float skill = Skill.Level(player);
        float started = Time.time;
        // The roll window is read once before the fall; the crouch timing and the report both use
        // this value.
        float window = Roll.Window(player);

        int before = Moves.Done.Count;
        // Both the transform and the rigidbody are moved up. SyncTransforms makes physics queries
        // see the new position right away.
        player.transform.position = spot + Vector3.up * height;
        body.position = player.transform.position;
        // a little forward speed, as from a walk
        body.linearVelocity = player.transform.forward * 4f;
        Physics.SyncTransforms();
        // The drive holds forward; crouch is added to it when the landing is near.
        Controls.Drive drive = new() { Move = Vector3.forward, Until = started + 8f };
        // The drive lasts 8 s; the loop normally ends sooner, 1.2 s after landing.
        Controls.Driving = drive;
        float pressedAt = -1f;
        float landedAt = -1f;
        float fallStart = started;
        bool airborne = false;
        while (Controls.Driving == drive && Player.m_localPlayer == player && Time.time < drive.Until)
        {
            bool grounded = player.IsOnGround();
            // airborne latches, so a landing is counted only after at least one frame off the
            // ground.
            if (!grounded) airborne = true;
            // Press crouch once the time left to the ground is half the roll window.
            if (!auto && pressedAt < 0f && !grounded
                && Physics.Raycast(player.transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit gnd, 60f, Walls.Mask, QueryTriggerInteraction.Ignore))
            {
                // The time to the ground solves toGround = v·t + g·t²/2 for t. With v = 10, g =
                // 9.81 and toGround = 2, the result is (−10 + √139.24) / 9.81 ≈ 0.18 s, so a 0.4 s
                // window (half 0.2) presses crouch now. 0.1 is subtracted because the ray starts
                // 0.1 above the feet.
                float vSpeed = Mathf.Max(0f, -body.linearVelocity.y);
                float gravity = -Physics.gravity.y;
                float toGround = Mathf.Max(0f, gnd.distance - 0.1f);
                float timeLeft = (-vSpeed + Mathf.Sqrt(vSpeed * vSpeed + 2f * gravity * toGround)) / gravity;
                // pressedAt set to a value of 0 or more stops further presses, so crouch is
                // pressed at most once.
                if (timeLeft <= window * 0.5f)
                {
                    drive.Crouches.Add(Time.time);
                    pressedAt = Time.time;
                }
            }
            if (airborne && grounded && landedAt < 0f) landedAt = Time.time;
            // The loop ends 1.2 s after landing so that a roll has time to start and be recorded.
            if (landedAt > 0f && Time.time - landedAt > 1.2f) break;
            yield return null;
        }
        if (Controls.Driving == drive) Controls.Driving = null;
        List<Moves.Record> did = Moves.Done.Skip(before).ToList();
        // crouchBeforeLanding is the landing time minus the press time, or -1 if either did not
        // happen.
        output(new JObject
        {
            ["move"] = auto ? "roll (auto)" : "roll",
            ["rolled"] = did.Any(r => r.Move == "Roll"),
            ["moves"] = new JArray(did.Select(Json)),
            ["fell"] = Math.Round(height, 1),
            ["crouchBeforeLanding"] = pressedAt > 0f && landedAt > 0f ? Math.Round(landedAt - pressedAt, 2) : -1,
            ["window"] = Math.Round(window, 2),
            ["safeHeight"] = Math.Round(Roll.SafeHeight(player), 1),
            ["autoUnlocked"] = Roll.AutoUnlocked(player),
            ["healthLost"] = Math.Round(health - player.GetHealth(), 1),
            ["stamina"] = Math.Round(stamina - player.GetStamina(), 1),
            ["skill"] = $"{skill:0} -> {Skill.Level(player):0}",
            ["seconds"] = Math.Round(Time.time - fallStart, 2),
            ["lastRefusal"] = Moves.LastRefusal,
        });
    }

    /// <summary>
    /// Gathers a snapshot of the player's parkour state, nearby walls and ledge, skill, roll values
    /// and settings into one JSON object.
    /// </summary>
    private static JObject Status(Player p)
    {
        Vector3 fwd = p.transform.forward;
        Vector3 right = p.transform.right;
        JObject walls = new();
        foreach (var (name, dir) in new[] { ("front", fwd), ("left", -right), ("right", right), ("back", -fwd) })
        {
            // Each of the four directions is probed up to 3 m, giving null when no wall is found.
            // angleToWall is 90 when facing the wall head-on, 0 when moving along it and negative
            // when facing away.
            walls[name] = Walls.Find(p, dir, 3f, out Walls.Wall w) ? new JObject
            {
                ["gap"] = Math.Round(w.Gap, 2),
                ["angleToWall"] = Math.Round(Mathf.Asin(Mathf.Clamp(Vector3.Dot(fwd, -w.Normal), -1f, 1f)) * Mathf.Rad2Deg),
                ["layer"] = LayerMask.LayerToName(w.Collider.gameObject.layer),
                ["object"] = w.Collider.transform.root.name,
            } : null;
        }
        // away is the horizontal distance from the player to the found edge.
        JObject ledge = Walls.FindLedge(p, fwd, out Walls.Ledge l, 1f, 2.25f, null) ? new JObject { ["height"] = Math.Round(l.Height, 2), ["away"] = Math.Round(Flat(l.Edge - p.transform.position), 2) } : null;
        JObject settings = new JObject
        {
            ["enabled"] = Plugin.Enabled.Value,
            ["wallRun"] = Plugin.WallRun.Value,
            ["wallJump"] = Plugin.WallJump.Value,
            ["wallClimb"] = Plugin.WallClimb.Value,
            ["ledgeGrab"] = Plugin.LedgeGrab.Value,
            ["pullUp"] = Plugin.PullUp.Value,
            ["landingRoll"] = Plugin.LandingRoll.Value,
            ["autoRoll"] = Plugin.AutoRoll.Value,
            ["bar"] = Plugin.ShowBar.Value,
            ["hints"] = Plugin.Hints.Value,
            ["fromServer"] = Plugin.Synced != null && Plugin.Synced.FromServer,
            ["wallRunSeconds"] = $"{Plugin.WallRunMin.Value}-{Plugin.WallRunMax.Value}",
            ["wallRunSpeedPercentAt100"] = Plugin.WallRunSpeedBonus.Value,
            ["climbHeight"] = $"{Plugin.ClimbMin.Value}-{Plugin.ClimbMax.Value}",
            ["wallJumpsInARow"] = $"{Plugin.KicksAtSkill0.Value} +1 every {Plugin.KickEveryLevels.Value} levels, at most {Plugin.KicksMax.Value}",
            ["roll"] = $"window {Plugin.RollWindowMin.Value}-{Plugin.RollWindowMax.Value} s, safe {Plugin.RollSafeMin.Value}-{Plugin.RollSafeMax.Value} m, {Plugin.RollDamageShare.Value}% above, auto from level {Plugin.AutoRollLevel.Value}",
            ["wetShorterPercent"] = Plugin.WetShorter.Value,
            ["skillGain"] = Plugin.SkillGain.Value,
            ["stamina"] = $"run {Plugin.WallRunCost.Value} + {Plugin.WallRunCostPerSecond.Value}/s, kick: the game's jump, climb {Plugin.ClimbCost.Value}, hang {Plugin.HangCostPerSecond.Value}/s, pull-up {Plugin.MantleCost.Value}, roll: the game's dodge, skill cut {Plugin.SkillCostCut.Value}%",
        };
        // canMove shows the reason from WhyNot, or "yes" when it returns null. lastMoves holds the
        // newest six records, or fewer if fewer exist.
        return new JObject
        {
            ["state"] = Moves.State.ToString(),
            ["canMove"] = Moves.WhyNot(p) ?? "yes",
            ["lastRefusal"] = Moves.LastRefusal,
            ["onGround"] = p.IsOnGround(),
            ["running"] = p.IsRunning(),
            ["wet"] = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet),
            ["stamina"] = $"{p.GetStamina():0}/{p.GetMaxStamina():0}",
            ["skill"] = new JObject
            {
                ["type"] = (int)Skill.Type,
                ["level"] = Skill.Level(p),
                ["factor"] = Math.Round(Skill.Factor(p), 2),
                ["name"] = Localization.instance != null ? Localization.instance.Localize("$skill_" + ((int)Skill.Type).ToString()) : "",
            },
            ["wallJumps"] = $"{Moves.KicksLeft(p)} left of {Moves.KicksAllowed(p)}",
            ["roll"] = new JObject
            {
                ["window"] = Math.Round(Roll.Window(p), 2),
                ["safeHeight"] = Math.Round(Roll.SafeHeight(p), 1),
                ["autoUnlocked"] = Roll.AutoUnlocked(p),
            },
            ["bar"] = new JObject { ["showing"] = Bar.Showing, ["value"] = Math.Round(Bar.Value, 2) },
            ["walls"] = walls,
            ["ledgeInFront"] = ledge,
            ["otherMods"] = Compat.Summary(),
            ["settings"] = settings,
            ["lastMoves"] = new JArray(Moves.Done.Skip(Math.Max(0, Moves.Done.Count - 6)).Select(Json)),
        };
    }

    /// <summary>
    /// Turns one move record into JSON, with times and lengths rounded to two decimals and stamina
    /// to one.
    /// </summary>
    private static JObject Json(Moves.Record r) => new()
    {
        ["move"] = r.Move,
        ["seconds"] = Math.Round(r.Seconds, 2),
        ["rise"] = Math.Round(r.Rise, 2),
        ["distance"] = Math.Round(r.Distance, 2),
        ["stamina"] = Math.Round(r.Stamina, 1),
        ["ended"] = r.Ended,
    };

    /// <summary>
    /// Length of v with y ignored; for example (3, 10, 4) gives 5.
    /// </summary>
    private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

    /// <summary>
    /// Reads the first argument that starts with name=. A missing or unparsable value gives the
    /// fallback, so "lead=0.3" gives 0.3 and "lead=abc" gives the default.
    /// </summary>
    private static float Option(string[] args, string name, float fallback)
    {
        string o = args.FirstOrDefault(x => x.StartsWith(name + "="));
        return o != null && float.TryParse(o.Substring(name.Length + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
    }
}
