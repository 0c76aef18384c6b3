using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Parkour.Tests
{
    // Issue 13: the blue bar, the sounds and the camera, the body posed on the edge, and the pose
    // shared with the other players, read from the stand-in's objects.
    public class FeelTests
    {
        // A floor and a long wall on the right to run along, a Wood building piece.
        const string Wall = "box 0 -0.5 0 80 1 80\nbox 3 2.5 20 2 5 30 piece Wood\ndevcommands\nspawn 0 0 6 0";
        // A floor and an edge 2.6 m up; jumping at it while holding forward catches it and hangs.
        const string Edge = "box 0 -0.5 0 80 1 80\nbox -20 1.3 12 10 2.6 2\ndevcommands\nspawn -20 0 10.4 0";
        const string Hang = "hold Forward\npress Jump\nwait 1";

        // Runs a command as the host does, calling each after every frame of it.
        static string During(Session s, string line, Action each)
        {
            var run = ClaudeTools.Plugin.Execute(line);
            while (!run.Done) { s.Host.Frame(); each(); }
            return run.Output;
        }

        static Transform Bone(Player p, string name) => p.GetComponentsInChildren<Transform>().First(t => t.name == name);

        // How far a point is from an edge that runs along x.
        static float FromEdge(Vector3 at, Vector3 edge) => new Vector3(0f, at.y - edge.y, at.z - edge.z).magnitude;

        // Both hands within reach of the edge at z 11, 2.6 m up: the arms of the stand-in's body,
        // stretched full length, end 0.3 m short of the grip the mod aims for.
        static void HandsOnEdge(Player p, Vector3 edge)
        {
            Transform left = Bone(p, "LeftHand"), right = Bone(p, "RightHand");
            Assert.InRange(FromEdge(left.position, edge), 0f, 0.4f);
            Assert.InRange(FromEdge(right.position, edge), 0f, 0.4f);
            Assert.True(left.position.y > Bone(p, "Head").position.y && right.position.y > Bone(p, "Head").position.y);
            Assert.True(right.position.x - left.position.x > 0.3f, "the hands apart along the edge");
            // Nothing the posing does in LateUpdate threw (the engine would log it and go on).
            Assert.Empty(UnityEngine.Engine.Errors);
        }

        // At rest the hands hang at the hips, more than a metre below any edge near by.
        static void HandsAtRest(Player p)
        {
            float feet = p.transform.position.y;
            Assert.InRange(Bone(p, "LeftHand").position.y - feet, 0.85f, 0.95f);
            Assert.InRange(Bone(p, "RightHand").position.y - feet, 0.85f, 0.95f);
        }

        [Fact]
        public void BarCopyAboveTheStaminaBarShowsTheMoveValueAndKicksLeft()
        {
            using (var s = new Session())
            {
                s.Run(Wall);
                var stamina = Hud.instance.m_staminaBar2Root;
                RectTransform copy = null;
                var fills = new List<float>();
                var counts = new HashSet<string>();
                JObject mid = null;
                float fillAtMid = 0f;
                bool shownAtMid = false;
                During(s, "parkour try wallrun", () =>
                {
                    copy ??= (RectTransform)stamina.parent.Find("parkour_bar");
                    if (copy == null) return;
                    // The lagging bar of the copy is off: one fill is left.
                    var fill = copy.GetComponentsInChildren<GuiBar>().Single();
                    Assert.Equal(184f * fill.GetValue(), fill.m_bar.rect.width, 3);
                    fills.Add(fill.GetValue());
                    counts.Add(copy.GetComponentsInChildren<TMP_Text>().Single().text);
                    if (mid != null || fill.GetValue() > 0.8f) return;
                    mid = JObject.Parse(ClaudeTools.Plugin.Execute("parkour status").Output);
                    fillAtMid = fill.GetValue();
                    shownAtMid = copy.GetComponent<Animator>().GetBool("Visible");
                });
                Assert.NotNull(copy);
                Assert.Equal(stamina.anchoredPosition + new Vector2(0f, 26f), copy.anchoredPosition);
                var color = copy.GetComponentsInChildren<GuiBar>().Single().m_bar.GetComponent<Image>().color;
                Assert.Equal(new Color(0.30f, 0.62f, 1.00f), color);
                // The wall run's time left runs down from full, and status reports the same value.
                Assert.InRange(fills[0], 0.97f, 1f);
                Assert.True(fills.Last() < 0.7f, "the fill ran down");
                Assert.Equal("WallRun", (string)mid["state"]);
                Assert.True((bool)mid["bar"]["showing"]);
                Assert.Equal(Math.Round(fillAtMid, 2), (double)mid["bar"]["value"], 2);
                Assert.True(shownAtMid);
                Assert.Contains("2", counts);

                // After a kick the count is the wall jumps left; a second after the last value the
                // bar fades.
                counts.Clear();
                s.Run("spawn 0 0 6 0");
                During(s, "parkour try walljump", () => counts.Add(copy.GetComponentsInChildren<TMP_Text>().Single().text));
                Assert.Contains("1", counts);
                s.Run("wait 1.2");
                Assert.False(copy.GetComponent<Animator>().GetBool("Visible"));
                Assert.False((bool)s.Json("parkour status")["bar"]["showing"]);
            }

            using (var s = new Session(Session.Settings("[1 - Moves]", "ParkourBar = false")))
            {
                s.Run(Wall);
                bool made = false;
                During(s, "parkour try wallrun", () => made |= Hud.instance.m_staminaBar2Root.parent.Find("parkour_bar") != null);
                Assert.False(made);
                Assert.False((bool)s.Json("parkour status")["bar"]["showing"]);
            }
        }

        [Fact]
        public void WallRunStepsSoundTheWoodThroughTheStepRpcAndQuietTheGamesOwn()
        {
            using (var s = new Session())
            {
                s.Run(Wall);
                var played = s.Player.GetComponent<FootStep>().m_played;
                Assert.True((bool)s.Json("parkour try wallrun")["happened"]);
                // Steps on the wall come down on its face, x = 2.
                var wall = played.Where(p => Mathf.Abs(p.point.x - 2f) < 0.01f).ToList();
                Assert.True(wall.Count >= 4, "steps on the wall: " + wall.Count);
                Assert.All(wall, p => Assert.Equal(FootStep.GroundMaterial.Wood, p.material));
                Assert.Equal("footstep_wood_land", wall[0].effect);
                // About three a second.
                for (int i = 2; i < wall.Count; i++) Assert.InRange(wall[i].time - wall[i - 1].time, 0.28f, 0.36f);
                // Nothing else played from the first wall step to the last: the game's own steps,
                // chosen from the floor left behind, are quiet.
                Assert.DoesNotContain(played, p => p.time >= wall[0].time && p.time <= wall.Last().time && p.material != FootStep.GroundMaterial.Wood);
            }

            using (var s = new Session(Session.Settings("[4 - Feel]", "Sounds = false")))
            {
                s.Run(Wall);
                var played = s.Player.GetComponent<FootStep>().m_played;
                Assert.True((bool)s.Json("parkour try wallrun")["happened"]);
                Assert.DoesNotContain(played, p => p.material == FootStep.GroundMaterial.Wood);
                // The game's own steps play on the wall, with the floor's ground.
                Assert.Contains(played, p => p.point.y > 0.5f && p.effect == "footstep_ground_run");
            }
        }

        // Every frame of a wall jump try: the camera's roll (positive with its top toward the wall
        // on the right) and field of view; and whether the jump happened.
        static (List<float> roll, List<float> fov, bool happened) Camera(Session s, string line = "parkour try walljump")
        {
            var roll = new List<float>();
            var fov = new List<float>();
            var cam = UnityEngine.Camera.main;
            string output = During(s, line, () =>
            {
                roll.Add(Vector3.Angle(cam.transform.up, Vector3.up) * Mathf.Sign(cam.transform.up.x));
                fov.Add(cam.fieldOfView);
            });
            return (roll, fov, (bool)JObject.Parse(output)["happened"]);
        }

        [Fact]
        public void CameraLeansOnAWallRunAndWidensAfterAKick()
        {
            using (var s = new Session())
            {
                s.Run(Wall);
                var (roll, fov, happened) = Camera(s);
                Assert.True(happened);
                // Up to 8 degrees, the horizon tipping away from the wall, and back after.
                Assert.InRange(roll.Max(), 7.9f, 8.001f);
                Assert.InRange(roll.Min(), -0.001f, 8f);
                Assert.Equal(0f, roll.Last(), 3);
                // 6 degrees wider at the kick, back to the game's 65 within 0.4 s.
                Assert.InRange(fov.Max(), 70.5f, 71.001f);
                Assert.InRange(fov.Count(f => f > 65.001f) * 0.02f, 0.34f, 0.42f);
                Assert.Equal(65f, fov.Last(), 3);
            }

            using (var s = new Session(Session.Settings("[4 - Feel]", "CameraTilt = false", "FovKick = false")))
            {
                s.Run(Wall);
                var (roll, fov, happened) = Camera(s);
                Assert.True(happened);
                Assert.All(roll, r => Assert.Equal(0f, r, 3));
                Assert.All(fov, f => Assert.Equal(65f, f, 3));
            }

            using (var s = new Session())
            {
                s.Run(Wall);
                Menu.s_visible = true;
                try
                {
                    var (roll, fov, happened) = Camera(s);
                    Assert.True(happened);
                    Assert.All(roll, r => Assert.Equal(0f, r, 3));
                    Assert.All(fov, f => Assert.Equal(65f, f, 3));
                }
                finally { Menu.s_visible = false; }
            }
        }

        [Fact]
        public void CameraLeansTheOtherWayWithTheWallOnTheLeft()
        {
            using var s = new Session();
            s.Run("box 0 -0.5 0 80 1 80\nbox -3 2.5 20 2 5 30\ndevcommands\nspawn 0 0 6 0");
            var (roll, _, happened) = Camera(s, "parkour try wallrun left");
            Assert.True(happened);
            Assert.InRange(roll.Min(), -8.001f, -7.9f);
            Assert.InRange(roll.Max(), -8f, 0.001f);
        }

        [Fact]
        public void HandsGoOnTheEdgeWhileHangingAndBackAfter()
        {
            using var s = new Session();
            s.Run(Edge);
            var p = s.Player;
            HandsAtRest(p);
            s.Run(Hang);
            Assert.Equal("Hang", (string)s.Json("parkour status")["state"]);
            HandsOnEdge(p, new Vector3(-20f, 2.6f, 11f));

            s.Run("release Forward\npress Crouch\nwait 1");
            Assert.Equal("None", (string)s.Json("parkour status")["state"]);
            HandsAtRest(p);
        }

        [Fact]
        public void HangIsSharedOnTheZdoAndPosesAnotherPlayerNearBy()
        {
            using var s = new Session();
            s.Run(Edge + "\n" + Hang);
            var zdo = s.Player.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(11, zdo.GetInt(Share.PoseKey));
            Assert.True(Vector3.Distance(new Vector3(-20f, 2.6f, 11f), zdo.GetVec3(Share.EdgeKey, Vector3.zero)) < 0.01f);
            Assert.Equal(new Vector3(0f, 0f, -1f), zdo.GetVec3(Share.NormalKey, Vector3.zero));
            s.Run("release Forward\npress Crouch\nwait 0.5");
            Assert.Equal(10, zdo.GetInt(Share.PoseKey));

            // Someone else's player (its ZDO owned elsewhere) hanging from the same edge, 4 m along.
            var other = World.SpawnPlayer(new Vector3(-16f, 0.4f, 10.58f), 0f, local: false);
            s.Run("wait 0.2");
            HandsAtRest(other);
            var theirs = other.GetComponent<ZNetView>().GetZDO();
            theirs.Set(Share.EdgeKey, new Vector3(-16f, 2.6f, 11f));
            theirs.Set(Share.NormalKey, new Vector3(0f, 0f, -1f));
            theirs.Set(Share.PoseKey, 11);
            s.Run("wait 0.5");
            HandsOnEdge(other, new Vector3(-16f, 2.6f, 11f));

            // The pose cleared, the hands go back.
            theirs.Set(Share.PoseKey, 10);
            s.Run("wait 0.5");
            HandsAtRest(other);
        }

        [Fact]
        public void AnotherPlayersPoseIsLeftAloneWhenItCannotBeTrusted()
        {
            using var s = new Session();
            s.Run("box 0 -0.5 0 200 1 200\nspawn 0 0 0");
            Player Other(float x, int pose, bool normal = true, float edgeAway = 0.42f, float z = 0f)
            {
                var p = World.SpawnPlayer(new Vector3(x, 0.4f, z), 0f, local: false);
                var zdo = p.GetComponent<ZNetView>().GetZDO();
                zdo.Set(Share.EdgeKey, new Vector3(x, 2.6f, z + edgeAway));
                if (normal) zdo.Set(Share.NormalKey, new Vector3(0f, 0f, -1f));
                zdo.Set(Share.PoseKey, pose);
                return p;
            }
            var others = new[]
            {
                Other(3f, 21),                 // a hang of another version
                Other(6f, 11, normal: false),  // no edge normal
                Other(9f, 11, edgeAway: 3.5f), // more than 3 m from the edge it reports
                Other(0f, 11, z: 45f),         // further than 40 m
            };
            s.Run("wait 0.5");
            Assert.All(others, HandsAtRest);
        }

        [Fact]
        public void StepsTakeTheWallsOwnMaterial()
        {
            using var s = new Session();
            // A Stone piece on the right, a plain solid wall (no building piece) on the left.
            s.Run("box 0 -0.5 0 80 1 80\nbox 3 2.5 20 2 5 30 piece Stone\nbox -3 2.5 20 2 5 30\ndevcommands\nspawn 0 0 6 0");
            var played = s.Player.GetComponent<FootStep>().m_played;
            Assert.True((bool)s.Json("parkour try wallrun")["happened"]);
            var right = played.Where(p => Mathf.Abs(p.point.x - 2f) < 0.01f).ToList();
            Assert.NotEmpty(right);
            Assert.All(right, p => Assert.Equal(FootStep.GroundMaterial.Stone, p.material));

            s.Run("spawn 0 0 6 0");
            played = s.Player.GetComponent<FootStep>().m_played;
            Assert.True((bool)s.Json("parkour try wallrun left")["happened"]);
            var left = played.Where(p => Mathf.Abs(p.point.x + 2f) < 0.01f).ToList();
            Assert.NotEmpty(left);
            Assert.All(left, p => Assert.Equal("footstep_ground_run", p.effect.Replace("_land", "_run")));
        }
    }
}
