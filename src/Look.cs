/*
 * Drives procedural body poses for players who are hanging from a ledge, pulling up, vaulting or
 * sliding, by rotating arm, leg, spine and hip bones each frame on top of the animator's pose. The
 * local player's move code calls Hanging, PullingUp, Shimmying and Sliding to record edge, grip
 * and slide data in a per-player Body record and to push the animator into a grounded state. Late
 * then runs once a frame: it picks the local pose from Moves.State and the pose of nearby remote
 * players from their shared ZDO snapshot, and calls Pose. Pose eases blend weights, places hands
 * and feet and solves each limb with a two-bone reach. Two Harmony patches tilt the local body by
 * the stored lean and keep the crouch flag on while sliding.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Parkour;

internal static class Look
{
    /// <summary>
    /// Reads the character's private animator wrapper, so Animate can override its parameters.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Anim =
        AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    /// <summary>
    /// Reads and writes the character's private ground normal, which the lean patch swaps for a
    /// single UpdateGroundTilt call.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Vector3> GroundNormal =
        AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");

    /// <summary>
    /// Hashed once, so the per-frame SetBool and SetFloat calls skip the string lookup.
    /// </summary>
    private static readonly int OnGround = ZSyncAnimation.GetHash("onGround");
    private static readonly int Falling = ZSyncAnimation.GetHash("falling");
    private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");

    /// <summary>
    /// Lean state written by Lean, cleared by Stop, and read only by the UpdateGroundTilt prefix.
    /// </summary>
    private static Vector3 _leanNormal;
    private static float _leanDegrees;
    private static bool _leaning;

    /// <summary>
    /// Remote players farther than this from the local player, or from the camera, are not posed.
    /// The test compares squared distances against 1600.
    /// </summary>
    private const float PoseRange = 40f;
    /// <summary>
    /// Weights move by deltaTime/0.15 per frame, so a full fade from 0 to 1 takes 0.15 s. A shimmy
    /// also counts as active for 0.15 s after its last report.
    /// </summary>
    private const float Blend = 0.15f;
    // Off: hanging feet dangle under the hips instead of standing on the wall.
    private const bool PlantFeet = false;

    /// <summary>
    /// Per-player pose state: bones found once by Rig, blend weights, and the current hand grips
    /// and foot plants with their step progress.
    /// </summary>
    private sealed class Body
    {
        public Player Player;
        public Transform Root, LArm, LFore, LHand, RArm, RFore, RHand;
        public Transform Hips, LLeg, RLeg, LKnee, LFoot, LToe, RKnee, RFoot, RToe, Neck, Head;
        /// <summary>
        /// Toe and top directions in each foot's local space, measured once by FootAxes. They stay
        /// zero when the foot bone is missing, and LegAt then leaves the foot's rotation alone.
        /// </summary>
        public Vector3 LToeAxis, LTopAxis, RToeAxis, RTopAxis;
        /// <summary>
        /// ArmW, HangW, PullW and SlideW are eased blend weights in 0..1. PullT is pull-up
        /// progress, and PullOver eases from 0 to 1 as the body goes over the edge.
        /// </summary>
        public float ArmW, HangW, PullW, PullT, PullOver;
        public bool Vault;
        public float SlideW;
        public Vector3 SlideDir;
        public Transform Spine1, Spine2;
        public Vector3 LPlant, RPlant;
        public Vector3 FootFrom, FootTo;
        public bool PlantsSet, LWall, RWall;
        public int FootStepping;  // -1 left, +1 right, 0 planted
        public int LastFoot;
        public float FootT;
        /// <summary>
        /// Pose codes: 0 none, 1 hang, 2 pull-up, 5 slide. PoseAt is the time a remote player's
        /// current pose began.
        /// </summary>
        public int Pose;
        public float PoseAt;
        public Vector3 Edge, EdgeNormal;
        /// <summary>
        /// Target for ArmW. It is 1 for a full grip and falls to 0 as a pull-up completes or a move
        /// ends.
        /// </summary>
        public float Hold;
        public Vector3 LGrip, RGrip, StepFrom, StepTo;
        public bool GripsSet;
        public int Stepping;  // -1 left, +1 right, 0 both planted
        public int LastHand;
        public float StepT, ShimmySide, ShimmySpeed, Swing;
        /// <summary>
        /// Starts far in the past, so a new body never looks like it is shimmying: Time.time + 10
        /// is always more than Blend.
        /// </summary>
        public float ShimmyAt = -10f;
    }
    /// <summary>
    /// Lazily filled by BodyOf. Gone is a reused scratch list, because Bodies can't be modified
    /// while it is being enumerated.
    /// </summary>
    private static readonly Dictionary<Player, Body> Bodies = new();
    private static readonly List<Player> Gone = new();
    private static float _nextSweep;

    /// <summary>
    /// With _nextSweep at 0, the next Late call sweeps right away.
    /// </summary>
    public static void Reset()
    {
        Stop();
        Bodies.Clear();
        Gone.Clear();
        _nextSweep = 0f;
    }

    /// <summary>
    /// Dropping the local Hold to 0 lets the arms ease off the edge over Blend instead of snapping.
    /// </summary>
    public static void Stop()
    {
        _leaning = false;
        var p = Player.m_localPlayer;
        if (p != null && Bodies.TryGetValue(p, out var b)) b.Hold = 0f;
    }

    /// <summary>Lean the local body toward the given normal by the given angle.</summary>
    public static void Lean(Vector3 normal, float degrees)
    {
        // Only stored here. It takes effect in the UpdateGroundTilt prefix, and only while a move
        // is active.
        _leanNormal = normal;
        _leanDegrees = degrees;
        _leaning = true;
    }

    /// <summary>
    /// Runs, slides, hangs and pull-ups all set onGround true and falling false, so the animator
    /// plays grounded locomotion at the given speed (idle at 0) under the procedural pose.
    /// </summary>
    public static void Running(Player p, float speed) => Animate(p, feetDown: true, speed);
    public static void Sliding(Player p, Vector3 dir) { Animate(p, true, 0); BodyOf(p).SlideDir = dir; }

    /// <summary>
    /// Called by the move code each frame while the local player hangs.
    /// </summary>
    public static void Hanging(Player p, Vector3 edge, Vector3 normal)
    {
        Animate(p, true, 0);
        var b = BodyOf(p);
        // Re-learn the grips only when a hang begins. Holding still must not re-plant them.
        if (Moves.State == Move.Hang && b.Hold <= 0f) b.GripsSet = false;
        // Hold is set to 1 every call. Late resets it to 0 once the move ends, which is how the
        // check above detects a new hang.
        b.Edge = edge; b.EdgeNormal = normal; b.Hold = 1f;
    }

    /// <summary>Records the local player's sideways shimmy.</summary>
    public static void Shimmying(float side, float speed)
    {
        // Only the local player's shimmy is recorded here. Remote shimmies come from the snapshot
        // in Late.
        var p = Player.m_localPlayer;
        if (p == null) return;
        var b = BodyOf(p);
        b.ShimmySide = side;
        b.ShimmySpeed = speed;
        b.ShimmyAt = Time.time;
    }

    /// <summary>
    /// Hold follows 1 - over, so the arms let go as the body goes over. For example, over 0.25
    /// gives an arm target of 0.75.
    /// </summary>
    public static void PullingUp(Player p, Vector3 edge, Vector3 normal, float over, float progress, bool vault)
    {
        Animate(p, true, 0);
        var b = BodyOf(p);
        b.Edge = edge; b.EdgeNormal = normal;
        b.Hold = 1f - over;
        b.PullT = progress; b.PullOver = over;
        b.Vault = vault;
    }

    /// <summary>
    /// Creates the Body on first use. Rig is deferred to the first Pose call.
    /// </summary>
    private static Body BodyOf(Player p)
    {
        if (!Bodies.TryGetValue(p, out var b)) Bodies[p] = b = new Body { Player = p };
        return b;
    }

    /// <summary>
    /// Nothing is changed when the animator wrapper is missing.
    /// </summary>
    private static void Animate(Player p, bool feetDown, float speed)
    {
        var zanim = Anim.Invoke(p);
        if (zanim == null) return;
        zanim.SetBool(OnGround, feetDown);
        zanim.SetBool(Falling, false);
        zanim.SetFloat(ForwardSpeed, speed);
        zanim.SetFloat(SidewaySpeed, 0f);
    }

    /// <summary>
    /// The local shimmy velocity (side times speed), or 0 once Blend has passed since the last
    /// Shimmying call.
    /// </summary>
    public static float LocalShimmy
    {
        get
        {
            var p = Player.m_localPlayer;
            return p != null && Bodies.TryGetValue(p, out var b) && Time.time - b.ShimmyAt < Blend
                ? b.ShimmySide * b.ShimmySpeed : 0f;
        }
    }

    // Players are drawn after their own Update: this runs last.
    public static void Late()
    {
        // The local body exists only once a move has called BodyOf for it.
        var local = Player.m_localPlayer;
        if (local != null && Bodies.TryGetValue(local, out var own))
        {
            if (Moves.State == Move.Hang || Moves.State == Move.PullUp)
            {
                // Hang becomes pose 1 and pull-up pose 2. Hold is kept so the values set by
                // Hanging and PullingUp stand.
                own.Pose = Moves.State == Move.Hang ? 1 : 2;
            }
            else
            {
                own.Pose = Moves.State == Move.Slide ? 5 : 0;
                own.Hold = 0f;
            }
            // Pose keeps running after the move ends while any weight is above 0, so the limbs
            // blend back to the animation.
            if (own.Pose != 0 || own.ArmW > 0 || own.HangW > 0 || own.PullW > 0 || own.SlideW > 0) Pose(own);
        }

        // The range check is centred on the local player, falling back to the main camera and then
        // to the world origin.
        var center = local != null ? local.transform.position : Camera.main ? Camera.main.transform.position : Vector3.zero;
        var players = Player.GetAllPlayers();
        for (var i = 0; i < players.Count; i++)
        {
            var other = players[i];
            if (other == null || other == local) continue;
            if ((other.transform.position - center).sqrMagnitude > PoseRange * PoseRange) continue;
            // Without a snapshot, or too far from the wall it reports, a character reverts to
            // its own animation.
            var zdo = Share.ZdoOf(other);
            var wallAt = Vector3.zero;
            var grip = Vector3.zero;
            var weightAt = 0f;
            // State 6 is a vault; it is posed as a pull-up with the Vault flag set. States other
            // than 1, 2 and 5 are not posed.
            int state = zdo != null ? Share.Read(zdo, out wallAt, out grip, out weightAt) : 0;
            bool vault = state == 6;
            if (vault) state = 2;
            // Hang and pull-up are also rejected when the player is more than 3 units from the
            // reported wall point (squared distance above 9). Slides skip the wall check.
            if ((state != 1 && state != 2 && state != 5) ||
                (state != 5 && (other.transform.position - wallAt).sqrMagnitude > 9f))
            {
                // A rejected body with weights still up is posed with target 0 so it fades out,
                // rather than freezing mid-pose.
                if (Bodies.TryGetValue(other, out var stale))
                {
                    stale.Pose = 0;
                    stale.Hold = 0f;
                    if (stale.ArmW > 0 || stale.HangW > 0 || stale.PullW > 0 || stale.SlideW > 0) Pose(stale);
                }
                continue;
            }
            var b = BodyOf(other);

            // Entering a hang re-learns the hand grips. Entering a pull-up or slide re-learns the
            // foot plants, except when coming from a hang, so the feet continue from where they
            // hung.
            if (b.Pose != state)
            {
                if (state == 1) b.GripsSet = false; else if (b.Pose != 1) b.PlantsSet = false;
                b.Pose = state; b.PoseAt = Time.time;
            }
            if (state == 5)
            {
                // For a slide, the snapshot's grip vector, negated, is the slide direction.
                b.SlideDir = -grip;
                b.Hold = 0;
                Pose(b);
                continue;
            }
            // The edge point is slid along the wall to the player's position. For example, wall
            // point (0,2,0), grip (0,0,1) and player at (2,1,0.5) give axis (-1,0,0), a dot
            // product of -2, and edge (2,2,0).
            var axis = Vector3.Cross(Vector3.up, -grip);
            b.Edge = wallAt + axis * Vector3.Dot(other.transform.position - wallAt, axis);
            b.EdgeNormal = grip;
            // Shimmy values of 0.05 or less are ignored, so ShimmyAt ages out and the shimmy stops
            // after Blend.
            if (Mathf.Abs(weightAt) > 0.05f)
            {
                b.ShimmySide = Mathf.Sign(weightAt);
                b.ShimmySpeed = Mathf.Abs(weightAt);
                b.ShimmyAt = Time.time;
            }
            b.Vault = vault;
            // Remote pull-ups are timed locally: PullT reaches 1 after 0.4 s, and PullOver eases
            // over PullT 0.6 to 1.0. For example, at 0.32 s PullT is 0.8, PullOver is 0.5 and Hold
            // is 0.5.
            b.PullT = (Time.time - b.PoseAt) / 0.4f;
            b.PullOver = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((b.PullT - 0.6f) / 0.4f));
            b.Hold = state == 1 ? 1f : 1f - b.PullOver;
            Pose(b);
        }

        // Every 2 s, drops entries whose player is destroyed, and remote entries that are fully
        // blended out.
        if (Time.time < _nextSweep) return;
        _nextSweep = Time.time + 2f;
        foreach (var kv in Bodies)
            if (kv.Key == null || (kv.Key != local && kv.Value.Pose == 0 && kv.Value.ArmW <= 0 && kv.Value.HangW <= 0 && kv.Value.PullW <= 0 && kv.Value.SlideW <= 0))
                Gone.Add(kv.Key);
        for (var i = 0; i < Gone.Count; i++) Bodies.Remove(Gone[i]);
        Gone.Clear();
    }

    /// <summary>
    /// Rig is retried while the left hand is missing, and nothing is posed without both hands.
    /// </summary>
    private static void Pose(Body b)
    {
        if (b.LHand == null) Rig(b);
        if (b.LHand == null || b.RHand == null) return;

        var outward = -b.EdgeNormal;
        var along = Vector3.Cross(Vector3.up, outward);
        // Default grips sit 0.06 along the edge normal and 0.03 above the edge, 0.22 each side of
        // centre, so 0.44 apart.
        var shelfHand = b.Edge + b.EdgeNormal * 0.06f + Vector3.up * 0.03f;
        var left = shelfHand - along * 0.22f;
        var right = shelfHand + along * 0.22f;

        var hanging = b.Pose == 1;
        var shimmying = hanging && Time.time - b.ShimmyAt < Blend;
        // Each weight steps toward its target at 1/Blend per second. Slides fade in faster, over
        // 0.12 s.
        b.ArmW = Mathf.MoveTowards(b.ArmW, b.Hold, Time.deltaTime / Blend);
        b.HangW = Mathf.MoveTowards(b.HangW, hanging ? 1f : 0f, Time.deltaTime / Blend);
        b.PullW = Mathf.MoveTowards(b.PullW, b.Pose == 2 ? 1f : 0f, Time.deltaTime / Blend);
        b.SlideW = Mathf.MoveTowards(b.SlideW, b.Pose == 5 ? 1f : 0f, Time.deltaTime / (b.Pose == 5 ? 0.12f : Blend));

        // Fresh grips also cancel any hand step and force the feet to be re-planted.
        if (!b.GripsSet)
        {
            b.LGrip = left; b.RGrip = right; b.GripsSet = true;
            b.Stepping = 0;
            b.PlantsSet = false;
        }

        if (hanging)
        {
            Shuffle(b, left, right, along, shimmying);
        }
        else if (b.Pose == 2)
        {
            // The hands reach their final spots at PullOver 0.5. They move 0.18 against the normal
            // onto the top and spread to 0.28 each side.
            var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(b.PullOver * 2f));
            var top = b.Edge - b.EdgeNormal * 0.18f + Vector3.up * 0.02f;
            b.LGrip = Vector3.Lerp(left, top - along * 0.28f, t);
            b.RGrip = Vector3.Lerp(right, top + along * 0.28f, t);
        }

        // Swing rises at 4 per second, so it fades in over 0.25 s while shimmying and fades out
        // over 0.25 s after.
        b.Swing = Mathf.MoveTowards(b.Swing, shimmying ? 1f : 0f, Time.deltaTime * 4f);
        if (b.Swing > 0f && b.Hips != null)
        {
            // The swing frequency is at least 1.2 Hz and otherwise grows with speed. For example,
            // ShimmySpeed 2 gives 2.8 Hz.
            var w = Mathf.Sin(Time.time * Mathf.PI * 2f * Mathf.Max(1.2f, b.ShimmySpeed * 1.4f));
            // Hips roll up to 6 degrees and yaw 4 degrees toward the travel side, while the legs
            // swing up to 12 degrees in opposite phase.
            b.Hips.rotation = Quaternion.AngleAxis(w * 6f * b.Swing, outward) * Quaternion.AngleAxis(b.ShimmySide * 4f * b.Swing, Vector3.up) * b.Hips.rotation;
            if (b.LLeg != null) b.LLeg.rotation = Quaternion.AngleAxis(w * 12f * b.Swing, along) * b.LLeg.rotation;
            if (b.RLeg != null) b.RLeg.rotation = Quaternion.AngleAxis(-w * 12f * b.Swing, along) * b.RLeg.rotation;
        }
        if (b.HangW > 0f) HangingBody(b, outward, along, shimmying);
        if (b.PullW > 0f) PullingBody(b, outward, along);
        if (b.SlideW > 0f) SlidingBody(b);

        // The pole bends each elbow out to its side, down, and along the edge normal. The arms run
        // last, after the hips and spine have moved, so they reach from the final shoulder
        // positions.
        Reach(b.LArm, b.LFore, b.LHand, Lifted(b, b.LGrip, -1), -along - Vector3.up * 0.4f + b.EdgeNormal * 0.3f, b.ArmW);
        Reach(b.RArm, b.RFore, b.RHand, Lifted(b, b.RGrip, +1), along - Vector3.up * 0.4f + b.EdgeNormal * 0.3f, b.ArmW);
    }

    /// <summary>
    /// Leg targets come from FootHome each frame, are adjusted by Feet, and are lifted mid-step by
    /// Raised before the leg solve.
    /// </summary>
    private static void HangingBody(Body b, Vector3 forward, Vector3 right, bool moving)
    {
        var w = b.HangW;
        if (b.Hips != null)
        {
            // Ride the global swing with it, or it cancels it.
            var sway = Mathf.Sin(Time.time * Mathf.PI * 2f / 2.5f) * 2.5f * (1f - b.Swing) * w;
            // The sway period is 2.5 s and its amplitude is 2.5 degrees.
            b.Hips.rotation = Quaternion.AngleAxis(sway, forward) * b.Hips.rotation;
        }
        if (b.LLeg == null || b.LKnee == null || b.LFoot == null || b.RLeg == null || b.RKnee == null || b.RFoot == null) return;

        var n = b.EdgeNormal;
        var lHome = FootHome(b.LLeg.position, LegLength(b.LLeg, b.LKnee, b.LFoot), n, right, -1f, out b.LWall);
        var rHome = FootHome(b.RLeg.position, LegLength(b.RLeg, b.RKnee, b.RFoot), n, right, 1f, out b.RWall);
        // The plants are learned only after Pose has cleared PlantsSet.
        if (!b.PlantsSet)
        {
            b.LPlant = lHome; b.RPlant = rHome; b.PlantsSet = true;
            b.FootStepping = 0;
        }

        Feet(b, lHome, rHome, right, moving);
        Leg(b.LLeg, b.LKnee, b.LFoot, b.LToeAxis, b.LTopAxis, Raised(b, b.LPlant, -1), n, b.LWall, w);
        Leg(b.RLeg, b.RKnee, b.RFoot, b.RToeAxis, b.RTopAxis, Raised(b, b.RPlant, +1), n, b.RWall, w);
    }

    /// <summary>
    /// Plants are kept from a preceding hang when PlantsSet is still true, so the feet start from
    /// where they hung.
    /// </summary>
    private static void PullingBody(Body b, Vector3 forward, Vector3 right)
    {
        var w = b.PullW;
        if (b.LLeg == null || b.LKnee == null || b.LFoot == null || b.RLeg == null || b.RKnee == null || b.RFoot == null) return;

        var n = b.EdgeNormal;
        if (!b.PlantsSet)
        {
            b.LPlant = FootHome(b.LLeg.position, LegLength(b.LLeg, b.LKnee, b.LFoot), n, right, -1f, out b.LWall);
            b.RPlant = FootHome(b.RLeg.position, LegLength(b.RLeg, b.RKnee, b.RFoot), n, right, +1f, out b.RWall);
            b.PlantsSet = true;
        }

        // The feet rise along the world up axis, peaking at 0.15 at PullT 0.175 and back down at
        // PullT 0.35.
        var over = b.PullOver;
        // Off the wall as it rises, or the solver holds the legs flat against it.
        var footLift = Mathf.Sin(Mathf.Clamp01(b.PullT / 0.35f) * Mathf.PI) * 0.15f;
        var lFoot = b.LPlant + Vector3.up * footLift;
        var rFoot = b.RPlant + Vector3.up * footLift;

        // The shelf point is 0.28 against the normal from the edge, onto the top. The spine bow is
        // split evenly across the two spine bones.
        var shelf = b.Edge - n * 0.28f + Vector3.up * 0.03f;
        var bow = (b.Vault ? 12f : 25f) * over * w;
        Turn(b.Spine1, right, bow * 0.5f);
        Turn(b.Spine2, right, bow * 0.5f);
        var pole = n + Vector3.up * 0.2f;

        if (b.Vault)
        {
            // Over the edge: landing on it, reaching clear, coming down the far side.
            var arc = Mathf.Sin(over * Mathf.PI);
            // The reach point moves up to 0.4 further onto the top with over. It bulges up to 0.45
            // along the right axis and 0.2 up at the arc's peak, when over is 0.5.
            var reach = shelf - n * (0.4f * over) + right * (0.45f * arc) + Vector3.up * (0.2f * arc);
            // Settle reaches 1 once over is about 0.67. The knee pole and toes then point along
            // the right axis.
            var settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(over * 1.5f));
            var dir = Vector3.Lerp(pole, right + Vector3.up, settle);
            LegAt(b.LLeg, b.LKnee, b.LFoot, b.LToeAxis, b.LTopAxis, Vector3.Lerp(lFoot, reach - right * 0.1f, settle), dir, Vector3.Lerp(-n, right, settle), w); LegAt(b.RLeg, b.RKnee, b.RFoot, b.RToeAxis, b.RTopAxis, Vector3.Lerp(rFoot, reach + right * 0.06f, settle), dir, Vector3.Lerp(-n, right, settle), w);
            return;
        }

        // lead weights the right leg over PullOver 0 to 0.5. follow weights the left leg over 0.5
        // to 1, so the right leg leads onto the shelf.
        float lead = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(over * 2f)), follow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(over * 2f - 1f));
        // The right foot lands 0.1 right of the shelf point, and the left foot lands 0.15 further
        // onto the top and 0.1 left. Both knees turn up and toes turn forward as their own weight
        // rises.
        LegAt(b.RLeg, b.RKnee, b.RFoot, b.RToeAxis, b.RTopAxis, Vector3.Lerp(rFoot, shelf + right * 0.1f, lead), Vector3.Lerp(pole, forward * 0.3f + Vector3.up, lead), Vector3.Lerp(-n, forward - Vector3.up * 0.5f, lead), w);
        LegAt(b.LLeg, b.LKnee, b.LFoot, b.LToeAxis, b.LTopAxis, Vector3.Lerp(lFoot, shelf - n * 0.15f - right * 0.1f, follow), Vector3.Lerp(pole, forward * 0.3f + Vector3.up, follow), Vector3.Lerp(-n, forward - Vector3.up * 0.5f, follow), w);
    }

    /// <summary>
    /// Poses a slide around the flattened slide direction. It does nothing when the direction is
    /// near vertical or zero (horizontal length under 0.1).
    /// </summary>
    private static void SlidingBody(Body b)
    {
        var w = b.SlideW;
        var dir = b.SlideDir;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f) return;
        dir.Normalize();
        var axis = Vector3.Cross(Vector3.up, dir);
        // Foot and hand heights are set from the player root, taken as floor level.
        var floor = b.Player.transform.position.y;

        Turn(b.Spine1, axis, -6f * w);
        Turn(b.Spine2, axis, -6f * w);

        // One knee comes up in front.
        if (b.RLeg != null && b.RKnee != null && b.RFoot != null)
        {
            var hip = b.RLeg.position;
            // The front foot goes 0.75 ahead of its hip and 0.12 above the floor.
            var home = new Vector3(hip.x, floor + 0.12f, hip.z) + dir * 0.75f;
            LegAt(b.RLeg, b.RKnee, b.RFoot, b.RToeAxis, b.RTopAxis, home, Vector3.up + dir * 0.2f, Vector3.up + dir * 0.4f, w);
        }
        // The other leg trails along the floor.
        if (b.LLeg != null && b.LKnee != null && b.LFoot != null)
        {
            var hip = b.LLeg.position;
            // The trailing foot goes 0.35 behind its hip, 0.08 above the floor and 0.05 to the
            // left.
            var trail = new Vector3(hip.x, floor + 0.08f, hip.z) - dir * 0.35f - axis * 0.05f;
            LegAt(b.LLeg, b.LKnee, b.LFoot, b.LToeAxis, b.LTopAxis, trail, dir + Vector3.down * 0.5f, -dir, w);
        }
        // One hand trails for balance; the other stays with the body.
        if (b.LArm != null && b.LFore != null && b.LHand != null)
        {
            // The left hand drags from a point 0.35 behind, 0.35 left and 0.6 up. A ray down 1.2
            // against Walls.Mask, ignoring triggers, finds the ground; without a hit, the hand
            // sits at floor height.
            var behind = b.Player.transform.position - dir * 0.35f - axis * 0.35f + Vector3.up * 0.6f;
            var dragAt = Physics.Raycast(behind, Vector3.down, out var hit, 1.2f, Walls.Mask, QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * 0.03f : new Vector3(behind.x, floor + 0.03f, behind.z);
            Reach(b.LArm, b.LFore, b.LHand, dragAt, -axis + Vector3.up * 0.3f, w);
        }
        // The right hand stays 0.45 out to the side and 0.25 ahead of its shoulder.
        if (b.RArm != null && b.RFore != null && b.RHand != null)
            Reach(b.RArm, b.RFore, b.RHand, b.RArm.position + axis * 0.45f + dir * 0.25f + Vector3.up * 0.05f,
                  Vector3.down - dir * 0.3f, w);
    }

    /// <summary>
    /// Returns a foot target for one leg, and sets wall when the foot stands on geometry.
    /// </summary>
    private static Vector3 FootHome(Vector3 hip, float leg, Vector3 n, Vector3 right, float side, out bool wall)
    {
        var footAt = hip + right * (side * 0.11f) + Vector3.down * 0.7f + n * 0.4f;
        RaycastHit hit = default;
        // Wall is true only when PlantFeet is on and a ray 1.3 down from footAt hits Walls.Mask
        // geometry.
        wall = PlantFeet && Physics.Raycast(footAt, Vector3.down, out hit, 1.3f, Walls.Mask, QueryTriggerInteraction.Ignore);
        var along = wall ? Vector3.Dot(hip - hit.point, n) : 0f;
        if (wall && along > 0f && along < leg * 0.9f)
        {
            // Plant it where the hip meets the wall, a step short of the bend.
            var reach = Mathf.Clamp(Mathf.Sqrt(leg * leg - along * along) - 0.12f, 0.55f, 0.85f);
            var stand = hit.point;
            stand.y = hip.y - reach;
            return stand + n * 0.07f;
        }
        wall = false;
        // The free foot hangs 96% of the leg length below the hip, so 0.864 for a 0.9 leg. It is
        // nudged 0.05 out to its side and 0.05 against the normal.
        return hip + Vector3.down * (leg * 0.96f) + right * (side * 0.05f) - n * 0.05f;
    }

    /// <summary>
    /// Measured from the current pose each call, hip to knee plus knee to foot.
    /// </summary>
    private static float LegLength(Transform hip, Transform knee, Transform foot)
        => Vector3.Distance(hip.position, knee.position) + Vector3.Distance(knee.position, foot.position);

    // Feet on the wall keep their place along it and step in turn while shimmying;
    // free feet hang under the hips.
    private static void Feet(Body b, Vector3 lHome, Vector3 rHome, Vector3 right, bool moving)
    {
        // A wall foot keeps only its along-edge offset from home. A free foot snaps to home.
        b.LPlant = b.LWall ? lHome + right * Vector3.Dot(b.LPlant - lHome, right) : lHome;
        b.RPlant = b.RWall ? rHome + right * Vector3.Dot(b.RPlant - rHome, right) : rHome;

        if (b.FootStepping != 0)
        {
            // A foot step takes 0.22 s with smoothstep easing. No new step starts until it ends.
            b.FootT += Time.deltaTime / 0.22f;
            var p = Vector3.Lerp(b.FootFrom, b.FootTo, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(b.FootT)));
            if (b.FootStepping < 0) b.LPlant = p; else b.RPlant = p;
            if (b.FootT >= 1f) b.FootStepping = 0;
            return;
        }

        if (!moving)
        {
            // Standing still, the feet walk back to the hips.
            b.LPlant = Vector3.MoveTowards(b.LPlant, lHome, Time.deltaTime * 0.8f);
            // The feet move home at 0.8 units per second.
            b.RPlant = Vector3.MoveTowards(b.RPlant, rHome, Time.deltaTime * 0.8f);
            return;
        }

        // The foot on the travel side leads, and the feet alternate. A foot that is off the wall
        // is marked as last used, so the other one is tried next frame.
        var side = b.ShimmySide;
        var front = side > 0 ? 1 : -1;
        var foot = b.LastFoot == front ? -front : front;
        if (foot > 0 ? !b.RWall : !b.LWall) { b.LastFoot = foot; return; }

        var plant = foot > 0 ? b.RPlant : b.LPlant;
        var home = foot > 0 ? rHome : lHome;
        // Lag behind home in the travel direction. For example, side +1 and a plant 0.05 left of
        // home give 0.05, which is over 0.04, so the front foot steps to 0.12 ahead of home.
        var behind = -Vector3.Dot(plant - home, right * side);

        if (foot == front && behind > 0.04f)
        {
            StepFoot(b, front, plant, home + right * side * 0.12f);
            return;
        }

        // Allow for the stride: the rear foot is allowed further back than it stepped from.
        if (foot != front && behind > 0.08f)
            StepFoot(b, -front, plant, home + right * side * 0.04f);
    }

    /// <summary>
    /// Starts a foot step. LastFoot drives the alternation in Feet.
    /// </summary>
    private static void StepFoot(Body b, int foot, Vector3 from, Vector3 to)
    {
        b.FootStepping = foot;
        b.LastFoot = foot;
        b.FootT = 0f;
        b.FootFrom = from;
        b.FootTo = to;
    }

    /// <summary>
    /// The stepping foot arcs up to 0.1 along the edge normal at mid-step.
    /// </summary>
    private static Vector3 Raised(Body b, Vector3 plant, int foot)
    {
        if (b.FootStepping == foot)
            return plant + b.EdgeNormal * (0.1f * Mathf.Sin(Mathf.Clamp01(b.FootT) * Mathf.PI));
        return plant;
    }

    /// <summary>
    /// Wall feet bend the knee along the normal and point the toes down into the wall. Free feet
    /// bend against the normal and hang the toes down.
    /// </summary>
    private static void Leg(Transform hip, Transform knee, Transform foot, Vector3 toeAxis, Vector3 topAxis,
                            Vector3 target, Vector3 n, bool wall, float w)
        => LegAt(hip, knee, foot, toeAxis, topAxis, target, wall ? n + Vector3.down * 0.5f : -n,
                 wall ? -n * 0.8f + Vector3.down * 0.4f : Vector3.down * 0.8f - n * 0.5f, w);

    /// <summary>
    /// Solves the leg with Reach, then turns the foot so its measured toe axis lies along toes,
    /// with the top facing up.
    /// </summary>
    private static void LegAt(Transform hip, Transform knee, Transform foot, Vector3 toeAxis, Vector3 topAxis,
                              Vector3 target, Vector3 pole, Vector3 toes, float w)
    {
        Reach(hip, knee, foot, target, pole, w);

        // Turn the foot by its own measured axes, so the toe points along the toes
        // and the top of the foot faces up, whatever the rig's bind pose.
        if (w <= 0f || toeAxis == Vector3.zero) return;
        var ahead = Vector3.ProjectOnPlane(Vector3.up, toes);
        if (ahead.sqrMagnitude < 0.0001f) ahead = Vector3.ProjectOnPlane(pole, toes);
        if (ahead.sqrMagnitude < 0.0001f || toes.sqrMagnitude < 1e-6f) return;
        // The right-hand factor undoes the foot's local toe and top frame, and the left-hand
        // factor maps it onto the wanted world toe and up directions. The result is blended by w.
        var wanted = Quaternion.LookRotation(toes.normalized, ahead.normalized) * Quaternion.Inverse(Quaternion.LookRotation(toeAxis, topAxis));
        foot.rotation = w >= 1f ? wanted : Quaternion.Slerp(foot.rotation, wanted, w);
    }

    /// <summary>
    /// Measured once at Rig time from the current pose. The toe axis points to the toe bone, else
    /// the first child, else the player's forward. The top axis is the player's up made
    /// perpendicular to it.
    /// </summary>
    private static void FootAxes(Player p, Transform foot, Transform toe, out Vector3 toeAxis, out Vector3 topAxis)
    {
        topAxis = toeAxis = Vector3.zero;
        if (foot == null) return;
        var tip = toe != null ? toe : foot.childCount > 0 ? foot.GetChild(0) : null;
        var axis = tip != null && (tip.position - foot.position).sqrMagnitude > 1e-6f ? tip.position - foot.position : p.transform.forward;
        toeAxis = foot.InverseTransformDirection(axis).normalized;
        topAxis = Vector3.ProjectOnPlane(foot.InverseTransformDirection(p.transform.up), toeAxis);
        // When the toe axis is parallel to the player's up, the player's backward direction is
        // used instead.
        if (topAxis.sqrMagnitude < 0.0001f) topAxis = Vector3.ProjectOnPlane(foot.InverseTransformDirection(-p.transform.forward), toeAxis);
        topAxis.Normalize();
    }

    /// <summary>
    /// Prepends a world-space rotation to the bone, so it stacks on whatever pose the bone already
    /// has.
    /// </summary>
    private static void Turn(Transform bone, Vector3 axis, float degrees)
    {
        if (bone != null && degrees != 0f) bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
    }

    // The hands keep their place along the edge and step in turn while shimmying,
    // the leading hand first.
    private static void Shuffle(Body b, Vector3 lHome, Vector3 rHome, Vector3 right, bool moving)
    {
        // Each grip is projected onto the edge line through its home, keeping only its offset
        // along the edge.
        b.LGrip = lHome + right * Vector3.Dot(b.LGrip - lHome, right);
        b.RGrip = rHome + right * Vector3.Dot(b.RGrip - rHome, right);

        if (b.Stepping != 0)
        {
            // The step time eases from 0.2 s at speed 1 or less to 0.13 s at speed 2.5 or more.
            b.StepT += Time.deltaTime / Mathf.Lerp(0.2f, 0.13f, Mathf.Clamp01((b.ShimmySpeed - 1f) / 1.5f));
            var p = Vector3.Lerp(b.StepFrom, b.StepTo, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(b.StepT)));
            if (b.Stepping < 0) b.LGrip = p; else b.RGrip = p;
            if (b.StepT >= 1f) b.Stepping = 0;
            return;
        }

        if (!moving)
        {
            // Standing still, the hands walk back to where they started.
            b.LGrip = Vector3.MoveTowards(b.LGrip, lHome, Time.deltaTime * 0.8f);
            // The hands return at 0.8 units per second.
            b.RGrip = Vector3.MoveTowards(b.RGrip, rHome, Time.deltaTime * 0.8f);
            return;
        }

        // The leading hand on the travel side is picked unless it stepped last. Because LastHand
        // changes only when a step starts, the leading hand can't step twice in a row.
        var side = b.ShimmySide;
        var front = side > 0 ? 1 : -1;
        var hand = b.LastHand == front ? -front : front;
        var plant = hand > 0 ? b.RGrip : b.LGrip;
        var home = hand > 0 ? rHome : lHome;
        // Signed distance the hand lags behind its home in the direction of travel (+ = behind).
        var behind = -Vector3.Dot(plant - home, right * side);
        // Stride is 0.1 + 0.06 per unit of speed, capped at speed 3 (0.28). For example, speed 1
        // gives 0.16.
        var stride = 0.1f + 0.06f * Mathf.Clamp(b.ShimmySpeed, 0f, 3f);

        // The leading hand steps as soon as it is no more than 0.02 ahead of home. It lands one
        // stride past home.
        if (hand == front && behind > -0.02f)
        {
            Step(b, front, plant, home + right * side * stride);
            return;
        }
        // The trailing hand steps when it lags more than 0.03, landing 0.35 of a stride past home
        // (0.056 at speed 1).
        if (hand != front && behind > 0.03f)
        {
            Step(b, -front, plant, home + right * side * stride * 0.35f);
        }
    }

    /// <summary>
    /// Starts a hand step. LastHand drives the alternation in Shuffle.
    /// </summary>
    private static void Step(Body b, int hand, Vector3 from, Vector3 to)
    {
        b.Stepping = hand;
        b.LastHand = hand;
        b.StepT = 0f;
        b.StepFrom = from;
        b.StepTo = to;
    }

    /// <summary>
    /// The stepping hand arcs up 0.07 and 0.05 along the edge normal at mid-step.
    /// </summary>
    private static Vector3 Lifted(Body b, Vector3 grip, int hand)
    {
        if (b.Stepping != hand) return grip;
        var lift = Mathf.Sin(Mathf.Clamp01(b.StepT) * Mathf.PI);
        return grip + Vector3.up * (0.07f * lift) + b.EdgeNormal * (0.05f * lift);
    }

    /// <summary>
    /// Looks the bones up under Visual/Armature by exact name. Without the armature, every bone
    /// stays null and Pose keeps retrying.
    /// </summary>
    private static void Rig(Body b)
    {
        b.Root = b.Player.transform.Find("Visual/Armature");
        if (b.Root == null) return;
        b.LArm = Find(b.Root, "LeftArm"); b.LFore = Find(b.Root, "LeftForeArm"); b.LHand = Find(b.Root, "LeftHand");
        b.RArm = Find(b.Root, "RightArm"); b.RFore = Find(b.Root, "RightForeArm"); b.RHand = Find(b.Root, "RightHand");
        b.Hips = Find(b.Root, "Hips");
        b.LLeg = Find(b.Root, "LeftUpLeg"); b.RLeg = Find(b.Root, "RightUpLeg");
        b.LKnee = Find(b.Root, "LeftLeg"); b.LFoot = Find(b.Root, "LeftFoot"); b.LToe = Find(b.Root, "LeftToeBase");
        b.RKnee = Find(b.Root, "RightLeg"); b.RFoot = Find(b.Root, "RightFoot"); b.RToe = Find(b.Root, "RightToeBase");
        FootAxes(b.Player, b.LFoot, b.LToe, out b.LToeAxis, out b.LTopAxis);
        FootAxes(b.Player, b.RFoot, b.RToe, out b.RToeAxis, out b.RTopAxis);
        b.Neck = Find(b.Root, "Neck"); b.Head = Find(b.Root, "Head");
        b.Spine1 = Find(b.Root, "Spine1"); b.Spine2 = Find(b.Root, "Spine2");
    }

    /// <summary>
    /// Depth-first search that returns the first match in pre-order, or null.
    /// </summary>
    private static Transform Find(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform child in t) { var found = Find(child, name); if (found != null) return found; }
        return null;
    }

    /// <summary>
    /// Rotates the bone so its child lies along the given direction. Zero-length vectors leave it
    /// unchanged.
    /// </summary>
    private static void Aim(Transform bone, Transform child, Vector3 direction)
    {
        var current = child.position - bone.position;
        if (current.sqrMagnitude < 0.000001f || direction.sqrMagnitude < 0.000001f) return;
        bone.rotation = Quaternion.FromToRotation(current.normalized, direction.normalized) * bone.rotation;
    }

    // Two-bone reach for a point in world space, the middle joint bent toward the pole.
    private static void Reach(Transform arm, Transform fore, Transform hand, Vector3 target, Vector3 pole, float weight)
    {
        // Nothing is done at zero weight or with a missing bone. The old rotations are saved for
        // the blend at the end.
        if (arm == null || fore == null || hand == null || weight <= 0f) return;
        var armPrev = arm.rotation;
        var forePrev = fore.rotation;

        var shoulder = arm.position;
        var armLength = Vector3.Distance(arm.position, fore.position);
        var foreLength = Vector3.Distance(fore.position, hand.position);
        var offset = target - shoulder;
        // The distance is clamped between 0.08 and just short of full length, so the triangle
        // always solves and the limb never locks straight.
        var dist = Mathf.Clamp(offset.magnitude, 0.08f, armLength + foreLength - 0.003f);
        var toward = offset.normalized;

        // Where the elbow circle crosses the plane through the shoulder, in the pole's direction.
        var along = (armLength * armLength - foreLength * foreLength + dist * dist) / (2f * dist);
        var flat = Mathf.Sqrt(Mathf.Max(0f, armLength * armLength - along * along));
        var bend = Vector3.ProjectOnPlane(pole, toward);
        if (bend.sqrMagnitude < 0.000001f) bend = Vector3.down;
        var elbow = shoulder + toward * along + bend.normalized * flat;

        // The upper bone goes first because aiming it moves the lower bone. The lower bone then
        // aims at the clamped target from its new position.
        Aim(arm, fore, elbow - shoulder);
        Aim(fore, hand, shoulder + toward * dist - fore.position);

        // A partial weight slerps from the pre-solve rotations. The hand's own rotation is never
        // set.
        if (weight < 1f)
        {
            arm.rotation = Quaternion.Slerp(armPrev, arm.rotation, weight);
            fore.rotation = Quaternion.Slerp(forePrev, fore.rotation, weight);
        }
    }

    // Tilt the body toward the lean while the ground tilt is computed, then put the
    // real ground normal back.
    [HarmonyPatch(typeof(Character), "UpdateGroundTilt")]
    private static class Character_UpdateGroundTilt
    {
        /// <summary>
        /// Holds the real ground normal between Prefix and Finalizer. _swapped makes sure it is
        /// only restored after it was replaced.
        /// </summary>
        private static Vector3 _saved;
        private static bool _swapped;

        private static void Prefix(Character __instance)
        {
            if (!_leaning || Moves.State == Move.None || __instance != Player.m_localPlayer) return;
            var rad = _leanDegrees * Mathf.Deg2Rad;
            var lean = Vector3.up * Mathf.Cos(rad) + _leanNormal * Mathf.Sin(rad);
            _saved = GroundNormal.Invoke(__instance);
            // The stored value is the lean vector with 0.35 of up removed and scaled by 1/0.65. A
            // lean of 0 degrees gives (up - 0.35 up)/0.65 = up.
            GroundNormal.Invoke(__instance) = (lean - Vector3.up * 0.35f) / 0.65f;
            _swapped = true;
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original method throws, so the swapped normal is
        /// always restored.
        /// </summary>
        private static void Finalizer(Character __instance)
        {
            if (!_swapped) return;
            GroundNormal.Invoke(__instance) = _saved;
            _swapped = false;
        }
    }

    // Keep the crouch animation on while sliding.
    [HarmonyPatch(typeof(Player), "UpdateCrouch")]
    private static class Player_UpdateCrouch
    {
        /// <summary>
        /// Applied after the game's own crouch update, so the slide's crouch flag wins for the
        /// local player.
        /// </summary>
        private static readonly int Crouching = ZSyncAnimation.GetHash("crouching");
        private static void Postfix(Player __instance)
        {
            if (Moves.State != Move.Slide || __instance != Player.m_localPlayer) return;
            Anim.Invoke(__instance)?.SetBool(Crouching, true);
        }
    }
}
