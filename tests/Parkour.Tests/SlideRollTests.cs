/*
 * Each test drives a Session with scripted input lines (spawn, box, hold, press, release, wait)
 * and reads the JSON that "parkour try" and "parkour status" print, to check the slide and the
 * landing roll. It checks how fast a slide goes and why it ends, how far a slide jump carries,
 * crouching just before landing, health lost with and without a roll, auto-roll by skill level,
 * and a roll refused for lack of stamina. The Play helpers step frames until a condition holds and
 * pick one move's record out of a moves list.
 */
using System.Linq;
using Xunit;

namespace Parkour.Tests
{
    public class SlideRollTests
    {
        // How far a jump pressed after the given lines carries, from the press to the landing.
        static float Leap(Session s, string before)
        {
            // Every call respawns 50 m back and sprints for 0.6 s, so both jumps in a test start
            // at the same speed before the lines in before run.
            s.Run("spawn 0 0 -50 0\nhold Forward Run\nwait 0.6\n" + before);
            float from = s.Player.transform.position.z;
            s.Run("press Jump\nwait 0.1");
            // Frames are stepped until the player is grounded, whatever the length of the jump.
            Play.Until(s, () => s.Player.IsOnGround());
            // Letting go of every key and waiting a second lets the player come to rest before z
            // is read, and leaves nothing held for the next call.
            s.Run("release Forward Run Crouch\nwait 1");
            return s.Player.transform.position.z - from;
        }

        [Fact]
        public void SlideIsFasterThanTheSprint()
        {
            using var s = new Session();
            var o = s.Json(Play.Floor + "spawn 0 0 0 0\nparkour try slide");
            Assert.True((bool)o["slid"], o.ToString());
            // The top speed must beat the sprint by more than 1 m/s, and the sprint itself must
            // reach 6.9 m/s.
            Assert.True((float)o["topSpeed"] > (float)o["sprintSpeed"] + 1f && (float)o["sprintSpeed"] >= 6.9f, o.ToString());
            Assert.InRange((float)o["distance"], 5f, 10f);
            // Nothing lets go of crouch here, so the slide can only end when the bar runs out, and
            // the player must then be standing again.
            Assert.Equal("the bar ran out", (string)Play.Move(o["moves"], "Slide")["ended"]);
            Assert.False(s.Player.IsCrouching());
            Assert.Contains("[TopLeft] Slide: hold crouch to keep sliding", s.Printed);
        }

        [Fact]
        public void SlideJumpCarriesFartherThanARunningJump()
        {
            using var s = new Session();
            s.Run(Play.Floor);
            // The plain jump is measured first on the same session; the second call passes crouch
            // presses so that its jump starts out of a slide.
            float plain = Leap(s, "");
            float slide = Leap(s, "press Crouch\nhold Crouch\nwait 0.1");
            Assert.Equal("jumped", (string)Play.Move(Play.LastMoves(s), "Slide")["ended"]);
            Assert.True(slide > plain * 1.5f, $"slide jump {slide} m, running jump {plain} m");
        }

        [Fact]
        public void CrouchBeforeLandingFromTwoMetresWhileRunningSlides()
        {
            using var s = new Session();
            // Off a 2 m block at a sprint, crouch held a moment before the ground.
            s.Run(Play.Floor + "box 0 1 -30 4 2 4\nspawn 0 2 -31.5 0\nhold Forward Run\nwait 0.3");
            // Steps frames until the player is below 1 m, on the way down from the 2 m block, so
            // crouch goes down just before touching the floor.
            Play.Until(s, () => s.Player.transform.position.y < 1f);
            var st = s.Json("hold Crouch\nwait 0.3\nparkour status");
            Assert.Equal("Slide", (string)st["state"]);
            // Full health shows that the landing became a slide and cost nothing.
            Assert.Equal(100f, s.Player.GetHealth());
            s.Run("release Crouch\nwait 0.1");
            Assert.Equal("let go of crouch", (string)Play.Move(Play.LastMoves(s), "Slide")["ended"]);
        }

