// Stands in for the game's class Menu: the in-game menu (Esc).
public static class Menu
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}
