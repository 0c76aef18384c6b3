using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Parkour.Tests
{
    // What the move tests share: a wide floor with the cheats on, and reading what came back.
    static class Play
    {
        public const string Floor = "box 0 -0.5 0 200 1 200\ndevcommands\n";

        // The record of a move in a try's "moves" or the status's "lastMoves".
        public static JToken Move(JToken list, string name) => list.Last(m => (string)m["move"] == name);

        public static JArray LastMoves(Session s) => (JArray)s.Json("parkour status")["lastMoves"];

        // Runs frames until the condition holds, at most the given seconds.
        public static void Until(Session s, Func<bool> done, float seconds = 5f)
        {
            for (int i = 0; i < seconds / 0.02f && !done(); i++) s.Host.Frame();
        }

        public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
    }

    public class WallTests
    {
        // A long wall on the right of the first spawn, one on the left of the second.
        const string Walls = Play.Floor + "box 3 2.5 20 2 5 30\nbox -23 2.5 20 2 5 30";

        [Fact]
        public void WallRunRunsAlongTheWallFromTryAndFromHeldKeys()
        {
            using var s = new Session();
            s.Run(Walls);
            foreach (string side in new[] { "0 0 6 0\nparkour try wallrun", "-20 0 6 0\nparkour try wallrun left" })
            {
                var o = s.Json("spawn " + side);
                Assert.True((bool)o["happened"], o.ToString());
                var run = Play.Move(o["moves"], "WallRun");
                Assert.Equal("landed", (string)run["ended"]);
                Assert.InRange((float)run["seconds"], 0.8f, 2f);
                Assert.True((float)run["distance"] > 5f && (float)o["rose"] > 0.5f && (float)o["farthest"] > (float)run["distance"], o.ToString());
            }
            // The hint once, the skill raised.
            Assert.Equal(1, Play.Count(s.Printed, "[TopLeft] Wall run: keep sprinting along the wall"));
            Assert.True((float)s.Json("parkour status")["skill"]["level"] >= 1f);

            // Sprinting at the wall at 30 degrees and jumping: on the wall, the bar running down.
            var st = s.Json("spawn 0 0 6 30\nhold Forward Run\nwait 0.3\npress Jump\nwait 0.5\nparkour status");
            Assert.Equal("WallRun", (string)st["state"]);
            Assert.True((bool)st["bar"]["showing"] && (float)st["bar"]["value"] is > 0.5f and < 1f, st.ToString());
            Assert.True(s.Player.transform.position.x > 1.3f && s.Player.transform.position.y > 1f);
            s.Run("wait 2");
            Assert.Equal("landed", (string)Play.Move(Play.LastMoves(s), "WallRun")["ended"]);
        }

        [Fact]
        public void WallRunEndsOnTimeAfterWallRunSeconds()
        {
            using var s = new Session(Session.Settings("[2 - Strengths]", "WallRunSeconds = 0.6"));
            var run = Play.Move(s.Json(Walls + "\nspawn 0 0 6 0\nparkour try wallrun")["moves"], "WallRun");
            Assert.Equal("time", (string)run["ended"]);
            Assert.InRange((float)run["seconds"], 0.58f, 0.66f);
        }

        [Fact]
        public void WallJumpKicksOffTheWallFromTryAndFromHeldKeys()
        {
            using var s = new Session();
            var o = s.Json(Walls + "\nspawn 0 0 6 0\nparkour try walljump");
            Assert.True((bool)o["happened"], o.ToString());
            Assert.Equal("kicked off", (string)Play.Move(o["moves"], "WallRun")["ended"]);
            var kick = Play.Move(o["moves"], "WallJump");
            Assert.StartsWith("kicked off at", (string)kick["ended"]);
            Assert.Equal(10f, (float)kick["stamina"]); // the game's jump stamina
            Assert.True((float)o["rose"] > 2f, o.ToString());

            // From the keys: on the wall, jump again: out from the wall (never into it) and up.
            s.Run("spawn 0 0 6 30\nhold Forward Run\nwait 0.3\npress Jump\nwait 0.4");
            float x = s.Player.transform.position.x;
            s.Run("press Jump\nwait 0.3");
            Assert.True(s.Player.transform.position.x < x - 0.3f, $"{x} -> {s.Player.transform.position}");
            Assert.StartsWith("kicked off at", (string)Play.LastMoves(s).Last()["ended"]);
        }

        [Fact]
        public void WallClimbRunsUpToTheEdgeFromTryAndFromHeldKeys()
        {
            using var s = new Session();
            s.Run(Play.Floor + "box -10 2.25 12 6 4.5 2");
            var o = s.Json("spawn -10 0 6 0\nparkour try climb");
            Assert.True((bool)o["happened"], o.ToString());
            var climb = Play.Move(o["moves"], "Climb");
            Assert.Equal("caught the edge", (string)climb["ended"]);
            Assert.True((float)climb["rise"] > 1.5f && (float)o["rose"] > 2.5f, o.ToString());
            Assert.Equal("Hang", (string)o["moves"].Last()["move"]);
            Assert.Contains("[TopLeft] Wall climb: keep holding forward", s.Printed);

            // From the keys: up the wall, the bar the height left, then the edge caught.
            var st = s.Json("spawn -10 0 8 0\nhold Forward Run\nwait 0.3\npress Jump\nwait 0.35\nparkour status");
            Assert.Equal("Climb", (string)st["state"]);
            Assert.True((float)st["bar"]["value"] is > 0.3f and < 1f, st.ToString());
            Assert.Equal("Hang", (string)s.Json("wait 0.5\nparkour status")["state"]);
        }

        [Fact]
        public void WallRunEndsOnLettingGoOfSprintOrOfForward()
        {
            using var s = new Session();
            s.Run(Walls);
            foreach (var (key, why) in new[] { ("Run", "let go of sprint"), ("Forward", "turned away") })
            {
                s.Run("spawn 0 0 6 30\nhold Forward Run\nwait 0.3\npress Jump\nwait 0.4\nrelease " + key + "\nwait 0.1");
                Assert.Equal(why, (string)Play.Move(Play.LastMoves(s), "WallRun")["ended"]);
                s.Run("release Forward Run\nwait 1");
            }
        }

        [Fact]
        public void TheSameWallTwiceIsRefusedAndWallJumpsRunOutUntilTheGround()
        {
            using var s = new Session();
            // One wall: the third jump of the try comes back to the wall just kicked.
            Assert.Equal("the same wall twice in a row", (string)s.Json(Walls + "\nspawn 0 0 6 0\nparkour try walljump")["lastRefusal"]);

            // Between two walls: two kicks at skill 0, then none until the feet touch the ground.
            s.Run("box 2 3 60 2 6 40\nbox -2 3 60 2 6 40\nspawn 0 0 45 20\nhold Forward Run\nwait 0.3\npress Jump\nwait 0.2\npress Jump\nwait 0.6\npress Jump\nwait 0.5");
            var st = s.Json("press Jump\nwait 0.1\nparkour status");
            Assert.Equal("no wall jumps left: touch the ground", (string)st["lastRefusal"]);
            Assert.Equal("0 left of 2", (string)st["wallJumps"]);
            Assert.Equal("2 left of 2", (string)s.Json("release Forward Run\nwait 3\nparkour status")["wallJumps"]);
        }
    }
}
