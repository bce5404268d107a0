using System.Security.Cryptography;

namespace CysaLix;

/// <summary>
/// Password proofs for the relay and the LAN portal: PBKDF2-HMAC-SHA256 over the password with a
/// Base64 salt. Both calls are slow on purpose; callers run them off the UI thread.
/// </summary>
public static class PasswordVerifier
{
    public const int Rounds = 600_000;

    /// <summary>The proof for a challenge as Base64; null for a bad salt or rounds below 1.</summary>
    public static string? Answer(string password, int rounds, string salt)
    {
        if (rounds < 1) return null;
        byte[] saltBytes;
        try { saltBytes = Convert.FromBase64String(salt); }
        catch (FormatException) { return null; }
        if (saltBytes.Length == 0) return null;
        return Convert.ToBase64String(
            Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, rounds, HashAlgorithmName.SHA256, 32));
    }

    /// <summary>
    /// "pbkdf2-sha256$rounds$salt$proof": the relay sends rounds and salt as its auth_challenge
    /// and compares the viewer's answer with the proof.
    /// </summary>
    public static string? Make(string password)
    {
        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var proof = Answer(password, Rounds, salt);
        return proof == null ? null : $"pbkdf2-sha256${Rounds}${salt}${proof}";
    }
}
