/*
 * Removes every whitespace character from a string, keeping the remaining characters in their
 * original order.
 */
using System.Text;

namespace ZaltaVan.App.Service.Licensing;

internal static class StringHelpers
{
    public static string NormalizeBase64(string s)
    {
        // remove whitespace/newlines (can appear in env exports)
        var sb = new StringBuilder(s.Length);
        // For example, "ab c\nd" becomes "abcd".
        foreach (var ch in s.Where(ch => !char.IsWhiteSpace(ch)))
        {
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
