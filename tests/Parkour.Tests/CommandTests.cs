/*
 * Tests that drive a Session with newline-separated console lines and check the parkour command's
 * answers for status, try, watch and skill. Short commands are read at once through Run or Json.
 * Try and watch can span frames, so they are started with Execute, and the test then steps
 * Host.Frame until the handle is Done before reading its Output.
 */
using Xunit;

namespace Parkour.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Status must read the second box as a solid wall on the right of the spawn point, with no
        /// wall on the left.
        /// </summary>
        const string Course = "box 0 -0.5 0 80 1 80\nbox 3 2.5 20 2 5 30\nspawn -1 0 6 0";

        [Fact]
        public void StatusAnswersAndTriesNeedCheats()
        {
            using var s = new Session();
            s.Run(Course);
            var status = s.Json("parkour status");
            Assert.Equal("None", (string)status["state"]);
            Assert.Equal("static_solid", (string)status["walls"]["right"]["layer"]);
            Assert.Null(status["walls"]["left"].ToObject<object>());
            Assert.Equal("2 left of 2", (string)status["wallJumps"]);
            Assert.Equal("none of the climbing mods installed", (string)status["otherMods"]);
            Assert.Equal("2-4", (string)status["settings"]["wallRunSeconds"]);

            // Status answers without cheats, but try is refused until devcommands has been typed.
            Assert.Equal("error: parkour try needs the game's cheats: type devcommands in the console first", s.Run("parkour try wallrun"));
            Assert.True((bool)s.Json("devcommands\nparkour try wallrun")["happened"]);
        }

        [Fact]
        public void WatchReportsTheMoveWhenItComes()
        {
            using var s = new Session();
            s.Run(Course + "\nbox -20 1.3 12 10 2.6 2\ndevcommands\nspawn -20 0 10.4 0");
            var watch = ClaudeTools.Plugin.Execute("parkour watch Hang for=5");
            // The moves run while the watch is still pending. Because for=5 bounds the watch, the
            // frame loop ends even if no Hang ever comes.
            s.Run("hold Forward\npress Jump\nwait 1");
            while (!watch.Done) s.Host.Frame();
            Assert.Contains("\"watched\": \"Hang\"", watch.Output);
        }

        [Fact]
        public void WrongUsesAreAnsweredWithTheirUsage()
        {
            using var s = new Session();
            s.Run(Course + "\ndevcommands");
            Assert.Equal("error: parkour skill <level 0-100>", s.Run("parkour skill x"));
            Assert.StartsWith("error: parkour try <wallrun|walljump|climb|ledge>", s.Run("parkour try fly"));
            Assert.StartsWith("error: parkour watch <WallRun|WallJump|Climb|Hang|PullUp|Slide>", s.Run("parkour watch"));
            Assert.Equal("error: no Hang within 1 s", s.Run("parkour watch Hang for=1"));

            var first = ClaudeTools.Plugin.Execute("parkour try wallrun");
            // A second try made while the first is not yet Done is refused rather than queued, and
            // the first one still finishes with happened true.
            Assert.Equal("error: a try is already running", s.Run("parkour try climb"));
            while (!first.Done) s.Host.Frame();
            Assert.True(first.Output.Contains("\"happened\": true"), first.Output);
        }
    }
}
