// Stand-in for the game's Menu, Minimap, StoreGui and InventoryGui: only whether each is open.
// Nothing opens them here, so each answers from a static flag that a test can set (all closed by
// default).
public class Menu
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Minimap
{
    public static bool s_open;

    public static bool IsOpen() => s_open;
}

public class StoreGui
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class InventoryGui
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}
