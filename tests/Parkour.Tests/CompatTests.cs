using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// A mod loaded with --mod stays loaded in the test process, and Compat finds Smooth Climbing by
// type name in every loaded assembly: these tests run after all the others, Smooth Climbing last.
[assembly: TestCollectionOrderer("Parkour.Tests.OtherModsLast", "Parkour.Tests")]

namespace Parkour.Tests
{
    public class OtherModsLast : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName == CompatTests.Collection ? 1 : 0);

        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name.StartsWith("SmoothClimbing") ? 1 : 0);
    }

    // Issue 14: Parkour beside the other mods' stand-ins.
    [Collection(Collection)]
    [TestCaseOrderer("Parkour.Tests.OtherModsLast", "Parkour.Tests")]
    public class CompatTests
    {
        public const string Collection = "Other mods (last)";

        // As in the example's course: a wall to run along, a wall to climb, a block with an edge to hang from.
        const string Course = "box 0 -0.5 0 80 1 80\nbox 3 2.5 20 2 5 30\nbox -10 2.25 12 6 4.5 2\nbox -20 1.3 12 10 2.6 2\ndevcommands";
        const string AtWall = "spawn 0 0 6 0", AtClimb = "spawn -10 0 6 0", AtEdge = "spawn -20 0 10.4 0";

        // The example with another mod beside Parkour, as with --mod: Session starts it without
        // one, so it is started again with the mod.
        static Session With(string mod, Action<string> before = null)
        {
            var s = new Session(before);
            s.Host.Quit();
            s.Host.Mods.Add(Session.Mod(mod));
            s.Host.Start();
            s.Run(Course);
            return s;
        }

        // The mods' state is public static, set here by name in the loaded stand-in.
        static void Set(string type, string field, object value) => AccessTools.Field(AccessTools.TypeByName(type), field).SetValue(null, value);

        [Fact]
        public void ClimbingAndJustVaultAreFoundAndNamed()
        {
            using (var s = With("Climbing"))
            {
                Assert.Equal("Climbing: no overlap; ", (string)s.Json(AtWall + "\nwait 0.1\nparkour status")["otherMods"]);
                Assert.Contains("[Info   :Parkour] Climbing (the skill) is installed: no overlap with Parkour.", s.Printed);
            }
            // Just Vault's key vaults up from a ledge when Parkour's PullUp is off: the hang hint says so.
            using (var s = With("JustVault", Session.Settings("[1 - Moves]", "PullUp = false")))
            {
                Assert.True((bool)s.Json(AtEdge + "\nparkour try ledge")["happened"]);
                Assert.Equal("Just Vault: taking turns; ", (string)s.Json("parkour status")["otherMods"]);
                Assert.Contains("[Info   :Parkour] Just Vault is installed: the two take turns", s.Printed);
                Assert.Contains("[TopLeft] Hanging: Just Vault's key vaults up from here (turn Parkour's PullUp setting off to vault)", s.Printed);
            }
        }

        [Fact]
        public void WebslingerMovingThePlayerKeepsMovesOff()
        {
            using var s = With("Webslinger");
            try
            {
                // Swinging, zipping or crawling: no move at all.
                foreach (int state in new[] { 1, 3 })
                {
                    Set("Webslinger.Web", "State", state);
                    var run = s.Json(AtWall + "\nparkour try wallrun");
                    Assert.False((bool)run["happened"]);
                    Assert.Equal("Webslinger is moving the player", (string)run["lastRefusal"]);
                }
                Assert.Contains("[Info   :Parkour] Wren's Webslinger is installed", s.Printed);

                // Flying off a web: no wall run, no ledge grab, no automatic roll on landing.
                Set("Webslinger.Web", "State", 4);
                const string flying = "flying off a web (Webslinger's wall crawl takes walls)";
                Assert.Equal(flying, (string)s.Json(AtWall + "\nparkour try wallrun")["lastRefusal"]);
                var ledge = s.Json(AtEdge + "\nparkour try ledge");
                Assert.False((bool)ledge["happened"]);
                Assert.Equal(flying, (string)ledge["lastRefusal"]);
                var roll = s.Json("spawn 10 0 0 0\nparkour skill 60\nparkour try roll height=9 auto");
                Assert.True((bool)roll["autoUnlocked"]);
                Assert.False((bool)roll["rolled"]);
            }
            finally { Set("Webslinger.Web", "State", 0); }
        }

        [Fact]
        public void DungeonsForbiddingStopsMovesButNotASlide()
        {
            using var s = With("Dungeons");
            try
            {
                Set("Dungeons.Api", "Everywhere", true);
                var run = s.Json(AtWall + "\nparkour try wallrun");
                Assert.False((bool)run["happened"]);
                Assert.Equal("a dungeon forbids it", (string)run["lastRefusal"]);
                Assert.Contains("[TopLeft] Parkour is not allowed here", s.Printed);
                Assert.Contains("[Info   :Parkour] Wren's Dungeons is installed", s.Printed);
                var slide = s.Json("spawn 10 0 0 0\nparkour try slide");
                Assert.True((bool)slide["slid"]);
                Assert.NotEqual("a dungeon forbids it", (string)slide["moves"][0]["ended"]);

                // A wall run into a dungeon ends there.
                Set("Dungeons.Api", "Everywhere", false);
                ((IList)AccessTools.Field(AccessTools.TypeByName("Dungeons.Api"), "Forbidden").GetValue(null)).Add(new Bounds(new Vector3(0f, 0f, 38f), new Vector3(20f, 20f, 48f)));
                run = s.Json(AtWall + "\nparkour try wallrun");
                Assert.True((bool)run["happened"]);
                Assert.Equal("a dungeon forbids it", (string)run["moves"][0]["ended"]);
            }
            finally
            {
                Set("Dungeons.Api", "Everywhere", false);
                ((IList)AccessTools.Field(AccessTools.TypeByName("Dungeons.Api"), "Forbidden").GetValue(null)).Clear();
            }
        }

        // Last of all: Smooth Climbing stays found in every later session of this process.
        [Fact]
        public void SmoothClimbingTakesClimbAndLedgeAndBusyKeepsMovesOff()
        {
            using var s = With("SmoothClimbing");
            try
            {
                Assert.False((bool)s.Json(AtClimb + "\nparkour try climb")["happened"]);
                Assert.False((bool)s.Json(AtEdge + "\nparkour try ledge")["happened"]);
                Assert.StartsWith("Smooth Climbing: wall climb and ledge grab off; ", (string)s.Json("parkour status")["otherMods"]);
                Assert.Contains("[Info   :Parkour] Smooth Climbing is installed", s.Printed);

                const string busy = "Smooth Climbing is climbing";
                Set("Valheim_Climbing_Mod.ClimbingState", "Climbing", true);
                var run = s.Json(AtWall + "\nparkour try wallrun");
                Assert.False((bool)run["happened"]);
                Assert.Equal(busy, (string)run["lastRefusal"]);
                Set("Valheim_Climbing_Mod.ClimbingState", "Climbing", false);
                // Its mantle, or its flag in the player's ZDO, keeps the moves off too, and 1.5 s after.
                Set("Valheim_Climbing_Mod.ClimbRig", "Mantling", true);
                Assert.Equal(busy, (string)s.Json("wait 1.6\nparkour status")["canMove"]);
                Set("Valheim_Climbing_Mod.ClimbRig", "Mantling", false);
                var zdo = s.Player.GetComponent<ZNetView>().GetZDO();
                zdo.Set("IsClimbing".GetStableHashCode(), true);
                Assert.Equal(busy, (string)s.Json("wait 1.6\nparkour status")["canMove"]);
                zdo.Set("IsClimbing".GetStableHashCode(), false);
                Assert.Equal(busy, (string)s.Json("wait 1.4\nparkour status")["canMove"]);
                Assert.Equal("yes", (string)s.Json("wait 0.2\nparkour status")["canMove"]);
                Assert.True((bool)s.Json(AtWall + "\nparkour try wallrun")["happened"]);
            }
            finally
            {
                Set("Valheim_Climbing_Mod.ClimbingState", "Climbing", false);
                Set("Valheim_Climbing_Mod.ClimbRig", "Mantling", false);
            }
        }
    }
}
