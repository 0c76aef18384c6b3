// Stand-in for the Smooth Climbing mod (ashgrove.smoothclimbing): only whether it is climbing or mantling, set by a test.
using BepInEx;

namespace Valheim_Climbing_Mod
{
    [BepInPlugin("ashgrove.smoothclimbing", "Smooth Climbing", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class ClimbingState
    {
        // Set by a test: while true, it is climbing a wall with every player.
        public static bool Climbing;

        public static bool IsClimbing(Player p) => p != null && Climbing;
    }

    public static class ClimbRig
    {
        // Set by a test: while true, it is pulling every player up over a ledge.
        public static bool Mantling;

        public static bool IsMantling(Player p) => p != null && Mantling;
    }
}
