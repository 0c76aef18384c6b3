using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Parkour;

// What people feel without looking: footsteps in Valheim's own voice, the
// horizon tipping into a wallrun, the world widening for an instant at the
// top of a pull-up.
//
// Footsteps do not get an audio source of their own. They play through the
// game's FootStep component with the game's own clips, chosen from the
// material underfoot, and are sent to everybody through the game's own
// "Step" RPC.
internal static class Feel
{
    private const float StepEvery     = 0.30f;   // one step, at this pace
    private const float RollDegrees   = 8f;      // the horizon's tilt in a wallrun
    private const float RollEase      = 0.25f;
    private const float FovAdd        = 6f;
    private const float FovSeconds    = 0.40f;

    // The game's own step chooser, by reflection - the method is not public,
    // so it is asked for by name.
    private static readonly Func<FootStep, FootStep.GroundMaterial,
        FootStep.MotionType, int>
        BestStep = AccessTools.MethodDelegate<Func<FootStep, FootStep.GroundMaterial,
            FootStep.MotionType, int>>
            (AccessTools.Method(typeof(FootStep), "FindBestStepEffect"));

    // The game's own fields, by reflection: the camera it renders with, and
    // the flag it raises while sliding - the one behind its slide dust and its
    // squeal.
    private static readonly AccessTools.FieldRef<GameCamera, Camera> CameraOf =
        AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");
    private static readonly AccessTools.FieldRef<Character, bool> GameSliding =
        AccessTools.FieldRefAccess<Character, bool>("m_sliding");

    private static float _nextStep;
    /// <summary>
    /// -10 makes the first age (0 + 10) / 0.4 = 25, well past 1, so no kick plays before the first
    /// Widen.
    /// </summary>
    private static float _roll, _fovAt = -10f;
    private static int _pieceLayer;

    public static void Reset()
    {
        // Clears the cadence and the tilt and puts the kick back in the past, so nothing carries
        // over.
        _nextStep = 0f;
        _roll = 0f;
        _fovAt = -10f;
    }

    // ------------------------------------------------------------ footsteps

    // Called when a wall is touched: one step, then the cadence owns the sound.
    public static void Touch(Player p, Walls.Wall wall)
    {
        Step(p, wall.Collider, wall.Normal, Foot(p, wall),
            FootStep.MotionType.Land);
        // Pushes the cadence forward so OnWall does not add a second step in the same instant.
        _nextStep = Time.time + StepEvery;
    }

    // Called every frame by Moves while running: one step per period, each
    // landing where the inside foot was planted.
    public static void OnWall(Player p, Walls.Wall wall)
    {
        // With a 0.30 second period this gives about three steps a second.
        if (Time.time < _nextStep) return;
        _nextStep = Time.time + StepEvery;
        Step(p, wall.Collider, wall.Normal, Foot(p, wall), FootStep.MotionType.Climbing);
    }

    // Catching the ledge: a landing step at its edge.
    public static void Grab(Player p, Walls.Ledge ledge)
    {
        Step(p, ledge.Top, Vector3.up, ledge.Edge, FootStep.MotionType.Land);
    }

    // Joining the top: the game's own jump effect, and a moment of wider view.
    public static void PullUp(Player p)
    {
        if (Plugin.Sounds.Value)
            p.m_jumpEffects.Create(p.transform.position, p.transform.rotation,
                p.transform, 1f, -1, p.GetZDOID());
        Widen();
    }

    // A slide ends: one step, where it was struck out.
    public static void Ground(Player p, FootStep.MotionType motion)
    {
        Step(p, p.GetLastGroundCollider(), p.GetLastGroundNormal(),
            p.transform.position, motion);
    }

    // Sliding: the game's own sliding flag is raised, so its own tick plays
    // the slide effects.
    public static void SlideDust(Player p)
    {
        if (Plugin.Sounds.Value) GameSliding(p) = true;
    }

