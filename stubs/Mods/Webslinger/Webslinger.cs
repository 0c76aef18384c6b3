// Stand-in for Wren's Webslinger mod (com.wren.webslinger): its plugin and the web state a test sets.
using BepInEx;

namespace Webslinger
{
    [BepInPlugin("com.wren.webslinger", "Webslinger", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class Web
    {
        // The web move the local player is on: 0 none, 1 swinging, 2 zipping, 3 crawling,
        // 4 flying off a web.
        public static int State;
        // Time.time of the last web flow; far in the past means none lately.
        public static float FlowAt = -1000f;
    }
}
