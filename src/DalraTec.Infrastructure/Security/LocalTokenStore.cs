/*
 * Keeps string tokens on disk, one file per key, encrypted with Windows DPAPI so that only the
 * current user can decrypt them. Each key maps to a file named from a truncated SHA-256 hash, so
 * the key text never appears in the path. A file that fails to read or decrypt is deleted, and
 * null is returned.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using DalraTec.Domain.Interfaces;

namespace DalraTec.Infrastructure.Security;

/// <summary>
/// Lưu token API credentials trong LocalApplicationData/DalraTec/tokens dưới dạng DPAPI-encrypted
/// </summary>
[SupportedOSPlatform("windows")]
public class LocalTokenStore : ITokenStore
{
    private readonly string _storePath;

    public LocalTokenStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalraTec", "tokens");
        // Creating the folder up front means later writes do not fail on a missing folder; the
        // call does nothing if it already exists.
        Directory.CreateDirectory(_storePath);
    }

    public async Task SaveTokenAsync(string key, string token)
    {
        var encrypted = ProtectData(token);
        // WriteAllBytesAsync replaces any existing file, so saving the same key again overwrites
        // its token.
        await File.WriteAllBytesAsync(GetFilePath(key), encrypted);
    }

    public async Task<string?> GetTokenAsync(string key)
    {
        var filePath = GetFilePath(key);
        if (!File.Exists(filePath)) return null;

        try
        {
            var encrypted = await File.ReadAllBytesAsync(filePath);
            return UnprotectData(encrypted);
        }
        catch
        {
            // Token bị hỏng hoặc không cùng user/machine
            File.Delete(filePath);
            return null;
        }
    }

    public Task RemoveTokenAsync(string key)
    {
        var filePath = GetFilePath(key);
        if (File.Exists(filePath)) File.Delete(filePath);
        return Task.CompletedTask;
    }

    public Task<bool> HasValidTokenAsync(string key)
    {
        // Checks only that the file exists and does not try to decrypt it.
        return Task.FromResult(File.Exists(GetFilePath(key)));
    }

    private string GetFilePath(string key)
    {
        // The hash gives 64 hex characters; keeping the first 16 (8 bytes) yields a fixed-length
        // name whatever characters the key contains.
        var fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16);
        return Path.Combine(_storePath, $"{fileName}.dat");
    }

    private static byte[] ProtectData(string data)
    {
        return ProtectedData.Protect(
            Encoding.UTF8.GetBytes(data),
            null,
            DataProtectionScope.CurrentUser);
    }

    private static string UnprotectData(byte[] encryptedData)
    {
        var decrypted = ProtectedData.Unprotect(
            encryptedData,
            null,
            DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(decrypted);
    }
}