    // Landing on the top: a step, so footing is still a voice even on a beam
    // you walked along.
    public static void OnTop(Player p, Walls.Ledge ledge)
    {
        Step(p, ledge.Top, Vector3.up, p.transform.position,
            FootStep.MotionType.Land);
    }

    // Rolling out of a fall onto the ground: a landing step, only for short
    // drops.
    public static void RollLanding(Player p, float height)
    {
        // Drops of 0.8 or less get a step; taller ones stay silent here.
        if (height <= 0.8f)
            Step(p, p.GetLastGroundCollider(), p.GetLastGroundNormal(),
                p.transform.position, FootStep.MotionType.Land);
    }

    private static void Step(Player p, Collider surface, Vector3 normal,
        Vector3 at, FootStep.MotionType motion)
    {
        if (!Plugin.Sounds.Value || p == null || BestStep == null) return;
        FootStep step = p.GetComponent<FootStep>();
        ZNetView view = p.GetComponent<ZNetView>();
        // The RPC needs a valid network view; without one the step is dropped.
        if (step == null || view == null || !view.IsValid()) return;

        FootStep.GroundMaterial material = MaterialOf(surface, normal, at);
        int effect = BestStep(step, material, motion);
        // No clip pairs this material with this motion; a running step on the
        // same ground is still a step, not silence.
        if (effect < 0 && motion != FootStep.MotionType.Run)
            effect = BestStep(step, material, FootStep.MotionType.Run);
        // A negative index means no clip matched, and then nothing is sent.
        if (effect >= 0) view.InvokeRPC(ZNetView.Everybody, "Step", effect, at);
    }

    // Natural ground carries its own ground material. Vanilla building is on
    // the "piece" layer and has no FootStepCollider at all, so its floor
    // material is derived from the game's own building data: wood, stone,
    // iron. That material's own step clips then carry the different surface.
    // This runs only once the generic colliders have failed, keeping terrain
    // fast.
    private static FootStep.GroundMaterial MaterialOf(Collider c, Vector3 normal,
        Vector3 at)
    {
        if (c == null) return FootStep.GroundMaterial.Default;
        Heightmap terrain = c.GetComponent<Heightmap>();
        if (terrain != null) return terrain.GetGroundMaterial(normal, at, 0.6f);
        FootStepCollider custom = c.GetComponent<FootStepCollider>();
        if (custom != null) return custom.m_material;

        // 0 means not yet looked up; "piece" can never be layer 0, which Unity reserves for
        // Default.
        if (_pieceLayer == 0) _pieceLayer = LayerMask.NameToLayer("piece");
        if (c.gameObject.layer != _pieceLayer) return FootStep.GroundMaterial.Default;
        // Searched upward because the collider can sit on a child of the building piece.
        WearNTear building = c.GetComponentInParent<WearNTear>();
        if (building == null) return FootStep.GroundMaterial.Default;
        switch (building.m_materialType)
        {
            case WearNTear.MaterialType.Wood:
            case WearNTear.MaterialType.HardWood:
                return FootStep.GroundMaterial.Wood;
            case WearNTear.MaterialType.Stone:
            case WearNTear.MaterialType.Marble:
            case WearNTear.MaterialType.Ashstone:
            case WearNTear.MaterialType.Ancient:
                return FootStep.GroundMaterial.Stone;
            case WearNTear.MaterialType.Iron:
                return FootStep.GroundMaterial.Metal;
            case WearNTear.MaterialType.Ashwood:
                return FootStep.GroundMaterial.Ash;
            default:
                return FootStep.GroundMaterial.Default;
        }
    }

    // Where the foot nearest the wall sits, laid flat onto the wall's plane.
    private static Vector3 Foot(Player p, Walls.Wall wall)
    {
        FootStep step = p.GetComponent<FootStep>();
        Vector3 best = p.transform.position + Vector3.up * 0.3f;
        float nearest = float.MaxValue;
        if (step != null)
            foreach (Transform foot in step.m_feet)
            {
                if (foot == null) continue;
                // Signed distance along the wall normal, so the smallest value is the foot nearest
                // the wall, even a foot already past the plane.
                float gap = Vector3.Dot(foot.position - wall.Point, wall.Normal);
                if (gap < nearest) { nearest = gap; best = foot.position; }
            }
        // Removes the foot's distance along the normal, flattening it onto the wall plane. With a
        // unit normal, a foot 0.4 in front of the wall moves 0.4 back onto it.
        return best - wall.Normal * Vector3.Dot(best - wall.Point, wall.Normal);
    }

