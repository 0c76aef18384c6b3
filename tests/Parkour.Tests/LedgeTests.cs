using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Parkour.Tests
{
    public class LedgeTests
    {
        // A block 2.6 m high and 10 m long with its face at z = 11, and a spot in front of it.
        const string Block = Play.Floor + "box -20 1.3 12 10 2.6 2\nspawn -20 0 10.4 0";
        // Jumping at the edge holding forward: hanging from it.
        const string Grab = "hold Forward\npress Jump\nwait 0.6";

        static string RightHand(Session s) => Traverse.Create(s.Player).Field<ItemDrop.ItemData>("m_rightItem").Value?.m_shared.m_name;

        [Fact]
        public void LedgeTryHangsFromTheEdge()
        {
            using var s = new Session();
            var o = s.Json(Block + "\nparkour try ledge");
            Assert.True((bool)o["happened"], o.ToString());
            Assert.EndsWith("s Hang", (string)o["states"][0]);
            var hang = Play.Move(o["moves"], "Hang");
            Assert.Equal("the bar ran out", (string)hang["ended"]);
            Assert.InRange((float)hang["seconds"], 2.9f, 3.1f); // HangSeconds at skill 0
            Assert.Contains("[TopLeft] Hanging: forward or jump to pull up, crouch or back to let go", s.Printed);

            // At skill 60 the hang (4.8 s) outlasts the try: still a hang.
            o = s.Json("spawn -20 0 10.4 0\nparkour skill 60\nparkour try ledge");
            Assert.True((bool)o["happened"], o.ToString());
            Assert.Equal("Hang", (string)s.Json("parkour status")["state"]);
        }

        [Fact]
        public void PullUpFromKeysOntoTheTop()
        {
            using var s = new Session();
            var st = s.Json(Block + "\n" + Grab + "\nparkour status");
            Assert.Equal("Hang", (string)st["state"]);
            Assert.True((bool)st["bar"]["showing"] && (float)st["bar"]["value"] < 1f, st.ToString());
            // Forward still held from the grab does not pull up; let go and pressed again does.
            Assert.Equal("Hang", (string)s.Json("wait 0.3\nparkour status")["state"]);
            s.Run("release Forward\nwait 0.1\npress Forward\nwait 1");
            Assert.Equal("pulled up", (string)Play.Move(Play.LastMoves(s), "PullUp")["ended"]);
            Vector3 at = s.Player.transform.position;
            Assert.True(s.Player.IsOnGround() && Mathf.Abs(at.y - 2.6f) < 0.05f && at.z > 11.2f, at.ToString());
        }

        [Fact]
        public void ShimmyMovesAlongTheEdge()
        {
            using var s = new Session();
            var o = s.Json(Block + "\nparkour try shimmy right hold=2");
            Assert.True((bool)o["caught"], o.ToString());
            Assert.InRange((float)o["along"], 2.5f, 3.2f); // ShimmySpeed 1.5 m/s for 2 s
            Assert.Equal("", (string)o["stoppedBy"]);
            Assert.Equal("let go", (string)Play.Move(o["moves"], "Hang")["ended"]);
            Assert.True(s.Player.transform.position.x > -17.5f);
            Assert.Contains("[TopLeft] Left or right moves you along the edge", s.Printed);
        }

        [Fact]
        public void SomethingSolidOverTheTopMakesItNoLedge()
        {
            using var s = new Session();
            s.Run(Play.Floor + "box -20 1 12 10 2 2\nspawn -20 0 10.4 0\nwait 0.2");
            Assert.True(Walls.FindLedge(s.Player, Vector3.forward, out _));
            // A beam just over the front of the top, 0.8 to 1.2 m above it: met by the highest ray only.
            s.Run("box -20 3 11.1 10 0.4 0.2");
            Assert.False(Walls.FindLedge(s.Player, Vector3.forward, out _));
        }

        [Fact]
        public void AThinBlockIsVaultedOver()
        {
            using var s = new Session();
            // 0.4 m deep: nothing to stand on behind the edge, so over it.
            s.Run(Play.Floor + "box 10 1.3 12 4 2.6 0.4\nspawn 10 0 10.4 0\n" + Grab + "\nrelease Forward\nwait 0.3\npress Forward\nwait 1.5");
            Assert.Equal("vaulted over", (string)Play.Move(Play.LastMoves(s), "PullUp")["ended"]);
            Assert.True(s.Player.transform.position.z > 12.6f && s.Player.IsOnGround(), s.Player.transform.position.ToString());
        }

        [Fact]
        public void WithPullUpOffAJumpFromTheHangKicksOff()
        {
            using var s = new Session(Session.Settings("[1 - Moves]", "PullUp = false"));
            s.Run(Block + "\n" + Grab + "\nrelease Forward\npress Jump\nwait 0.3");
            var done = Play.LastMoves(s);
            Assert.Equal("kicked off", (string)Play.Move(done, "Hang")["ended"]);
            Assert.StartsWith("kicked off at", (string)done.Last()["ended"]);
            Assert.DoesNotContain(done, m => (string)m["move"] == "PullUp");
            Assert.True(s.Player.transform.position.z < 10f);
            Assert.Contains("[TopLeft] Hanging: jump to kick off the wall", s.Printed);
        }

        [Fact]
        public void TheClubIsPutAwayWhileHangingAndComesBackAfter()
        {
            using var s = new Session();
            s.Run(Block);
            Assert.Equal("Club", RightHand(s));
            s.Run(Grab);
            Assert.Null(RightHand(s));
            s.Run("release Forward\npress Crouch\nwait 0.2");
            Assert.Equal("let go", (string)Play.Move(Play.LastMoves(s), "Hang")["ended"]);
            Assert.Null(RightHand(s)); // not yet: 0.3 s after
            s.Run("wait 0.2");
            Assert.Equal("Club", RightHand(s));
        }

        [Fact]
        public void ShimmyStopsAtTheEndAndDeathWhileHangingLeavesTheClubInTheGrave()
        {
            using var s = new Session();
            var o = s.Json(Block.Replace("spawn -20", "spawn -16") + "\nparkour try shimmy right hold=2");
            Assert.Equal("the end of the edge", (string)o["stoppedBy"]);
            Assert.InRange((float)o["along"], 0.3f, 1f);

            // Dying while the club is put away: it is back in the hand before the grave is made.
            s.Run("spawn -20 0 10.4 0\n" + Grab);
            Assert.Null(RightHand(s));
            s.Player.SetHealth(0f);
            s.Run("wait 0.1");
            var grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
            Assert.Equal(new[] { "Club" }, grave.m_items);
        }
    }
}
