using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Example
{
    // dotnet run --project example -- [--root DIR] [--language NAME] [--server PORT | --connect PORT] [--mod DLL]...
    // Reads lines from standard input and runs the game at 50 frames a second between them.
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new Host();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--root": host.Root = args[i + 1]; break;
                    case "--language": host.Language = args[i + 1]; break;
                    case "--server": host.ServerPort = int.Parse(args[i + 1]); break;
                    case "--connect": host.ConnectPort = int.Parse(args[i + 1]); break;
                    case "--mod": host.Mods.Add(args[i + 1]); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            var clock = Stopwatch.StartNew();
            long last = 0;
            // Each frame waits until 20 ms after the one before, so the game runs at 50 a second;
            // a frame that came late does not make the next ones hurry.
            host.Paced = () =>
            {
                long due = last + (long)(Host.FrameSeconds * 1000);
                long now = clock.ElapsedMilliseconds;
                if (now < due) Thread.Sleep((int)(due - now));
                last = Math.Max(due, now);
            };
            host.Start();

            // Input is read on its own thread so the game keeps running while nothing is typed.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!lines.IsCompleted)
            {
                if (!lines.TryTake(out string line)) { host.Frame(); continue; }
                host.Run(line, out bool quit);
                if (quit) break;
            }
            host.Quit();
            return 0;
        }
    }
}
