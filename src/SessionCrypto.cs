using System.Security.Cryptography;
using System.Text;

namespace CysaLix;

/// <summary>
/// Der Sitzungsschlüssel zwischen Wirt und Betrachter: ECDH P-256, an das Sitzungskennwort
/// gebunden. Nur wer dasselbe Kennwort kennt, bildet dieselben Prüfwerte und denselben Schlüssel.
/// </summary>
public sealed class SessionCrypto
{
    /// <summary>
    /// AES-GCM nonce length; every sealed message or frame gets a fresh random one.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // SealFrame runs on the capture thread, everything else on the app thread.
    private readonly object _gate = new();
    /// <summary>
    /// Only the host holds _own and _ownPublic, from StartOffer until FinishAnswer.
    /// </summary>
    private ECDiffieHellman? _own;
    private string _ownPublic = "";
    /// <summary>
    /// Only the viewer holds _secret and _transcript, from AcceptOffer until Confirm.
    /// </summary>
    private byte[]? _secret;
    private byte[] _transcript = [];
    private AesGcm? _aes;

    /// <summary>
    /// On the host this turns true in FinishAnswer; on the viewer it stays false after AcceptOffer
    /// until Confirm passes.
    /// </summary>
    public bool Ready
    {
        get { lock (_gate) return _aes != null; }
    }

    /// <summary>Wirt: neuer Schlüssel, dessen öffentlicher Teil als key_offer hinausgeht.</summary>
    public string StartOffer()
    {
        lock (_gate)
        {
            // A new offer drops any earlier key, so Ready stays false until this handshake
            // completes.
            Forget();
            _own = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            _ownPublic = Convert.ToBase64String(_own.ExportSubjectPublicKeyInfo());
            return _ownPublic;
        }
    }

    /// <summary>Wirt: prüft den Nachweis des Betrachters und gibt den eigenen für key_confirm zurück.</summary>
    public string FinishAnswer(string viewerPublic, string viewerMac, string password)
    {
        lock (_gate)
        {
            if (_own == null) throw new SessionException("Kein Schlüsselangebot offen.");
            // A malformed viewer key throws here with the offer left open, so a later answer can
            // still finish it.
            var secret = Agree(_own, viewerPublic);
            // Host key first, then viewer key, on both sides; with any other order the keys and
            // MACs would not match.
            var transcript = Encoding.UTF8.GetBytes(_ownPublic + "|" + viewerPublic);
            var keys = Derive(secret, transcript, password);
            // The host needs the raw secret only for this derivation.
            CryptographicOperations.ZeroMemory(secret);
            // With a different password the HKDF salt differs, so the viewer's MAC cannot match.
            // Forget also drops the offer, so the viewer needs a new one.
            if (!Same(Mac(keys.Viewer, transcript), viewerMac))
            {
                Forget();
                throw new SessionException("Passwort ist falsch.");
            }
            // The private key is used once; a second FinishAnswer throws "Kein Schlüsselangebot
            // offen."
            _own.Dispose();
            _own = null;
            _aes = new AesGcm(keys.Aes, TagSize);
            return Mac(keys.Host, transcript);
        }
    }

    /// <summary>Betrachter: eigener öffentlicher Schlüssel und Nachweis für key_answer.</summary>
    public (string PublicKey, string Mac) AcceptOffer(string hostPublic, string password)
    {
        lock (_gate)
        {
            Forget();
            // The viewer's key pair lives only for this call; only the shared secret is kept for
            // Confirm.
            using var own = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var ownPublic = Convert.ToBase64String(own.ExportSubjectPublicKeyInfo());
            // If the host key is invalid, Forget has already run and nothing from an earlier
            // session remains.
            _secret = Agree(own, hostPublic);
            _transcript = Encoding.UTF8.GetBytes(hostPublic + "|" + ownPublic);
            var keys = Derive(_secret, _transcript, password);
            // No AES key yet: Confirm derives it again from the kept secret and must be given the
            // same password.
            return (ownPublic, Mac(keys.Viewer, _transcript));
        }
    }

    /// <summary>Betrachter: prüft den Nachweis des Wirts; danach steht der Schlüssel.</summary>
    public void Confirm(string mac, string password)
    {
        lock (_gate)
        {
            if (_secret == null) throw new SessionException("Kein Schlüssel ausgehandelt.");
            // If this password differs from the one given to AcceptOffer, the host MAC check below
            // fails.
            var keys = Derive(_secret, _transcript, password);
            if (!Same(Mac(keys.Host, _transcript), mac))
            {
                // After a failure the secret is gone, so calling Confirm again throws "Kein
                // Schlüssel ausgehandelt."
                Forget();
                throw new SessionException("Passwort ist falsch.");
            }
            CryptographicOperations.ZeroMemory(_secret);
            _secret = null;
            _aes = new AesGcm(keys.Aes, TagSize);
        }
    }

