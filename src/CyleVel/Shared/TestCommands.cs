namespace CyleVel.Shared
{
    // The commands that drive the player or change its skill are for testing, so they follow
    // the game's own rule for cheating: they run only while the console's devcommands are on.
    internal static class TestCommands
    {
        public static bool CheatsAllowed() => Terminal.m_cheat;

        public static string Refusal(string command) =>
            command + " needs the game's cheats: type devcommands in the console first";
    }
}
