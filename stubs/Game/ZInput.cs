// Stand-in for the game's ZInput: the buttons, by name (Forward, Backward, Left, Right, Run, Jump, Crouch, ...),
// held, released and pressed by the host between frames. A button that goes down is "down" during the next
// frame only; a press is down and held during the next frame only.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    private sealed class Button
    {
        public bool m_held;
        public int m_downFrame = -1;
        public int m_pressFrame = -1;
    }

    private static readonly Dictionary<string, Button> s_buttons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);

    private static Button Of(string name)
    {
        if (!s_buttons.TryGetValue(name, out var b)) s_buttons[name] = b = new Button();
        return b;
    }

    // The frame the engine runs next (Engine.Frame counts the frame up first).
    private static int NextFrame => Time.frameCount + 1;

    public static void Hold(string button)
    {
        var b = Of(button);
        if (!b.m_held) b.m_downFrame = NextFrame;
        b.m_held = true;
    }

    public static void Release(string button) => Of(button).m_held = false;

    public static void Press(string button) => Of(button).m_pressFrame = NextFrame;

    public static bool GetButton(string name)
        => s_buttons.TryGetValue(name, out var b) && (b.m_held || b.m_pressFrame == Time.frameCount);

    public static bool GetButtonDown(string name)
        => s_buttons.TryGetValue(name, out var b) && (b.m_held && b.m_downFrame == Time.frameCount || b.m_pressFrame == Time.frameCount);

    // Every button up, for a fresh world.
    public static void Reset() => s_buttons.Clear();
}
