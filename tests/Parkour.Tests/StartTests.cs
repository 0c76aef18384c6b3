/*
 * Checks the plugin's life cycle and its settings file. The first test checks that starting a
 * Session loads the plugin, which logs its version and owns Harmony patches under Plugin.Guid.
 * Quitting removes every patch, and loading the other plugin's assembly by itself leaves parkour
 * an unknown command. The second test checks that a first run writes 47 settings in four sections,
 * and that values edited in that file are used, within their limits.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace Parkour.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsThePluginAndQuitUndoesIt()
        {
            using var s = new Session();
            Assert.Contains("[Info   :Parkour] Parkour 0.1.4 loaded", s.Printed);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
            // With no spawn yet, status reports that there is no player.
            Assert.Equal("error: no player in the world", s.Run("parkour status"));

            s.Host.Quit();
            // After Quit, no method keeps a patch from any owner.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Count > 0);
            // Claude Tools alone again: the parkour command went with the plugin.
            Chainloader.Load(typeof(ClaudeTools.Plugin).Assembly);
            Assert.Equal("error: unknown command parkour", s.Run("parkour status"));
        }

        [Fact]
        public void SettingsFileIsWrittenAndWhatThePlayerWroteIsUsed()
        {
            string root = Session.NewRoot();
            try
            {
                // Starting and disposing a Session writes the default settings file under root.
                using (new Session(root: root)) { }
                string cfg = File.ReadAllText(Session.Cfg(root));
                // Counts lines of the form "key = " at the start of a line: one per setting.
                Assert.Equal(47, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
                foreach (string section in new[] { "1 - Moves", "2 - Strengths", "3 - Stamina", "4 - Feel" }) Assert.Contains("[" + section + "]", cfg);
                Assert.Contains("## How long a wall run lasts at Parkour skill 0 (seconds)", cfg);

                cfg = Regex.Replace(cfg, @"^WallRunSeconds = .*$", "WallRunSeconds = 3", RegexOptions.Multiline);
                cfg = Regex.Replace(cfg, @"^WallJumpsInARow = .*$", "WallJumpsInARow = 50", RegexOptions.Multiline);
                File.WriteAllText(Session.Cfg(root), cfg);
                using (var s = new Session(root: root))
                {
                    // A player is spawned on a floor so that status has a player to report on.
                    var settings = s.Json("spawn 0 0 0\nbox 0 -0.5 0 10 1 10\nparkour status")["settings"];
                    Assert.Equal("3-4", (string)settings["wallRunSeconds"]);
                    // WallJumpsInARow was written as 50, but the reported value starts at 20.
                    Assert.StartsWith("20 ", (string)settings["wallJumpsInARow"]);
                }
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
