// Stand-in for the game's Terminal (the console): only whether its cheats are on (the host's `devcommands`).
public class Terminal
{
    public static bool m_cheat;
}
