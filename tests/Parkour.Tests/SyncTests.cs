/*
 * Checks that the Strengths and Stamina settings follow a server's while the client is connected
 * to one. Server starts a dedicated server in a separate process, with its own root and settings
 * file, on a free loopback port. The first test steps the client Session until status reports
 * fromServer, checks the server's values, then ends the server and checks that the client's own
 * values are back and were never written to its file. The second test uses ServerSettings
 * directly: a narrower range clamps the server's value, an entry that was not added keeps its own,
 * and Dispose restores the client's value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using CyleVel.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Parkour.Tests
{
    // Issue 7: the Strengths and Stamina settings follow a server's while connected to one.
    public class SyncTests
    {
        // A dedicated server of the example in its own process, its settings written first.
        sealed class Server : IDisposable
        {
            public readonly int Port;
            readonly string _root = Session.NewRoot();
            readonly Process _process;

            public Server()
            {
                // Binding port 0 lets the system pick a free port; stopping the listener releases
                // it so the server can take it.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                // Settings returns an action that writes these lines into a settings file under
                // the given root; the server's values differ from the client defaults so the test
                // can see which ones apply.
                Session.Settings("[1 - Moves]", "ParkourBar = false", "[2 - Strengths]", "WallRunSeconds = 3.5",
                    "[3 - Stamina]", "SkillCutPercent = 10")(_root);
                _process = Session.Start("--server " + Port, _root);
                // Reading the redirected output asynchronously, into an empty handler, keeps the
                // pipe drained so the server cannot block on a full buffer.
                _process.OutputDataReceived += (o, e) => { };
                _process.BeginOutputReadLine();
            }

            public void End()
            {
                // Asks for a clean quit over stdin, so the client sees a real disconnect, and
                // fails if the process has not exited within 10 s.
                _process.StandardInput.WriteLine("quit");
                Assert.True(_process.WaitForExit(10000), "the server did not end");
            }

            public void Dispose()
            {
                // Kills the whole process tree only if the process is still running; the root is
                // removed even if the kill throws, and a failed delete is ignored.
                try { if (!_process.HasExited) _process.Kill(true); }
                finally
                {
                    _process.Dispose();
                    try { Directory.Delete(_root, true); } catch (IOException) { }
                }
            }
        }

        // Runs frames until done says so, for at most 20 s of real time.
        static void Until(Action frame, Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 20)
            {
                frame();
                // The short sleep gives the server process time to run between client frames.
                System.Threading.Thread.Sleep(2);
            }
            // done is checked again so that running out of the 20 s fails the test.
            Assert.True(done(), "timed out");
        }

        static JToken Settings(Session s) => s.Json("parkour status")["settings"];

        /// <summary>
        /// Reads the raw file rather than the live entry, taking the first line for key, trimmed.
        /// </summary>
        static string Value(string cfg, string key) => Regex.Match(File.ReadAllText(cfg), "^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();

        [Fact]
        public void ClientTakesTheServersStrengthsAndStaminaAndGetsItsOwnBackWhenTheServerEnds()
        {
            using var server = new Server();
            using var s = new Session(connect: server.Port);
            s.Run("box 0 -0.5 0 10 1 10\nspawn 0 0 0");
            Until(s.Host.Frame, () => (bool)Settings(s)["fromServer"]);
            var settings = Settings(s);
            Assert.Equal("3.5-4", (string)settings["wallRunSeconds"]);
            Assert.EndsWith("skill cut 10%", (string)settings["stamina"]);
            // The bar stays on although the server turned it off: ParkourBar sits in Moves, which
            // does not follow the server.
            Assert.True((bool)settings["bar"]);
            Assert.Contains("[Info   :Parkour] Took ", s.Printed);

            server.End();
            Until(s.Host.Frame, () => !(bool)Settings(s)["fromServer"]);
            settings = Settings(s);
            Assert.Equal("2-4", (string)settings["wallRunSeconds"]);
            Assert.EndsWith("skill cut 33%", (string)settings["stamina"]);
            Assert.Contains("[Info   :Parkour] Off the server: your own settings are back", s.Printed);
            // The file still holds 2 and 33, so the server's values were never saved to it.
            Assert.Equal("2", Value(Session.Cfg(s.Root), "WallRunSeconds"));
            Assert.Equal("33", Value(Session.Cfg(s.Root), "SkillCutPercent"));
        }

        // A ServerSettings of the test's own, with a narrower range than the server's and an
        // entry it does not add, against the same server.
        [Fact]
        public void ServersValuesAreClampedOnlyAddedEntriesTakeThemAndDisposeGivesTheOwnBack()
        {
            string root = Session.NewRoot();
            using var server = new Server();
            // World is reset before and after, so this test's own connection does not carry over
            // into other tests.
            World.Reset();
            try
            {
                var config = new ConfigFile(Path.Combine(root, "own.cfg"), true);
                var synced = new ServerSettings(Plugin.Guid, config, new ManualLogSource("Sync test"));
                // The server sends 3.5, but this entry's range ends at 3, so it takes 3.
                var wallRun = synced.Add(config.Bind("2 - Strengths", "WallRunSeconds", 2f, new ConfigDescription("", new AcceptableValueRange<float>(0.3f, 3f))));
                // Bound but never added to synced, so it keeps 33 whatever the server sends.
                var cut = config.Bind("3 - Stamina", "SkillCutPercent", 33f);
                ZNet.Connect(server.Port);
                // The engine and synced both need a step on every frame until the server's values
                // have arrived.
                Until(() => { UnityEngine.Engine.Frame(); synced.Update(); }, () => synced.FromServer);
                Assert.Equal(3f, wallRun.Value);
                Assert.Equal(33f, cut.Value);
                Assert.Equal("2", Value(config.ConfigFilePath, "WallRunSeconds"));

                synced.Dispose();
                Assert.False(synced.FromServer);
                Assert.Equal(2f, wallRun.Value);
                Assert.Equal("2", Value(config.ConfigFilePath, "WallRunSeconds"));
            }
            finally
            {
                World.Reset();
                Directory.Delete(root, true);
            }
        }
    }
}