    public void Reset()
    {
        lock (_gate) Forget();
    }

    /// <summary>
    /// Data is ciphertext plus tag, e.g. 100 bytes of JSON give 116 bytes before Base64.
    /// </summary>
    public (string Nonce, string Data) SealJson(byte[] json)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var data = new byte[json.Length + TagSize];
        Seal(nonce, json, data);
        return (Convert.ToBase64String(nonce), Convert.ToBase64String(data));
    }

    public string OpenJson(string nonce, string data)
    {
        byte[] nonceBytes, dataBytes;
        try
        {
            nonceBytes = Convert.FromBase64String(nonce);
            dataBytes = Convert.FromBase64String(data);
        }
        catch (FormatException)
        {
            throw new SessionException("Nachricht ist nicht lesbar.");
        }
        // Invalid UTF-8 is not rejected here; only the nonce length and the GCM tag are checked.
        return Encoding.UTF8.GetString(Open(nonceBytes, dataBytes));
    }

    /// <summary>Binary frame: nonce, ciphertext, tag.</summary>
    public byte[] SealFrame(byte[] frame)
    {
        // Layout nonce | ciphertext | tag: a 5-byte frame becomes 12 + 5 + 16 = 33 bytes.
        var result = new byte[NonceSize + frame.Length + TagSize];
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        nonce.CopyTo(result, 0);
        Seal(nonce, frame, result.AsSpan(NonceSize));
        return result;
    }

    public byte[] OpenFrame(byte[] data)
    {
        // 28 bytes is the size of a sealed empty frame; anything shorter cannot hold nonce and
        // tag.
        if (data.Length < NonceSize + TagSize) throw new SessionException("Bild ist nicht lesbar.");
        return Open(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize));
    }

    private void Seal(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plain, Span<byte> output)
    {
        // The lock keeps Reset on the app thread from disposing _aes while the capture thread
        // encrypts.
        lock (_gate)
        {
            if (_aes == null) throw new SessionException("Sitzungsschlüssel fehlt.");
            // The ciphertext has the plain length, and the 16-byte tag fills the rest of output.
            _aes.Encrypt(nonce, plain, output[..plain.Length], output[plain.Length..]);
        }
    }

    /// <summary>Input is ciphertext followed by the tag.</summary>
    private byte[] Open(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> data)
    {
        // These checks keep the slice lengths below from going negative.
        if (nonce.Length != NonceSize || data.Length < TagSize)
            throw new SessionException("Nachricht ist nicht lesbar.");
        var plain = new byte[data.Length - TagSize];
        lock (_gate)
        {
            if (_aes == null) throw new SessionException("Sitzungsschlüssel fehlt.");
            // A wrong key, an altered byte or a swapped nonce all fail the tag check and give the
            // same error as malformed input.
            try { _aes.Decrypt(nonce, data[..plain.Length], data[plain.Length..], plain); }
            catch (CryptographicException) { throw new SessionException("Nachricht ist nicht lesbar."); }
        }
        return plain;
    }

    /// <summary>
    /// Callers hold _gate. This clears both the host and the viewer state, so one instance can take
    /// either role next.
    /// </summary>
    private void Forget()
    {
        _own?.Dispose();
        _own = null;
        _ownPublic = "";
        if (_secret != null) CryptographicOperations.ZeroMemory(_secret);
        _secret = null;
        _transcript = [];
        _aes?.Dispose();
        _aes = null;
    }

    private static byte[] Agree(ECDiffieHellman own, string otherPublic)
    {
        try
        {
            using var other = ECDiffieHellman.Create();
            // Bad Base64, a malformed key or a key on another curve all end as SessionException.
            other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(otherPublic), out _);
            return own.DeriveRawSecretAgreement(other.PublicKey);
        }
        catch (Exception error) when (error is FormatException or CryptographicException or ArgumentException)
        {
            throw new SessionException("Schlüssel der Gegenseite ist ungültig.");
        }
    }

    /// <summary>
    /// HKDF-SHA256 over the shared secret with the password as salt and both public keys as info:
    /// 32 bytes AES key, then the viewer's and the host's MAC keys.
    /// </summary>
    private static (byte[] Aes, byte[] Viewer, byte[] Host) Derive(byte[] secret, byte[] transcript, string password)
    {
        byte[] info = [.. "session key|"u8, .. transcript];
        // 96 bytes = 3 × 32: AES-256 key, viewer MAC key, host MAC key. Because the password is
        // the salt, a wrong password changes all three.
        var okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 96, Encoding.UTF8.GetBytes(password), info);
        return (okm[..32], okm[32..64], okm[64..]);
    }

    private static string Mac(byte[] key, byte[] transcript) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, transcript));

    /// <summary>
    /// Compares the Base64 MACs in constant time; different lengths simply give false.
    /// </summary>
    private static bool Same(string expected, string given) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(given));
}