    // ------------------------------------------------------------- the camera

    // A moment of extra field of view: the world widening at the top of a
    // pull-up.
    public static void Widen() { _fovAt = Time.unscaledTime; }

    // Runs after the camera has finished its own work for the frame. Skipped
    // entirely where the game has put the camera somewhere of its own, and
    // gone back to the level, rather than fighting over it.
    private static void Apply(GameCamera cam)
    {
        Player p = Player.m_localPlayer;
        float dt = Time.unscaledDeltaTime;
        bool ours = p != null && !p.IsDead() && !p.InCutscene() && !p.IsAttached() &&
                    !GameCamera.InFreeFly() && !Menu.IsVisible() && !Minimap.IsOpen() &&
                    !InventoryGui.IsVisible() && !StoreGui.IsVisible();
        // The roll drops to zero at once, so the camera never comes back from a menu or cutscene
        // still tilted.
        if (!ours || !Plugin.Enabled.Value) { _roll = 0f; return; }

        float target = 0f;
        if (Plugin.CameraTilt.Value && Moves.State == Move.WallRun)
        {
            // The wall runs away on your right: the horizon tips left, away from it.
            float side = Vector3.Dot(cam.transform.right, -Moves.WallNormal) >= 0f ? 1f : -1f;
            target = -RollDegrees * side;
        }
        // At 32 degrees a second the full 8-degree tilt is reached in 0.25 seconds, in either
        // direction.
        _roll = Mathf.MoveTowards(_roll, target, 32f * dt);
        // Rotating by a negligible roll is skipped, leaving the game's rotation untouched.
        if (Mathf.Abs(_roll) > 0.01f)
            cam.transform.rotation *= Quaternion.Euler(0f, 0f, _roll);

        // Unscaled time, the same clock Widen stamps, so pauses and time scale neither stretch nor
        // freeze the kick.
        float age = (Time.unscaledTime - _fovAt) / FovSeconds;
        if (!Plugin.FovKick.Value || age < 0f || age >= 1f) return;
        // Built from the game's m_fov each frame, not from the current fieldOfView, so the kick
        // never piles up. Age 0 gives +6 degrees, age 0.5 gives +1.5, and it reaches 0 at 0.4
        // seconds.
        float fov = cam.m_fov + FovAdd * (1f - age) * (1f - age);
        Camera world = CameraOf(cam);
        if (world != null) world.fieldOfView = fov;
        if (cam.m_skyCamera != null) cam.m_skyCamera.fieldOfView = fov;
    }

    [HarmonyPatch(typeof(FootStep), "OnFoot", new[] { typeof(Transform) })]
    private static class FootStep_OnFoot
    {
        // On a wall or a bar there is no ground under the legs for Valheim's
        // own steps to be chosen by; Feel plays the step itself, from the
        // surface it was touching. This only quiets the game for that body -
        // on flat ground the game keeps the step entirely.
        private static bool Prefix(FootStep __instance)
        {
            // Only the local player's own body is silenced, and only while wallrunning or climbing
            // with sounds on. Returning true lets the game play its step.
            return !Plugin.Sounds.Value
                || !(Moves.State == Move.WallRun || Moves.State == Move.Climb)
                || Player.m_localPlayer == null
                || __instance.gameObject != Player.m_localPlayer.gameObject;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    private static class GameCamera_LateUpdate
    {
        private static void Postfix(GameCamera __instance)
        {
            // An exception is logged, not thrown, so the game's own camera frame still completes.
            // A repeating failure logs once per frame.
            try { Apply(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Parkour camera: " + e.Message); }
        }
    }
}
