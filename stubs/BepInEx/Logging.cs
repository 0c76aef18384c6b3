// Stand-in for BepInEx's ManualLogSource: prints each log line to the console as BepInEx does.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        // One line such as "[Info   :Parkour] text": the level padded to the width of "Warning".
        private void Write(string level, object data) =>
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
