// Stands in for the game's class TextInput: the game's text entry box (e.g. naming a sign or a portal).
public static class TextInput
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}
