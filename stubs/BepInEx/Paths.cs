// Stand-in for BepInEx's Paths: where the BepInEx folder and its config folder are.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // Until the host says otherwise, the game folder is the working folder.
        static Paths() => SetRoot(Directory.GetCurrentDirectory());

        // The host's call: root is the game folder that holds BepInEx/.
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(root), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
