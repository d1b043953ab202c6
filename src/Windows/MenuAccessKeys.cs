using System.Text;

namespace ZalnoNo.Windows;

/// <summary>Helpers for ampersands in menu text, where a single ampersand marks an access key.</summary>
internal static class MenuAccessKeys
{
    /// <summary>Doubles each ampersand so that it is shown literally instead of marking an access key.</summary>
    internal static string Escape(string text) => text.Replace("&", "&&");

    /// <summary>Removes access-key markers and turns a doubled ampersand back into a single one.</summary>
    internal static string Strip(string text)
    {
        var result = new StringBuilder(text.Length);
        for (int index = 0; index < text.Length; index++)
        {
            if (text[index] != '&') { result.Append(text[index]); continue; }
            // A single ampersand, even a trailing one, is dropped. A doubled one keeps one and
            // skips the next, so "A&&B &C" becomes "A&B C".
            if (index + 1 < text.Length && text[index + 1] == '&') { result.Append('&'); index++; }
        }
        return result.ToString();
    }
}
