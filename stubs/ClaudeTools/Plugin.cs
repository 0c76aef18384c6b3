// Stand-in for the Claude Tools plugin: other mods register commands with it, and it runs typed lines as coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClaudeTools
{
    [BepInPlugin("com.quad.claudetools", "Claude Tools", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }

        // One typed line being run: Done once the command has ended, Output what it gave.
        public sealed class Run
        {
            public bool Done { get; internal set; }
            public string Output { get; internal set; }
        }

        private sealed class Command
        {
            public string Group, Name, Help;
            public Func<string[], Action<JObject>, Action<string>, IEnumerator> Start;
        }

        // Static, as mods register from their own code whenever they find this plugin.
        private static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>();
        // Runs still going, so that unloading can end them instead of leaving the host waiting.
        private readonly List<Run> _running = new List<Run>();

        public static void RegisterCommand(string group, string name, string help, Func<string[], Action<JObject>, Action<string>, IEnumerator> run)
        {
            if (string.IsNullOrEmpty(name) || run == null) throw new ArgumentException("a command needs a name and a body");
            Commands[name] = new Command { Group = group, Name = name, Help = help, Start = run };
        }

        public static void UnregisterAll(string group)
        {
            foreach (string name in Commands.Values.Where(c => c.Group == group).Select(c => c.Name).ToList())
                Commands.Remove(name);
        }

        // The host's call: args[0] names the command; it runs on the frame loop as a coroutine of
        // this plugin, so the host runs frames until the returned Run is Done.
        public static Run Execute(string line)
        {
            var run = new Run();
            string[] args = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0) { Finish(run, "error: no command"); return run; }
            if (Instance == null) { Finish(run, "error: Claude Tools is not loaded"); return run; }

            if (args[0] == "help" && !Commands.ContainsKey("help"))
            {
                var list = new JObject();
                foreach (Command c in Commands.Values.OrderBy(c => c.Name, StringComparer.Ordinal))
                    list[c.Name] = c.Help;
                Finish(run, list.ToString(Formatting.Indented));
                return run;
            }
            if (!Commands.TryGetValue(args[0], out Command command))
            {
                Finish(run, "error: unknown command " + args[0]);
                return run;
            }

            Instance._running.Add(run);
            Instance.StartCoroutine(Instance.Drive(command, args, run));
            return run;
        }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            // The coroutines die with the plugin; their runs end here so nobody waits for ever.
            foreach (Run run in _running.ToList()) Finish(run, "error: Claude Tools was unloaded");
            _running.Clear();
            if (Instance == this) Instance = null;
        }

        // Steps the command itself (and any IEnumerator it yields, to its end first) inside a
        // try, so an exception in the command becomes its "error: ..." output rather than
        // escaping into the frame loop. Anything else it yields (null, WaitForFixedUpdate) is
        // passed on to the engine to wait on.
        private IEnumerator Drive(Command command, string[] args, Run run)
        {
            string output = null;
            Action<JObject> give = json => output = output == null ? json.ToString(Formatting.Indented) : output + "\n" + json.ToString(Formatting.Indented);
            Action<string> fail = text => output = "error: " + text;

            var stack = new Stack<IEnumerator>();
            try { stack.Push(command.Start(args, give, fail)); }
            catch (Exception e) { output = "error: " + e.Message; }

            while (stack.Count > 0 && !run.Done)
            {
                object wait = null;
                bool waiting = false;
                try
                {
                    IEnumerator top = stack.Peek();
                    if (top == null || !top.MoveNext()) { stack.Pop(); (top as IDisposable)?.Dispose(); continue; }
                    if (top.Current is IEnumerator inner) stack.Push(inner);
                    else { wait = top.Current; waiting = true; }
                }
                catch (Exception e)
                {
                    output = "error: " + e.Message;
                    while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
                }
                if (waiting) yield return wait;
            }
            _running.Remove(run);
            Finish(run, output ?? "(no output)");
        }

        private static void Finish(Run run, string output)
        {
            if (run.Done) return;
            run.Output = output;
            run.Done = true;
            Console.WriteLine(output);
        }
    }
}
