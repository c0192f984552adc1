// Stands in for the game's class Chat: the chat window, a Terminal with one instance.
public class Chat : Terminal
{
    public static Chat instance;

    // Whether you are typing into the chat.
    public bool m_hasFocus;

    private void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}
