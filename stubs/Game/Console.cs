// Stands in for the game's class Console: the game's console window, a Terminal with one instance.
public class Console : Terminal
{
    public static Console instance;

    // Whether the console window is open (the game opens it with F5).
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}
