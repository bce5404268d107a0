/*
 * Generates eight-character one-time passwords and converts between their dashed display form and
 * the plain form used for entry. Normalize strips separators only from input shaped like a
 * generated password, so other passwords pass through merely trimmed.
 */
using System.Security.Cryptography;

namespace CysaLix;

public static class OneTimePassword
{
    /// <summary>
    /// Omits I, O, 0 and 1, and with 32 symbols GetInt32 picks each with equal chance.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string Make()
    {
        var chars = new char[8];
        for (int index = 0; index < chars.Length; index += 1)
        {
            chars[index] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return new string(chars);
    }

    public static string Display(string value)
    {
        string cleaned = new(value.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Anything but eight letters or digits is shown exactly as given.
        return cleaned.Length == 8 ? cleaned[..4] + "-" + cleaned[4..] : value;
    }

    /// <summary>Einmal-Passwort eingeben: Bindestriche und Leerzeichen werden ignoriert.</summary>
    public static string Normalize(string value)
    {
        string trimmed = value.Trim();
        string cleaned = new(trimmed.Where(char.IsLetterOrDigit).ToArray());
        bool looksLikeGenerated =
            trimmed.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || char.IsWhiteSpace(ch))
            && cleaned.Length == 8
            && cleaned.All(ch => char.IsDigit(ch) || (char.IsLetter(ch) && char.IsUpper(ch)));
        // " ABCD-EFGH " gives "ABCDEFGH", while "abcd-efgh" fails the uppercase test and comes
        // back trimmed.
        return looksLikeGenerated ? cleaned : trimmed;
    }
}
