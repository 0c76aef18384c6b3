/*
 * Turns a landing into the game's dodge roll or a landing slide, and cuts fall damage when it
 * rolls. Step records the peak altitude and velocity while airborne and calls Landed on the first
 * grounded call. A Harmony postfix on SEMan.ModifyFallDamage calls OnFall for the local player.
 * Both paths go through Decide, which caches its answer per Time.time so they agree. TakesCrouch
 * stamps the press time that Decide measures against the window, and _fall carries OnFall's damage
 * text into Landed's record.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace Parkour
{
    static class Roll
    {
        /// <summary>
        /// Bound by reflection. Decide refuses every roll while this is null.
        /// </summary>
        static readonly Action<Player, Vector3> Dodge =
            AccessTools.MethodDelegate<Action<Player, Vector3>>(AccessTools.Method(typeof(Player), "Dodge"));

        /// <summary>
        /// When this is null, Decide falls back to the m_dodgeStaminaUsage field.
        /// </summary>
        static readonly Func<Player, float> DodgeCost =
            AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), "GetDodgeStaminaUse"));

        /// <summary>
        /// Reads the SEMan's m_character so the patch can tell whose fall is being damaged.
        /// </summary>
        static readonly AccessTools.FieldRef<SEMan, Character> Owner =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// With -10 at the start, Time.time minus this is at least 10 s, which is beyond any window
        /// the config allows (at most 2 s), so no press counts. The same value also never equals
        /// Time.time, so the first Decide is not served from the cache.
        /// </summary>
        private static float _pressAt = -10f;
        private static float _decidedAt = -10f;
        private static float _airTop;
        /// <summary>
        /// Starting true keeps the first grounded Step from counting as a landing.
        /// </summary>
        private static bool _wasGrounded = true;
        private static bool _decision;
        private static bool _slideLanding;
        private static Vector3 _airVel;
        private static string _how = "";
        private static string _fall = "";

        // Fall damage ----------------------------------------------------------

        [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
        private static class SEMan_ModifyFallDamage
        {
            static void Postfix(SEMan __instance, float baseDamage, ref float damage)
            {
                Player player = Owner(__instance) as Player;
                // Other characters' falls pass through unchanged.
                if (player == null || player != Player.m_localPlayer) return;
                try
                {
                    OnFall(player, baseDamage, ref damage);
                }
                catch (Exception e)
                {
                    // Logged here so an exception doesn't escape into the game's damage code.
                    Plugin.Log.LogError("Parkour roll: " + e);
                }
            }
        }

        public static void Reset()
        {
            _pressAt = _decidedAt = -10f;
            _decision = false;
            _wasGrounded = true;
            _how = _fall = "";
        }

        /// <summary>How early a crouch press still counts as this landing's
        /// roll.</summary>
        public static float Window(Player p) { return Mathf.Lerp(Plugin.RollWindowMin.Value, Plugin.RollWindowMax.Value, Skill.Factor(p)); }
        /// <summary>How high a fall a roll is without damage.</summary>
        public static float SafeHeight(Player p) { return Mathf.Lerp(Plugin.RollSafeMin.Value, Plugin.RollSafeMax.Value, Skill.Factor(p)); }
        /// <summary>
        /// Example: with the default of 50, level 49 gives false and level 50 gives true.
        /// </summary>
        public static bool AutoUnlocked(Player p) { return Plugin.AutoRollLevel.Value <= 100 && Skill.Level(p) >= Plugin.AutoRollLevel.Value; }

        /// <summary>The crouch key in the air: mark the press. True: taken
        /// here.</summary>
        public static bool TakesCrouch(Player p)
        {
            // Returns false on the ground, while Moves.Why reports a reason, or when both the roll
            // and the slide are off; in those cases the key is left unclaimed.
            if (!Plugin.Enabled.Value || (!Plugin.LandingRoll.Value && !Plugin.Slide.Value) || p.IsOnGround() || Moves.Why(p) != null) return false;
            _pressAt = Time.time;
            return true;
        }

        /// <summary>Watch the landing.</summary>
        public static void Step(Player p, Rigidbody body, bool grounded, string why)
        {
            if (!grounded)
            {
                // Overwritten on each airborne call, so at touchdown these hold the last values
                // from the air.
                _airTop = Moves.MaxAirAltitude(p);
                _airVel = body.linearVelocity;
            }
            else if (!_wasGrounded)
            {
                Landed(p, why);
            }
            _wasGrounded = grounded;
        }

        private static void Landed(Player p, string why)
        {
            // Peak minus current height. This goes negative when landing higher than the peak, so
            // the record clamps it at 0.
            float fall = _airTop - p.transform.position.y;
            if (!Decide(p, fall, why))
            {
                Vector3 run = new Vector3(_airVel.x, 0, _airVel.z);
                // _slideLanding is set by Decide when the crouch came low and in time.
                if (_slideLanding) Moves.SlideFromLanding(p, run);
                else if (Plugin.Enabled.Value && Plugin.Slide.Value && why == null && fall > 0.6f && fall <= Plugin.LandingSlideMax.Value && Forward(p, run, p.m_walkSpeed))
                {
                    // The hint shows when a 0.6 m to LandingSlideMax fall lands forward faster
                    // than walk speed without a slide having been set up.
                    Moves.Hint(p, "parkour_hint_landing_slide");
                }
                // Cleared so the flag doesn't carry over to the next landing.
                _slideLanding = false;
                return;
            }

            // Direction of the roll: moving, roll along the movement;
            // standing still or with too little speed in the air, roll the
            // way you move or face.
            Vector3 flat = new Vector3(_airVel.x, 0, _airVel.z);
            // Below 1 m/s of air speed the move input is used instead. If that is under 0.1 long,
            // the facing direction is used.
            if (flat.magnitude < 1f) flat = Moves.MoveDir(p);
            if (flat.sqrMagnitude < 0.01f) flat = p.transform.forward;
            flat.y = 0;

            // The game's dodge roll
            Dodge(p, flat.normalized);
            Feel.RollLanding(p, fall);
            Moves.Raise(p, 1f);
            Moves.Note(new Moves.Record { Move = "Roll", Started = Time.time, From = p.transform.position, To = p.transform.position, Rise = -Mathf.Max(0f, fall),
                Ended = string.Format("{0}, fell {1:0.0} m{2}", _how, Mathf.Max(0f, fall), _fall),
                Stamina = DodgeCost != null ? DodgeCost(p) : 0f });
            // Cleared once the record holds it.
            _fall = "";
        }

        /// <summary>Decided once per landing, however often damage is asked.</summary>
        private static bool Decide(Player p, float height, string why)
        {
            // When OnFall and Landed both ask in the same frame, the second call gets the first
            // answer and its height and reason are ignored.
            if (_decidedAt == Time.time) return _decision;
            _decidedAt = Time.time;
            _decision = false;
            _slideLanding = false;
            if (!Plugin.Enabled.Value || why != null || p.InDodge() || Dodge == null) return false;

            // Example: with a 0.4 s window, a press 0.3 s before the landing counts, but one 0.5 s
            // before does not.
            bool crouched = Time.time - _pressAt <= Window(p);
            Vector3 run = new Vector3(_airVel.x, 0, _airVel.z);

            // Low and crouched: a slide, not a dodge roll
            if (crouched && height <= Plugin.LandingSlideMax.Value)
            {
                // The press is consumed, and Landed starts the slide only if slides are on and the
                // player is moving forward fast enough.
                _pressAt = -10f;
                _slideLanding = Plugin.Slide.Value && Forward(p, run, p.m_walkSpeed);
                return false;
            }

            bool byKey = crouched && Plugin.LandingRoll.Value;
            // "Roll by yourself when you land moving forward"
            bool auto = !byKey && Plugin.AutoRoll.Value && AutoUnlocked(p) && height > 4f && Forward(p, run, 2f)
                && Compat.WebMove() == 0 && !Compat.WebLately(1f);
            // An auto roll also needs a fall over 4 m, forward speed over 2, and both Compat
            // checks to pass.
            if (!byKey && !auto) return false;

            float cost = DodgeCost != null ? DodgeCost(p) : p.m_dodgeStaminaUsage;
            // Without enough stamina there is no roll, so the game's damage stands.
            if (!p.HaveStamina(cost))
            {
                Moves.LastRefusal = "not enough stamina to roll";
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                return false;
            }
            _pressAt = -10f;
            _how = byKey ? "crouch" : "auto";
            return _decision = true;
        }

        private static bool Forward(Player p, Vector3 flat, float faster)
        {
            // A dot product over 0.5 means the movement is within 60° of the facing direction.
            return flat.magnitude > faster && Vector3.Dot(flat.normalized, p.transform.forward) > 0.5f;
        }

        private static void OnFall(Player p, float baseDamage, ref float damage)
        {
            // Height is measured independently here. If Landed already decided this frame, the
            // cached answer is used instead.
            float height = Moves.MaxAirAltitude(p) - p.transform.position.y;
            if (!Decide(p, height, Moves.Why(p)))
            {
                if (damage > 0 && Plugin.LandingRoll.Value && Plugin.Enabled.Value) Moves.Hint(p, "parkour_hint_roll");
                return;
            }
            // From the safe height on, what damage there is: the game's fall
            // rule (100 from 16 m on), times the roll's share of it
            float full = Mathf.Clamp01((height - SafeHeight(p)) / 16f) * 100f * (Plugin.RollDamageShare.Value / 100f);
            float before = damage;
            // Example with the defaults at skill 0 (safe height 8, share 50) and a 16 m fall:
            // (16−8)/16 × 100 × 0.5 gives 25. The damage is then multiplied by at most 1, so a
            // roll never raises it, and a fall below the safe height takes 0.
            damage = baseDamage > 0 ? damage * Mathf.Clamp01(full / baseDamage) : 0f;
            _fall = string.Format(", damage {0:0} -> {1:0}", before, damage);
        }
    }
}
