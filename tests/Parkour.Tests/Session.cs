using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Parkour.Tests
{
    // One run of the example in this process: the plugins loaded as the game loads them, a
    // world built from the example's own lines, and what it printed kept for the test to read.
    public sealed class Session : IDisposable
    {
        public readonly Host Host;
        public readonly string Root;
        readonly StringWriter _printed = new StringWriter();
        readonly TextWriter _console = Console.Out;
        readonly bool _keep;

        public Session(Action<string> before = null, string language = "English", int connect = 0, string root = null)
        {
            _keep = root != null;
            Root = root ?? NewRoot();
            Directory.CreateDirectory(Root);
            // A settings or translations file can be put in place before the start reads it.
            before?.Invoke(Root);
            Console.SetOut(_printed);
            Host = new Host { Root = Root, Language = language, ConnectPort = connect };
            Host.Start();
        }

        public string Printed => _printed.ToString();

        // Runs the example's lines one after another and gives what the last one printed.
        public string Run(string lines)
        {
            string last = null;
            foreach (string line in lines.Split('\n')) last = Host.Run(line) ?? last;
            return last;
        }

        public JObject Json(string lines)
        {
            string output = Run(lines);
            Assert.False(output.StartsWith("error"), output);
            return JObject.Parse(output);
        }

        public Player Player => global::Player.m_localPlayer;

        public void Dispose()
        {
            Host.Quit();
            Console.SetOut(_console);
            if (!_keep) try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        // The example as its own program, for what needs another process: another mod
        // loaded, or a server and a client.
        public static string NewRoot() => Path.Combine(Path.GetTempPath(), "parkour-test-" + Guid.NewGuid().ToString("N"));

        // The player's settings file in a root, as the example's first start writes it.
        public static string Cfg(string root) => Path.Combine(root, "BepInEx", "config", "com.quad.parkour.cfg");

        // Writes settings into the file before a start, as a player would by hand.
        public static Action<string> Settings(params string[] lines) => root =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg(root)));
            File.WriteAllLines(Cfg(root), lines);
        };

        public static Process Start(string args, string root)
        {
            string example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{example}\" --root \"{root}\" {args}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            return Process.Start(start);
        }

        // The built stand-in of another mod, for --mod.
        public static string Mod(string name)
        {
            string repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            return Directory.GetFiles(Path.Combine(repo, "stubs", "Mods", name, "bin"), name + ".dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }
    }
}
