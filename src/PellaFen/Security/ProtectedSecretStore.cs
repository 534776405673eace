/*
 * Stores a UTF-8 secret in a file encrypted with Windows DPAPI, and reads it back. The
 * LocalMachine scope is used with no extra entropy, so the file decrypts only on the machine that
 * wrote it, for any account on that machine.
 */
using System.Security.Cryptography;
using System.Text;

namespace PellaFen.Security;

internal static class ProtectedSecretStore
{
    public static string LoadSecret(string path)
    {
        var encrypted = File.ReadAllBytes(path);
        var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plain);
    }

    public static void SaveSecret(string path, string secret)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var plain = Encoding.UTF8.GetBytes(secret);
        var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(fullPath, encrypted);
    }
}
