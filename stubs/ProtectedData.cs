// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
// Windows. Compiled on other systems only. The key is a random 256-bit file in the user's own
// profile (owner-only permissions); data is sealed with AES-GCM and the optional entropy is bound
// as associated data, so another user's key, other entropy or changed bytes fail to unprotect.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[userData.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(LoadKey(), TagSize))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Protected data is too short.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadKey()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dalratec");
        var path = Path.Combine(dir, "protect.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var fs = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
            fs.Write(key);
        return key;
    }
}
