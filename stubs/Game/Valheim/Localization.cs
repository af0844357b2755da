// Stand-in for Valheim's Localization: replaces $tokens in a text with their words (the use key);
// a token it does not know stays as it is.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E"
    };

    public string Localize(string text)
        => Regex.Replace(text, @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}
