using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    // The host's part, as the game and BepInEx would do it: load the plugins through the
    // chainloader, build the world from typed lines, hold the player's buttons and run frames.
    // Lines that are not the host's own go to Claude Tools, like commands typed in the game.
    public sealed class Host
    {
        public const float FrameSeconds = 0.02f;

        public string Root = ".";
        public string Language = "English";
        public int ServerPort, ConnectPort;
        public readonly List<string> Mods = new List<string>();

        // Called after every frame; the program uses it to keep to 50 frames a second, tests
        // leave it empty so frames run as fast as they can.
        public Action Paced;

        public void Start()
        {
            World.Reset();
            Paths.SetRoot(Root);
            // A dedicated server has no player and no screen, only the language; World.Start sets
            // the language with the rest.
            if (ServerPort == 0) World.Start(Language);
            else
            {
                Localization.SetupLanguage(Language);
                ZNet.StartServer(ServerPort);
            }
            if (ConnectPort != 0) ZNet.Connect(ConnectPort);
            var plugins = new List<Assembly> { typeof(ClaudeTools.Plugin).Assembly, typeof(Parkour.Plugin).Assembly };
            plugins.AddRange(Mods.Select(Assembly.LoadFrom));
            Chainloader.Load(plugins.ToArray());
            // The game runs a frame before anything can be typed; the plugins' first Update
            // happens there.
            Frame();
        }

        public void Frame()
        {
            Engine.Frame();
            Paced?.Invoke();
        }

        public void Wait(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / FrameSeconds); i > 0; i--) Frame();
        }

        // Runs one typed line to its end. Gives what a Claude Tools command printed, or null for
        // the host's own lines; quit tells the caller to stop.
        public string Run(string line, out bool quit)
        {
            quit = false;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return null;
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (a[0])
            {
                case "box":
                    World.Box(new Vector3(F(a, 1), F(a, 2), F(a, 3)), new Vector3(F(a, 4), F(a, 5), F(a, 6)),
                        a.Length > 7 ? a[7] : "static_solid", a.Length > 8 ? a[8] : null);
                    return null;
                case "spawn":
                    World.SpawnPlayer(new Vector3(F(a, 1), F(a, 2), F(a, 3)), a.Length > 4 ? F(a, 4) : 0f);
                    return null;
                case "hold":
                    foreach (string key in a.Skip(1)) ZInput.Hold(key);
                    return null;
                case "release":
                    foreach (string key in a.Skip(1)) ZInput.Release(key);
                    return null;
                case "press":
                    foreach (string key in a.Skip(1)) ZInput.Press(key);
                    return null;
                case "devcommands":
                    Terminal.m_cheat = !Terminal.m_cheat;
                    Console.WriteLine("Dev commands: " + Terminal.m_cheat);
                    return null;
                case "wait":
                    Wait(F(a, 1));
                    return null;
                case "quit":
                    quit = true;
                    return null;
            }
            var run = ClaudeTools.Plugin.Execute(line);
            while (!run.Done) Frame();
            return run.Output;
        }

        public string Run(string line) => Run(line, out _);

        // The game closing: every plugin is destroyed, which undoes what it did.
        public void Quit()
        {
            Chainloader.Unload();
            World.Reset();
        }

        static float F(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    }
}
