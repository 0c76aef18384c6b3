/*
 * Finds other movement mods at runtime through BepInEx's plugin table, type lookup and reflection,
 * then answers per-frame questions about them. Check runs once until Reset clears its flag: it
 * sets the three installed flags and, for Smooth Climbing, fetches the two static methods that
 * SmoothClimbingBusy later invokes. Webslinger's fields are found lazily and dropped whenever
 * reading them throws. The Dungeons delegate is looked up on first use, and ForgetDungeons, which
 * Reset also calls, makes the next DungeonForbids look again.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Parkour
{
    // Other climbing and movement mods that overlap with Parkour, found at runtime.
    internal static class Compat
    {
        /// <summary>
        /// Installed checks each guid against the chainloader's plugin table.
        /// </summary>
        public const string SmoothClimbingGuid = "ashgrove.smoothclimbing";
        public const string JustVaultGuid = "com.brightfen.justvault";
        public const string ClimbingGuid = "com.coldharbor.valheim.skills.climbing";

        // Smooth Climbing climbs walls and pulls up over ledges itself, so Parkour's wall climb
        // and ledge grab are off while it is installed.
        public static bool SmoothClimbing;
        // Just Vault vaults over obstacles; the two take turns.
        public static bool JustVault;
        // Climbing (the skill) does not overlap.
        public static bool Climbing;

        /// <summary>
        /// Both follow SmoothClimbing alone; JustVault and Climbing change neither.
        /// </summary>
        public static bool ClimbOff => SmoothClimbing;
        public static bool LedgeOff => SmoothClimbing;


        static bool _checked;
        static MethodInfo _isClimbing, _isMantling;

        // Forgets everything found, so it is looked up again.
        public static void Reset()
        {
            ForgetDungeons();
            // Setting _webLookedAt back to -10 means the next FindWebslinger skips its two-second
            // wait.
            _web = null; _webFlowAt = null; _webState = null; _webLookedAt = -10f;
            SmoothClimbing = JustVault = Climbing = _checked = false;
            _isMantling = _isClimbing = null;
        }

        // Once: which of the other mods are installed.
        public static void Check()
        {
            if (_checked) return;
            _checked = true;

            // Climbing passes a null type name, so only its guid can mark it installed.
            SmoothClimbing = Installed(SmoothClimbingGuid, "Valheim_Climbing_Mod.ClimbingState");
            JustVault = Installed(JustVaultGuid, "JustVault.VaultController");
            Climbing = Installed(ClimbingGuid, null);

            if (SmoothClimbing)
            {
                // Either lookup can be null; Ask then answers false for it.
                _isClimbing = Method("Valheim_Climbing_Mod.ClimbingState", "IsClimbing");
                _isMantling = Method("Valheim_Climbing_Mod.ClimbRig", "IsMantling");
                Plugin.Log.LogInfo("Smooth Climbing is installed: Parkour's wall climb and ledge grab are off (it climbs walls and pulls up over the top itself). Wall runs, wall jumps and landing rolls stay, and wait while it climbs.");
            }
            if (JustVault) Plugin.Log.LogInfo("Just Vault is installed: the two take turns (a move ends while it vaults). To vault up from a ledge instead of pulling up, turn Parkour's PullUp setting off.");
            if (Climbing) Plugin.Log.LogInfo("Climbing (the skill) is installed: no overlap with Parkour.");
        }

        static readonly int ClimbingKey = "IsClimbing".GetStableHashCode();

        // Its climbing flag in the ZDO, or its own methods asked directly.
        public static bool SmoothClimbingBusy(Player p, ZDO zdo)
        {
            if (!SmoothClimbing) return false;
            // A true ZDO flag settles it; the reflected methods are only invoked when the flag is
            // false or the ZDO is null.
            if (zdo != null && zdo.GetBool(ClimbingKey, false)) return true;
            return Ask(_isClimbing, p) || Ask(_isMantling, p);
        }

        /// <summary>
        /// Joins one fragment per installed mod; with only Just Vault installed the result is "Just
        /// Vault: taking turns; ".
        /// </summary>
        public static string Summary() =>
            (SmoothClimbing ? "Smooth Climbing: wall climb and ledge grab off; " : "") +
            (JustVault ? "Just Vault: taking turns; " : "") +
            (Climbing ? "Climbing: no overlap; " : "") +
            (!SmoothClimbing && !JustVault && !Climbing ? "none of the climbing mods installed" : "");


        // Webslinger, read by reflection: which web move the character is on, and when its web
        // flow last happened.
        public static int WebMove()
        {
            if (!FindWebslinger()) return 0;
            // A throw clears _webState, so the next call goes through FindWebslinger again.
            try { return Convert.ToInt32(_webState.GetValue(null)); }
            catch (Exception) { _webState = null; return 0; }
        }

        public static bool WebLately(float seconds)
        {
            if (!FindWebslinger() || _webFlowAt == null) return false;
            // The unboxing cast needs FlowAt to hold a float; if it throws, _webFlowAt stays null
            // while _webState is kept, so this returns false until a Reset. With seconds 0.5,
            // FlowAt 10.2 and time 10.5, 0.3 < 0.5 gives true.
            try { return Time.time - (float)_webFlowAt.GetValue(null) < seconds; }
            catch (Exception) { _webFlowAt = null; return false; }
        }

        static BepInEx.BaseUnityPlugin _web;
        static FieldInfo _webState, _webFlowAt;
        static float _webLookedAt = -10f;

        static bool FindWebslinger()
        {
            // A success is cached when _web and _webState are both set; FlowAt is optional.
            if (_web != null && _webState != null) return true;
            // A failed search is not repeated within two seconds, so per-frame calls cost at most
            // one search every two seconds.
            if (Time.time - _webLookedAt < 2f) return false;
            _webLookedAt = Time.time;

            _webFlowAt = null; _webState = null; _web = null;

            // the chainloader's handle on the plugin, falling back to a scan for its type
            var infos = BepInEx.Bootstrap.Chainloader.PluginInfos;
            // When TryGetValue fails, info is null, which the null-conditional on the next line
            // allows for.
            Type t = infos.TryGetValue("com.wren.webslinger", out var info) && info.Instance != null ? info.Instance.GetType() : null;
            var instance = info?.Instance;
            if (t == null)
            {
                instance = UnityEngine.Object.FindObjectsByType<BepInEx.BaseUnityPlugin>(FindObjectsSortMode.None)
                    .FirstOrDefault(x => x != null && x.GetType().FullName == "Webslinger.Plugin");
                t = instance != null ? instance.GetType() : null;
            }
            Type web = t?.Assembly.GetType("Webslinger.Web");
            if (web == null) return false;

            _webState = web.GetField("State", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            _webFlowAt = web.GetField("FlowAt", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            // Without State nothing is kept, so the whole search repeats after the wait.
            if (_webState == null) return false;
            _web = instance;
            // Each successful find logs this line, so it can appear again after a Reset or a
            // failed State read.
            Plugin.Log.LogInfo("Wren's Webslinger is installed: no parkour move while it swings, zips or crawls, no ledge grab or wall run while flying off a web, and no automatic roll landing from one.");
            return true;
        }


        // Dungeons' Api says whether parkour is blocked where the player stands. The method is
        // looked up once per world.
        static Func<Vector3, bool> _blocksParkour;
        static bool _dungeonsLooked;

        public static bool DungeonForbids(Player p)
        {
            // The flag is set before the search, so a failed search is not retried until
            // ForgetDungeons.
            if (!_dungeonsLooked) { _dungeonsLooked = true; _blocksParkour = FindDungeons(); }
            if (_blocksParkour == null || p == null) return false;
            try { return _blocksParkour(p.transform.position); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Asking Wren's Dungeons whether parkour is allowed failed (not asked again): " + e.Message);
                // After a throw the delegate is dropped, so every later call answers false until
                // ForgetDungeons.
                _blocksParkour = null;
                return false;
            }
        }

        // a new world, so ask again
        public static void ForgetDungeons() { _dungeonsLooked = false; _blocksParkour = null; }

        static Func<Vector3, bool> FindDungeons()
        {
            try
            {
                // the most recently loaded assemblies first
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Reverse())
                {
                    Type api;
                    // Passing false makes a missing type return null; an assembly that throws
                    // anyway is skipped.
                    try { api = asm.GetType("Dungeons.Api", false); }
                    catch (Exception) { continue; }
                    // Only a public static BlocksParkour(Vector3) that returns bool qualifies, and
                    // the first matching assembly wins.
                    var m = api?.GetMethod("BlocksParkour", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(Vector3) }, null);
                    if (m == null || m.ReturnType != typeof(bool)) continue;

                    Plugin.Log.LogInfo("Wren's Dungeons is installed: no parkour in its dungeons that forbid it");
                    // The method is bound once as a delegate, so DungeonForbids avoids reflection
                    // on each call.
                    return (Func<Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, bool>), m);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Looking for Wren's Dungeons: " + e.Message); }
            return null;
        }


        static bool Installed(string guid, string typeName)
        {
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid)) return true;
            if (typeName == null) return false;
            // Any exception during the type lookup counts as not installed.
            try { return AccessTools.TypeByName(typeName) != null; }
            catch (Exception) { return false; }
        }

        static MethodInfo Method(string type, string name)
        {
            try
            {
                var m = AccessTools.TypeByName(type)
                    ?.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Player) }, null);
                // The method is kept only when it returns bool, which the cast in Ask relies on.
                return m != null && m.ReturnType == typeof(bool) ? m : null;
            }
            catch (Exception) { return null; }
        }

        static bool Ask(MethodInfo m, Player p)
        {
            if (m == null) return false;
            // An exception from the call, including one Invoke wraps, reads as not busy.
            try { return (bool)m.Invoke(null, new object[] { p }); }
            catch (Exception) { return false; }
        }
    }
}
