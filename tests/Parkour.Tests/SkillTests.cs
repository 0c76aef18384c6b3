/*
 * Tests of the Parkour skill and its text. Moves raise the level unless SkillGain is 0, and the
 * skill command sets the level. The description is localised on each call with the current
 * settings filled in. Words come from the player's file and fall back to English, and words that
 * another mod adds can be removed without losing the game's own.
 */
using System.Collections.Generic;
using System.IO;
using CyleVel.Shared;
using HarmonyLib;
using Xunit;

namespace Parkour.Tests
{
    public class SkillTests
    {
        const string Course = "box 0 -0.5 0 80 1 80\nbox 3 2.5 20 2 5 30\ndevcommands\nspawn -1 0 6 0";

        /// <summary>
        /// The key is localised anew on every call, so a changed setting shows up in the next
        /// result.
        /// </summary>
        static string Description() => Localization.instance.Localize("$parkour_skill_description");

        [Fact]
        public void MovesRaiseTheSkillAndItIsKnownToTheGame()
        {
            using (var s = new Session())
            {
                s.Run(Course);
                Assert.True((bool)s.Json("parkour try wallrun")["happened"]);
                Assert.True((float)s.Json("parkour status")["skill"]["level"] > 0f);

                // The factor is the level divided by 100, so level 60 gives 0.6.
                Assert.Equal(0.6f, (float)s.Json("parkour skill 60")["factor"]);
                var skill = s.Json("parkour status")["skill"];
                Assert.Equal(60f, (float)skill["level"]);
                Assert.Equal("Parkour", (string)skill["name"]);

                // The default settings give 2 s to 4 s of wall run, the same 2-4 that status
                // reports as wallRunSeconds.
                Assert.Contains("last 2 s at level 0 and 4 s at level 100", Description());
                Assert.Contains("2 wall jumps in a row at level 0, 6 at level 100", Description());
                Plugin.WallRunMin.Value = 3f;
                Assert.Contains("last 3 s at level 0", Description());
            }
            using (var s = new Session(Session.Settings("[2 - Strengths]", "SkillGain = 0")))
            {
                s.Run(Course);
                Assert.True((bool)s.Json("parkour try wallrun")["happened"]);
                Assert.Equal(0f, (float)s.Json("parkour status")["skill"]["level"]);
            }
        }

        [Fact]
        public void TheSkillCanBeMadeAgainAfterItIsGone()
        {
            using var s = new Session();
            s.Run(Course);
            // After Reset, the command cannot reach the skill and answers with an error; Create
            // makes the skill reachable again.
            Parkour.Skill.Reset();
            Assert.Equal("error: could not reach the skill", s.Run("parkour skill 60"));
            Parkour.Skill.Create();
            Assert.Equal(60f, (float)s.Json("parkour skill 60")["skill"]);
        }

        [Fact]
        public void ThePlayersFileGoesOverTheShippedTextAndEnglishFillsTheRest()
        {
            // The callback gets the session's root folder and writes the player's German.json
            // under the plugin's Guid in the translations folder.
            using var s = new Session(root =>
            {
                string dir = Path.Combine(root, "BepInEx", "config", "translations", Plugin.Guid);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "German.json"),
                    "{ \"parkour_hint_wallrun\": \"Wandlauf!\", \"parkour_skill_description\": \"Wand {run0}-{run100} s\" }");
            }, language: "German");
            s.Run(Course);
            s.Run("parkour try wallrun");
            Assert.Contains("[TopLeft] Wandlauf!", s.Printed);
            // {run0} and {run100} are filled with the wall-run seconds, giving 2 and 4, and then 5
            // once WallRunMax changes.
            Assert.Equal("Wand 2-4 s", Description());
            Plugin.WallRunMax.Value = 5f;
            Assert.Equal("Wand 2-5 s", Description());
            // parkour_skill is not in the player's file, so the English word fills it, and a key
            // that is found nowhere comes back unchanged.
            Assert.Equal("Parkour", Translations.T("parkour_skill"));
            Assert.Equal("parkour_nothing_here", Translations.T("parkour_nothing_here"));

            // Words another mod gives only for French, for a key the game has: the game's own word
            // stays when they go.
            AccessTools.Method(typeof(Localization), "AddWord").Invoke(Localization.instance, new object[] { "game_word", "Spiel" });
            // The words are added and removed under the owner id other. The session runs in
            // German, and removing the French word must still leave Spiel.
            Translations.AddWords("other", "French", new Dictionary<string, string> { ["game_word"] = "Jeu" });
            Translations.RemoveWords("other");
            Assert.Equal("Spiel", Localization.instance.Localize("$game_word"));
        }
    }
}
