// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData from the package of that name) on non-Windows
// builds. It really encrypts: AES-GCM keyed from the machine name, the scope and the optional entropy, so that data
// protected on another machine, or altered, fails with CryptographicException.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipherText = new byte[userData.Length];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, cipherText, tag);
        return [.. nonce, .. tag, .. cipherText];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not a protected blob.");
        }

        var plainText = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plainText);
        return plainText;
    }

    private static byte[] DeriveKey(byte[]? optionalEntropy, DataProtectionScope scope)
    {
        return SHA256.HashData([.. Encoding.UTF8.GetBytes($"{Environment.MachineName}|{scope}|"), .. optionalEntropy ?? []]);
    }
}
