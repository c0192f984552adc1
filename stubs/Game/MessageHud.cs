// Stands in for the game's class MessageHud: the messages shown on screen (top left and centre). What is shown is
// kept in a list the host and tests can read.
using System.Collections.Generic;

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static readonly List<string> s_shown = new List<string>();

    public static void ShowMessage(MessageType type, string text, int amount = 0)
    {
        s_shown.Add(amount > 0 ? text + " x" + amount : text);
    }
}
