// Stands in for the game's class Localization: turns $tokens in a text into the words of the chosen language.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ??= new Localization();

    // Token (without the $) to its words; a token with none shows as [token], as the game shows it.
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        StringBuilder sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(i + 1, end - i - 1);
            if (token.Length == 0) sb.Append('$');
            else sb.Append(m_translations.TryGetValue(token, out string words) ? words : "[" + token + "]");
            i = end > i + 1 ? end : i + 1;
        }
        return sb.ToString();
    }
}
