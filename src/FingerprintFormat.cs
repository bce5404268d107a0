/*
 * Reduces a string to its lowercase hex digits and shows them as uppercase pairs, so "ab:cd:e"
 * displays as "AB CD E".
 */
namespace CysaLix;

public static class FingerprintFormat
{
    public static string Normalize(string value) =>
        new(value.ToLowerInvariant().Where(Uri.IsHexDigit).ToArray());

    public static string Display(string value)
    {
        string cleaned = Normalize(value);
        var groups = new List<string>();
        // An odd length leaves a single-character last group.
        for (int index = 0; index < cleaned.Length; index += 2)
        {
            groups.Add(cleaned.Substring(index, Math.Min(2, cleaned.Length - index)).ToUpperInvariant());
        }
        return string.Join(" ", groups);
    }
}