        [Fact]
        public void LandingRollLosesLessHealthThanTheSameFallWithoutCrouch()
        {
            using var s = new Session();
            var roll = s.Json(Play.Floor + "spawn 0 0 0 0\nparkour try roll height=9");
            Assert.True((bool)roll["rolled"], roll.ToString());
            Assert.StartsWith("crouch, fell 9.0 m", (string)Play.Move(roll["moves"], "Roll")["ended"]);
            Assert.Equal(10f, (float)Play.Move(roll["moves"], "Roll")["stamina"]); // the dodge's
            // The landing hint is not printed when crouch was used; only the uncrouched fall below
            // prints it.
            Assert.DoesNotContain("[TopLeft] Press crouch just before landing to roll", s.Printed);

            // At skill 0 "auto" does not roll: the same fall, no crouch.
            var fall = s.Json("spawn 0 0 0 0\nparkour try roll height=9 auto");
            Assert.False((bool)fall["rolled"], fall.ToString());
            // From the same 9 m, a roll must cost under 5 health and a plain fall more than 30.
            Assert.True((float)roll["healthLost"] < 5f && (float)fall["healthLost"] > 30f, $"{roll}\n{fall}");
            Assert.Contains("[TopLeft] Press crouch just before landing to roll", s.Printed);
        }

        [Fact]
        public void AutoRollAtSkill60AndNotAtSkill10()
        {
            // With SkillGain 10, a single move takes skill 49 past AutoRollLevel 50, which raises
            // the notice checked next.
            using var s = new Session(Session.Settings("[2 - Strengths]", "SkillGain = 10"));
            // Reaching AutoRollLevel (50) by a move says so.
            s.Run(Play.Floor + "spawn 0 0 0 0\nparkour skill 49\nparkour try slide");
            Assert.Contains("[Center] Parkour: you now roll by yourself", s.Printed);

            // 60 lies above AutoRollLevel and 10 below it, so "auto" must roll only at the first.
            foreach (var (level, rolls) in new[] { (60, true), (10, false) })
            {
                var o = s.Json($"spawn 0 0 0 0\nparkour skill {level}\nparkour try roll height=9 auto");
                Assert.Equal(rolls, (bool)o["rolled"]);
                Assert.Equal(rolls, (bool)o["autoUnlocked"]);
                if (rolls) Assert.StartsWith("auto, fell 9.0 m", (string)Play.Move(o["moves"], "Roll")["ended"]);
            }
        }

        [Fact]
        public void RollIsRefusedWithoutStaminaAndWalkingCrouchIsNoSlide()
        {
            using var s = new Session();
            // Sprinting 80 m along a 9 m high wall top: no stamina left at its end.
            s.Run(Play.Floor + "box 0 4.5 0 4 9 80\nspawn 0 9 -39.5 0\nhold Forward Run");
            // The sprint runs the wall top to its end; frames go on until the player has dropped
            // below 1.2 m, allowing up to 20 s.
            Play.Until(s, () => s.Player.transform.position.y < 1.2f, 20f);
            Assert.True(s.Player.GetStamina() < 5f);
            // Crouch is pressed just before landing, with the stamina already spent.
            var st = s.Json("press Crouch\nwait 0.5\nparkour status");
            Assert.Equal("not enough stamina to roll", (string)st["lastRefusal"]);
            Assert.DoesNotContain(Play.LastMoves(s), m => (string)m["move"] == "Roll");
            // Health below 70 shows the fall was taken in full, with no roll.
            Assert.True(s.Player.GetHealth() < 70f);

            // Crouch at a walk is the game's own crouch.
            s.Run("release Forward Run\nspawn 20 0 0 0\nhold Forward\nwait 0.5\npress Crouch\nwait 0.2");
            // At a walk the game's own crouch applies, and the parkour state stays None.
            Assert.True(s.Player.IsCrouching());
            Assert.Equal("None", (string)s.Json("parkour status")["state"]);
        }
    }
}
