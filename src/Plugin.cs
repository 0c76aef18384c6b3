/*
 * Sets up a BepInEx plugin. Awake binds every setting, passes the strength and stamina entries
 * through a shared server-settings object, applies the assembly's Harmony patches and creates the
 * skill. The static config fields and Instance/Log are read directly by the other static classes;
 * Roll, for example, reads its window, safe-height and damage-share entries from here. Each frame,
 * Update refreshes the synced values, then copies the skill gain and runs Tools; LateUpdate then
 * runs Look and Bar. OnDestroy resets the static helpers, disposes the sync object and removes the
 * patches.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Parkour
{
    /// <summary>
    /// The same Guid also names the Harmony instance and the ServerSettings object, so all three
    /// share one identity.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.quad.parkour";
        public const string Name = "Parkour";
        public const string Version = "0.1.4";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only while it still points to this object.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Other classes log through this; Roll uses it to report exceptions caught inside its
        /// fall-damage patch.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // -------- config ----------------------------------------------------
        internal static ConfigEntry<bool> Enabled, WallRun, WallJump, WallClimb, LedgeGrab, PullUp, Shimmy, Slide, LandingRoll, AutoRoll;
        internal static ConfigEntry<bool> ShowBar, Hints, Sounds, CameraTilt, FovKick;
        /// <summary>
        /// Pairs ending in Min and Max hold the skill 0 and skill 100 values. Roll blends its own
        /// pairs with Mathf.Lerp on Skill.Factor, and nothing here requires Max to exceed Min.
        /// </summary>
        internal static ConfigEntry<float> ShimmyMin, ShimmyMax, SlideMin, SlideMax, SlideBoost, LandingSlideMax, SlideJumpBoost, SlideJumpHeight, WallRunMin, WallRunMax;
        internal static ConfigEntry<float> HangMin, HangMax, WallRunSpeedBonus;
        internal static ConfigEntry<float> ClimbMin, ClimbMax, WetShorter, SkillGain;
        internal static ConfigEntry<int> KicksAtSkill0, KickEveryLevels, KicksMax, AutoRollLevel;
        internal static ConfigEntry<float> RollWindowMin, RollWindowMax, RollSafeMin, RollSafeMax, RollDamageShare;
        internal static ConfigEntry<float> WallRunCost, WallRunCostPerSecond, ClimbCost, HangCostPerSecond, MantleCost, SkillCostCut;

        /// <summary>
        /// Built before any Bind so the entries in sections 2 and 3 can be passed to its Add as
        /// they are created.
        /// </summary>
        internal static CyleVel.Shared.ServerSettings Synced;

        /// <summary>
        /// Kept so OnDestroy can undo only this plugin's patches.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            CyleVel.Shared.Translations.Load(this);
            Instance = this;
            Log = Logger;
            // Must exist before the first Synced.Add call below, and Update also depends on it
            // being set.
            Synced = new CyleVel.Shared.ServerSettings(Guid, Config, Logger);

            Config.SaveOnConfigSet = false;

            // Every entry from here through FovKick is bound locally and never passed to Synced,
            // so each PC keeps its own choice. BepInEx keys an entry by its section and key, so
            // renaming either leaves the saved value behind.
            Enabled = Config.Bind("1 - Moves", "Enabled", true, "Parkour on or off (all the moves).");
            WallRun = Config.Bind("1 - Moves", "WallRun", true, "Wall run: sprint, and jump at a wall at an angle to run along it.");
            WallJump = Config.Bind("1 - Moves", "WallJump", true, "Wall jump: jump while on a wall, or just after touching one, to kick off it.");
            WallClimb = Config.Bind("1 - Moves", "WallClimb", true, "Wall climb: sprint straight at a wall and jump near it to run up it.");
            LedgeGrab = Config.Bind("1 - Moves", "LedgeGrab", true, "Ledge grab: hold forward in the air to catch an edge in front of you, then forward or jump to pull up, crouch or back to let go.");
            PullUp = Config.Bind("1 - Moves", "PullUp", true, "Pull up onto a ledge you hang from (forward or jump). Off: jump kicks off instead (handy with Just Vault, whose key vaults up from the ledge).");
            Shimmy = Config.Bind("1 - Moves", "Shimmy", true, "Hanging from a ledge, left or right moves you along it.");
            Slide = Config.Bind("1 - Moves", "Slide", true, "Sprinting, press crouch to slide, and hold it to keep sliding; jump to leap out of the slide with its speed.");
            LandingRoll = Config.Bind("1 - Moves", "LandingRoll", true, "Landing roll: press crouch just before you land to roll (the game's dodge roll) and take less fall damage.");
            // The level in this text is only the default of AutoRollLevel; Roll.AutoUnlocked does
            // the actual gating.
            AutoRoll = Config.Bind("1 - Moves", "AutoRoll", true, "From the Parkour level the server sets (50), roll by yourself when you land moving forward from a fall that would hurt.");
            ShowBar = Config.Bind("1 - Moves", "ParkourBar", true, "A blue bar over the stamina bar during a move: wall run time left, wall jumps left.");
            Hints = Config.Bind("1 - Moves", "Hints", true, "A short hint the first time you do each move in a session.");
            // This entry is written among the move switches but lives in the "4 - Feel" section,
            // because the section string decides where it goes.
            Sounds = Config.Bind("4 - Feel", "Sounds", true, "The game's own footsteps on walls and ledges (for the surface: wood, stone, metal, ground), and an effort as you pull up. Others hear them too.");
            CameraTilt = Config.Bind("4 - Feel", "CameraTilt", true, "The camera leans a few degrees toward the wall while you wall run. Turn it off if camera motion makes you feel sick.");
            FovKick = Config.Bind("4 - Feel", "FovKick", true, "The view widens a little for a moment as you kick off a wall or pull up. Turn it off if camera motion makes you feel sick.");

            // Synced.Add takes a bound entry and returns an entry of the same type. The
            // AcceptableValueRange makes BepInEx clamp values outside the given bounds.
            WallRunMin = Synced.Add(Config.Bind("2 - Strengths", "WallRunSeconds", 2f, new ConfigDescription("How long a wall run lasts at Parkour skill 0 (seconds): the blue bar. [Synced with Server]", new AcceptableValueRange<float>(0.3f, 5f))));
            WallRunMax = Synced.Add(Config.Bind("2 - Strengths", "WallRunSecondsAtSkill100", 4f, new ConfigDescription("How long a wall run lasts at Parkour skill 100 (seconds): the blue bar. [Synced with Server]", new AcceptableValueRange<float>(0.3f, 8f))));
            WallRunSpeedBonus = Synced.Add(Config.Bind("2 - Strengths", "WallRunSpeedPercentAtSkill100", 15f, new ConfigDescription("How much faster a wall run is at Parkour skill 100 (percent; less in between). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            // These three are ints, unlike the float pairs. Per their descriptions, they give a
            // base count, a step in levels and a cap.
            KicksAtSkill0 = Synced.Add(Config.Bind("2 - Strengths", "WallJumpsInARow", 2, new ConfigDescription("How many wall jumps in a row before you must touch the ground, at Parkour skill 0. [Synced with Server]", new AcceptableValueRange<int>(1, 20))));
            KickEveryLevels = Synced.Add(Config.Bind("2 - Strengths", "OneMoreWallJumpEveryLevels", 20, new ConfigDescription("One more wall jump in a row every this many Parkour levels. [Synced with Server]", new AcceptableValueRange<int>(1, 100))));
            KicksMax = Synced.Add(Config.Bind("2 - Strengths", "WallJumpsInARowMax", 6, new ConfigDescription("The most wall jumps in a row, however high the skill. [Synced with Server]", new AcceptableValueRange<int>(1, 20))));
            ClimbMin = Synced.Add(Config.Bind("2 - Strengths", "ClimbHeight", 2f, new ConfigDescription("How high you run up a wall at Parkour skill 0 (metres). [Synced with Server]", new AcceptableValueRange<float>(0.5f, 6f))));
            ClimbMax = Synced.Add(Config.Bind("2 - Strengths", "ClimbHeightAtSkill100", 4f, new ConfigDescription("How high you run up a wall at Parkour skill 100 (metres). [Synced with Server]", new AcceptableValueRange<float>(0.5f, 10f))));
            HangMin = Synced.Add(Config.Bind("2 - Strengths", "HangSeconds", 3f, new ConfigDescription("How long you can hang from a ledge at Parkour skill 0 (seconds): the blue bar, full again with every grab. [Synced with Server]", new AcceptableValueRange<float>(0.5f, 20f))));
            HangMax = Synced.Add(Config.Bind("2 - Strengths", "HangSecondsAtSkill100", 6f, new ConfigDescription("How long you can hang from a ledge at Parkour skill 100 (seconds). [Synced with Server]", new AcceptableValueRange<float>(0.5f, 30f))));
            ShimmyMin = Synced.Add(Config.Bind("2 - Strengths", "ShimmySpeed", 1.5f, new ConfigDescription("How fast you move along a ledge at Parkour skill 0 (metres per second). [Synced with Server]", new AcceptableValueRange<float>(0.2f, 6f))));
            ShimmyMax = Synced.Add(Config.Bind("2 - Strengths", "ShimmySpeedAtSkill100", 2f, new ConfigDescription("The same at Parkour skill 100. [Synced with Server]", new AcceptableValueRange<float>(0.2f, 6f))));
            SlideMin = Synced.Add(Config.Bind("2 - Strengths", "SlideSeconds", 1.0f, new ConfigDescription("How long a slide can last at Parkour skill 0 (seconds; the blue bar). [Synced with Server]", new AcceptableValueRange<float>(0.2f, 5f))));
            SlideMax = Synced.Add(Config.Bind("2 - Strengths", "SlideSecondsAtSkill100", 1.5f, new ConfigDescription("The same at Parkour skill 100. [Synced with Server]", new AcceptableValueRange<float>(0.2f, 5f))));
            SlideBoost = Synced.Add(Config.Bind("2 - Strengths", "SlideBoostPercent", 25f, new ConfigDescription("How much faster than your sprint a slide starts (percent). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            LandingSlideMax = Synced.Add(Config.Bind("2 - Strengths", "LandingSlideMaxHeight", 4f, new ConfigDescription("Crouch just before landing from at most this high (metres), moving forward, and you land in a slide; from higher, in a roll. [Synced with Server]", new AcceptableValueRange<float>(0f, 20f))));
            SlideJumpBoost = Synced.Add(Config.Bind("2 - Strengths", "SlideJumpBoostPercent", 40f, new ConfigDescription("A jump out of a slide carries the slide's speed and this much more forward (percent). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            SlideJumpHeight = Synced.Add(Config.Bind("2 - Strengths", "SlideJumpExtraHeight", 30f, new ConfigDescription("A jump out of a slide goes this much higher than a normal jump (percent). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            WetShorter = Synced.Add(Config.Bind("2 - Strengths", "WetShorterPercent", 30f, new ConfigDescription("How much shorter wall runs are while you are Wet (percent). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            RollWindowMin = Synced.Add(Config.Bind("2 - Strengths", "RollWindowSeconds", 0.3f, new ConfigDescription("How long before landing a crouch press still rolls, at Parkour skill 0 (seconds). [Synced with Server]", new AcceptableValueRange<float>(0.05f, 2f))));
            RollWindowMax = Synced.Add(Config.Bind("2 - Strengths", "RollWindowSecondsAtSkill100", 0.5f, new ConfigDescription("The same at Parkour skill 100 (seconds). [Synced with Server]", new AcceptableValueRange<float>(0.05f, 2f))));
            // The lower bound of 4 matches the description's note that falls start hurting at 4 m.
            // Roll.OnFall subtracts this height before scaling damage.
            RollSafeMin = Synced.Add(Config.Bind("2 - Strengths", "RollSafeHeight", 8f, new ConfigDescription("A roll takes no fall damage up to this height, at Parkour skill 0 (metres; the game's falls hurt from 4). [Synced with Server]", new AcceptableValueRange<float>(4f, 40f))));
            RollSafeMax = Synced.Add(Config.Bind("2 - Strengths", "RollSafeHeightAtSkill100", 10f, new ConfigDescription("The same at Parkour skill 100 (metres). [Synced with Server]", new AcceptableValueRange<float>(4f, 40f))));
            RollDamageShare = Synced.Add(Config.Bind("2 - Strengths", "RollDamagePercent", 50f, new ConfigDescription("Of the fall damage from above the safe height, how much a roll still takes (percent). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            // The range reaches 101 because Roll.AutoUnlocked requires the value to be at most
            // 100. At 101 auto rolls never unlock, while 0 unlocks them at every level.
            AutoRollLevel = Synced.Add(Config.Bind("2 - Strengths", "AutoRollLevel", 50, new ConfigDescription("The Parkour level from which hard landings roll by themselves (101: never). [Synced with Server]", new AcceptableValueRange<int>(0, 101))));
            // Read into Skill.Gain both at the end of Awake and on every Update, so a synced
            // change takes effect on the next frame.
            SkillGain = Synced.Add(Config.Bind("2 - Strengths", "SkillGain", 1f, new ConfigDescription("How fast the Parkour skill rises (1 = like the game's Jump skill). [Synced with Server]", new AcceptableValueRange<float>(0f, 10f))));

            // All the stamina costs default to 0, so by default only the blue bar limits these
            // moves. SkillCostCut, the last entry, scales them down with skill.
            WallRunCost = Synced.Add(Config.Bind("3 - Stamina", "WallRun", 0f, new ConfigDescription("Stamina to start a wall run. 0: a wall run uses only the blue parkour bar, and sprinting costs nothing while on the wall. [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            WallRunCostPerSecond = Synced.Add(Config.Bind("3 - Stamina", "WallRunPerSecond", 0f, new ConfigDescription("Stamina per second on a wall run (0: only the blue parkour bar runs down). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            ClimbCost = Synced.Add(Config.Bind("3 - Stamina", "WallClimb", 0f, new ConfigDescription("Stamina to run up a wall (0: only the blue parkour bar, the height left, runs down). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            HangCostPerSecond = Synced.Add(Config.Bind("3 - Stamina", "HangPerSecond", 0f, new ConfigDescription("Stamina per second hanging from a ledge (0: only the blue parkour bar runs down). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            MantleCost = Synced.Add(Config.Bind("3 - Stamina", "PullUp", 0f, new ConfigDescription("Stamina to pull yourself up onto a ledge (0: free, like the other moves on the blue parkour bar). [Synced with Server]", new AcceptableValueRange<float>(0f, 100f))));
            SkillCostCut = Synced.Add(Config.Bind("3 - Stamina", "SkillCutPercent", 33f, new ConfigDescription("How much less the moves above cost at Parkour skill 100 (percent; less in between). A wall jump costs the game's own jump stamina, a landing roll its dodge stamina. [Synced with Server]", new AcceptableValueRange<float>(0f, 90f))));

            // The file is saved once, after the last Bind: no rewrite per value.
            Config.SaveOnConfigSet = true;
            // Writes the file once, with every default filled in.
            Config.Save();

            _harmony = new Harmony(Guid);
            // PatchAll applies each [HarmonyPatch] class in this assembly, including Roll's nested
            // SEMan_ModifyFallDamage, all under the Guid id.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // The gain is first set from the local or default value here; Update keeps it in step
            // with later changes.
            Skill.Create();
            Skill.Gain = SkillGain.Value;
            Logger.LogInfo(Name + " " + Version + " loaded");
        }

        private void Update()
        {
            // Pull the server's values into this PC's own config entries before
            // anything below reads them.
            Synced?.Update();
            // Read after Synced.Update, so it sees this frame's server value.
            Skill.Gain = SkillGain.Value;
            Tools.Update();
        }

        private void LateUpdate()
        {
            // Look runs before Bar on every frame.
            Look.Late();
            Bar.Late();
        }

        /// <summary>
        /// Static fields outlive this component, so each helper is reset explicitly. Moves hands
        /// control back before its own Reset clears its state.
        /// </summary>
        private void OnDestroy()
        {
            Share.Reset();
            Moves.GiveHandsBack();
            Moves.Reset();
            Roll.Reset();
            Feel.Reset();
            Look.Reset();
            Bar.Destroy();
            Controls.Reset();
            Compat.Reset();
            Skill.Reset();
            Synced?.Dispose();
            // UnpatchSelf removes only patches made under this Harmony id and leaves other mods'
            // patches in place.
            _harmony?.UnpatchSelf();
            Tools.Unregister();
            CyleVel.Shared.Translations.Unload();
            // The guard keeps a newer instance from being cleared by an older one being destroyed.
            if (Instance == this) Instance = null;
        }
    }
}
