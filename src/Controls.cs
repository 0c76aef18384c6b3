using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Parkour
{
    // Reads the local player's controls as the game hands them over, and during a move
    // replaces them with what the move drives.
    internal static class Controls
    {
        public static Vector3 Move;
        public static bool Run;
        public static bool CrouchHeld;   // the Crouch key, or the drive's crouch hold
        public static Drive Driving;

        /// <summary>
        /// A dead zone of 0.3 either way, so a slight stick tilt counts as neither forward nor
        /// back.
        /// </summary>
        public static bool Forward => Move.z > 0.3f;
        public static bool Back => Move.z < -0.3f;

        // whether jump was pressed within the given seconds
        public static bool JumpPressed(float within) => Time.time - _jumpAt <= within;

        /// <summary>
        /// -10 keeps JumpPressed false at start for any window under ten seconds.
        /// </summary>
        static float _jumpAt = -10f;

        public static void Reset()
        {
            Move = Vector3.zero;
            Run = false;
            _jumpAt = -10f;
            Driving = null;
        }


        // Input a move sends in place of the player's until a given time: a direction, run,
        // and timed jump and crouch presses.
        internal sealed class Drive
        {
            public Vector3 Move;
            public bool Run;
            public readonly List<float> Jumps = new List<float>();
            public readonly List<float> Crouches = new List<float>();

            // Crouch counts as held between these two times.
            public float HoldCrouchFrom = -1f, HoldCrouchUntil = -1f;

            /// <summary>
            /// With both times at -1, crouch is never held.
            /// </summary>
            public bool CrouchDown => Time.time >= HoldCrouchFrom && Time.time <= HoldCrouchUntil;


            public float Until;
            /// <summary>
            /// The drive still applies at exactly Until.
            /// </summary>
            public bool Over => Time.time > Until;

            // The first of the due presses, or none.
            public static bool Take(List<float> presses)
            {
                for (int i = 0; i < presses.Count; i++)
                {
                    // Presses hold absolute times. Only one due press is taken per call, so
                    // further due presses come out on later frames.
                    if (Time.time >= presses[i]) { presses.RemoveAt(i); return true; }
                }
                return false;
            }
        }


        // During a move the game's run check always says yes.
        [HarmonyPatch(typeof(Player), "CheckRun")]
        static class Player_CheckRun
        {
            static bool Prefix(Player __instance, ref bool __result)
            {
                // Other players, and the local player outside a move, get the game's own check.
                if (__instance != Player.m_localPlayer || Moves.State == Parkour.Move.None) return true;
                __result = true;
                return false;
            }
        }


        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static class Player_SetControls
        {
            /// <summary>
            /// Low priority runs this after most other prefixes, so the drive's input replaces
            /// theirs.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Player __instance, ref Vector3 movedir,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer) return;

                var drive = Driving;
                // An expired drive is dropped here, so the player's own input applies again in the
                // same frame.
                if (drive is { Over: true }) { drive = null; Driving = null; }
                if (drive != null)
                {
                    movedir = drive.Move;
                    run = drive.Run;
                    jump = Drive.Take(drive.Jumps);
                    crouch = Drive.Take(drive.Crouches);
                    // Attacks, block, auto-run and dodge are off for the whole drive.
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                    block = blockHold = autoRun = dodge = false;
                }

                // Recorded after the drive is applied, so Move and Run show what the game actually
                // receives.
                Move = movedir;
                Run = run;
                CrouchHeld = drive != null ? drive.CrouchDown
                    : Moves.TakingInput(__instance) && !InventoryGui.IsVisible() &&
                      (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));

                // The jump time is kept before a move can take the press, so JumpPressed sees
                // taken jumps too.
                if (jump) _jumpAt = Time.time;

                // Moves that use the jump or crouch press themselves keep it from the game.
                if (jump && Moves.TakesJump(__instance)) jump = false;
                if (crouch && Moves.TakesCrouch(__instance)) crouch = false;
            }
        }
    }
}
