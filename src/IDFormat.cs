/*
 * Reduces input to uppercase ASCII letters and digits and formats at most nine of them as
 * dash-separated groups of three.
 */
namespace CysaLix;

/// <summary>ID-Darstellung: nur 0-9 A-Z, Gruppen xxx-xxx-xxx.</summary>
public static class IDFormat
{
    public static string Clean(string value) =>
        new(value.ToUpperInvariant().Where(char.IsLetterOrDigit).Where(ch => ch < 128).ToArray());

    public static string Format(string value)
    {
        string cleaned = Clean(value);
        if (cleaned.Length > 9)
        {
            cleaned = cleaned[..9];
        }
        // Short input keeps partial groups: "abc def g" cleans to seven characters and becomes
        // "ABC-DEF-G".
        return cleaned.Length switch
        {
            <= 3 => cleaned,
            <= 6 => cleaned[..3] + "-" + cleaned[3..],
            _ => $"{cleaned[..3]}-{cleaned[3..6]}-{cleaned[6..]}",
        };
    }
}
