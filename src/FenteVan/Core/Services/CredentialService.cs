using System.Security.Cryptography;
using System.Text;
using FenteVan.Core.Models;

namespace FenteVan.Core.Services;

/// <summary>
/// Encrypts and decrypts UNC credentials using Windows DPAPI (LocalMachine scope).
/// This means passwords can only be decrypted on the same physical machine —
/// they survive reboots but not a machine migration. That is intentional.
/// </summary>
public static class CredentialService
{
    // Additional entropy adds a layer against tampering within the same machine.
    // Changing this constant will render all previously-saved credentials undecryptable,
    // so treat it as immutable after first release.
    private static readonly byte[] Entropy = "FenteVan_v1_LocalMachine"u8.ToArray();

    /// <summary>Encrypt a plaintext password for storage.</summary>
    public static byte[] EncryptPassword(string plainText)
    {
        // Both directions must use the same encoding, UTF-8 here and in DecryptPassword, or
        // passwords already saved decode to different text.
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        return ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.LocalMachine);
    }

    /// <summary>Decrypt stored ciphertext back to plaintext.</summary>
    public static string DecryptPassword(byte[] encryptedData)
    {
        // Unprotect throws when the blob was made on another machine, with other entropy, or has
        // been altered. Callers that must not throw use TryDecryptPassword or DecryptFromBase64.
        var plainBytes = ProtectedData.Unprotect(encryptedData, Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>Decrypt stored ciphertext back to plaintext, returning false with an empty
    /// password on failure (wrong machine, corrupted data) rather than throwing, so callers
    /// don't each need their own try/catch.</summary>
    public static bool TryDecryptPassword(byte[] encryptedData, out string password)
    {
        try
        {
            password = DecryptPassword(encryptedData);
            return true;
        }
        catch
        {
            // The empty string is meaningful only together with the false return, so callers must
            // check the result rather than the password.
            password = "";
            return false;
        }
    }

    /// <summary>Set the password on a credential (mutates the object).</summary>
    public static void SetPassword(Credential credential, string plainPassword)
    {
        credential.EncryptedPassword = EncryptPassword(plainPassword);
    }

    /// <summary>Get the plaintext password from a credential.</summary>
    public static string GetPassword(Credential credential)
    {
        return DecryptPassword(credential.EncryptedPassword);
    }

    /// <summary>Encrypt a plaintext string directly (returns Base64 for storage).</summary>
    public static string EncryptToBase64(string plainText) =>
        Convert.ToBase64String(EncryptPassword(plainText));

    /// <summary>Decrypt a base64-encoded DPAPI blob back to plaintext.</summary>
    public static string? DecryptFromBase64(string base64)
    {
        // Null or empty input, malformed Base64 and an undecryptable blob all return null, so null
        // cannot tell "never set" from "unreadable".
        if (string.IsNullOrEmpty(base64)) return null;
        try   { return DecryptPassword(Convert.FromBase64String(base64)); }
        catch { return null; }
    }
}
