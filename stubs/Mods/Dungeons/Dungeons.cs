// Stand-in for Wren's Dungeons mod: its plugin and Api.BlocksParkour, answering from boxes a test sets.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Dungeons
{
    [BepInPlugin("com.wren.dungeons", "Dungeons", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class Api
    {
        // Set by a test: parkour is forbidden everywhere, or inside any of these boxes.
        public static bool Everywhere;
        public static readonly List<Bounds> Forbidden = new List<Bounds>();

        public static bool BlocksParkour(Vector3 at)
        {
            if (Everywhere) return true;
            foreach (Bounds box in Forbidden)
                if (box.Contains(at)) return true;
            return false;
        }
    }
}
