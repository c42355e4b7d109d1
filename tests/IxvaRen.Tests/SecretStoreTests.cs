/*
 * Checks that PlatformSecretStore keeps values across instances on the same folder. Setting null
 * removes a key, and RemovePrefix drops every key under a prefix while leaving the others.
 */
using IxvaRen.Secrets;
using Xunit;

namespace IxvaRen.Tests;

public sealed class SecretStoreTests
{
    static readonly AppIdentity App = new("IxvaRenTests", "org.example.ixvarentests");

    [Fact]
    public void SecretsOutliveTheStoreAndGoByPrefix()
    {
        var dir = Directory.CreateTempSubdirectory("ixvaren-secrets").FullName;
        var store = new PlatformSecretStore(dir, App);
        store.Set("account-1/password", "pw1");
        store.Set("account-1/token", "token1");
        store.Set("account-2/password", "pw2");
        store.Set("account-2/token", "token2");
        // Setting null deletes the key, so a later Get on any instance returns null.
        store.Set("account-2/token", null);

        var again = new PlatformSecretStore(dir, App);
        Assert.Equal("token1", again.Get("account-1/token"));
        Assert.Null(again.Get("account-2/token"));
        // Prefix match: only the account-1 keys go, and account-2/password stays.
        again.RemovePrefix("account-1/");

        var third = new PlatformSecretStore(dir, App);
        Assert.Null(third.Get("account-1/password"));
        Assert.Null(third.Get("account-1/token"));
        Assert.Equal("pw2", third.Get("account-2/password"));
        // Without a keyring (as on a headless machine) the secrets are in a file only the user reads.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(dir, "secrets.bin")));
        Directory.Delete(dir, true);
    }
}
