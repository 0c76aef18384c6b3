// Stand-in for the Climbing skill mod (com.coldharbor.valheim.skills.climbing): just its plugin, found by GUID.
using BepInEx;

namespace Climbing
{
    [BepInPlugin("com.coldharbor.valheim.skills.climbing", "Climbing", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
