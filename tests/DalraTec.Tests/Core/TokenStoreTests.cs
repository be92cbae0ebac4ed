/*
 * Exercises LocalTokenStore against a temporary folder. Tokens are saved under string keys, read
 * back by the same instance and by a fresh one, removed, and checked to be absent from the files
 * in plain text. A second test shows that a file whose bytes were altered reads as null and is
 * then deleted.
 */
using DalraTec.Infrastructure.Security;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Core;

#pragma warning disable CA1416 // LocalTokenStore is marked Windows-only; elsewhere it runs on stubs/ProtectedData.cs.
public class TokenStoreTests
{
    [Fact]
    public async Task Token_store_saves_gets_and_removes_an_encrypted_token()
    {
        using var t = new TempFolder();
        var store = new LocalTokenStore(t.Path);
        await store.SaveTokenAsync("gdt:0101234567", "jwt-abc");
        await store.SaveTokenAsync("gdt:0202", "jwt-xyz");

        Assert.True(await store.HasValidTokenAsync("gdt:0101234567"));
        Assert.Equal("jwt-abc", await store.GetTokenAsync("gdt:0101234567"));
        // A second instance on the same folder still finds the token, so tokens live in the files
        // and not in the first instance's memory.
        Assert.Equal("jwt-xyz", await new LocalTokenStore(t.Path).GetTokenAsync("gdt:0202"));
        // Each file is scanned for the plain prefix shared by both tokens, which would show up if
        // a value were stored unencrypted.
        Assert.All(Directory.GetFiles(t.Path), f => Assert.DoesNotContain("jwt", File.ReadAllText(f)));

        await store.RemoveTokenAsync("gdt:0101234567");
        // Removing a key that was never saved must not throw.
        await store.RemoveTokenAsync("never-saved");
        Assert.False(await store.HasValidTokenAsync("gdt:0101234567"));
        Assert.Null(await store.GetTokenAsync("gdt:0101234567"));
        Assert.Equal("jwt-xyz", await store.GetTokenAsync("gdt:0202"));
    }

    [Fact]
    public async Task Tampered_token_file_reads_as_null_and_is_deleted()
    {
        using var t = new TempFolder();
        var store = new LocalTokenStore(t.Path);
        await store.SaveTokenAsync("k", "secret");
        var file = Assert.Single(Directory.GetFiles(t.Path));
        var bytes = File.ReadAllBytes(file);
        // Flipping the lowest bit of the last byte is enough to make the stored data fail to
        // decrypt.
        bytes[^1] ^= 0x01;
        File.WriteAllBytes(file, bytes);

        Assert.True(await store.HasValidTokenAsync("k")); // only checks that the file exists
        Assert.Null(await store.GetTokenAsync("k"));
        // The failed read removes the damaged file, so a later HasValidTokenAsync for "k" would
        // return false.
        Assert.False(File.Exists(file));
    }
}
