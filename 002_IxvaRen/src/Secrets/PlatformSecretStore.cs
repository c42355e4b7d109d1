/*
 * Stores named string secrets as one JSON dictionary written through MSAL's cross-platform
 * Storage, with an in-memory store offering the same Get, Set and RemovePrefix behaviour. The
 * persistent store reads the blob once into a cache, and each change edits that cache and rewrites
 * the whole blob under one lock. If persistence can't be verified at construction, storage is
 * rebuilt with the Linux unprotected-file option.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Identity.Client.Extensions.Msal;

namespace IxvaRen.Secrets;

/// <summary>
/// Secret storage backed by MSAL's cross-platform storage: a DPAPI-protected
/// file on Windows, the macOS Keychain, or the Linux Secret Service. Everything
/// this store keeps lives in one blob under one keychain item to keep the
/// number of keychain prompts down.
/// </summary>
public sealed class PlatformSecretStore : ISecretStore
{
    readonly Storage _storage;
    /// <summary>
    /// Null until the first Load; after that it is the only copy read, so data written by another
    /// process later is not seen.
    /// </summary>
    Dictionary<string, string>? _cache;
    readonly AppIdentity _app;
    readonly object _gate = new();

    public PlatformSecretStore(string directory, AppIdentity app)
    {
        _app = app;
        _storage = Create(directory, "secrets.bin", "passwords", unprotected: false);
        try
        {
            // Throws when the store can't round-trip data; the catch below swaps in the
            // unprotected variant instead of failing construction.
            _storage.VerifyPersistence();
        }
        catch (Exception ex)
        {
            // No keyring/keychain service (headless Linux, a locked keychain).
            Trace.WriteLine("Secure storage is not available (" + ex.Message + "); using a user-only file.");
            _storage = Create(directory, "secrets.bin", "passwords", unprotected: true);
        }
    }

    public static StorageCreationProperties Properties(
        string directory, string fileName, string keychainAccount, bool unprotected, AppIdentity app)
    {
        var builder = new StorageCreationPropertiesBuilder(fileName, directory)
            .WithMacKeyChain(app.ServiceName, keychainAccount);
        // Both variants share the file name and macOS keychain account; only the Linux backend
        // changes between keyring and plain file.
        builder = unprotected
            ? builder.WithLinuxUnprotectedFile()
            : builder.WithLinuxKeyring(app.ServiceName + ".secrets", "default",
                app.Name + " " + keychainAccount,
                new KeyValuePair<string, string>("app", app.Name),
                new KeyValuePair<string, string>("kind", keychainAccount));
        return builder.Build();
    }

    Storage Create(string directory, string fileName, string account, bool unprotected)
    {
        Directory.CreateDirectory(directory);
        return Storage.Create(Properties(directory, fileName, account, unprotected, _app));
    }

    public string? Get(string key)
    {
        lock (_gate)
            return Load().GetValueOrDefault(key);
    }

    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            var all = Load();
            // Null and "" both delete the key, so a later Get returns null rather than an empty
            // string.
            if (string.IsNullOrEmpty(value))
                all.Remove(key);
            else
                all[key] = value;
            Write(all);
        }
    }

    public void RemovePrefix(string prefix)
    {
        lock (_gate)
        {
            var all = Load();
            // ToList copies the matching keys first, because removing entries while enumerating
            // Keys would throw.
            foreach (var k in all.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                all.Remove(k);
            Write(all);
        }
    }

    Dictionary<string, string> Load()
    {
        if (_cache is not null) return _cache;
        try
        {
            var data = _storage.ReadData();
            // No stored data yet gives an empty dictionary instead of a parse error, and a JSON
            // null also falls back to empty through the ??.
            _cache = data.Length == 0
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(data) ?? new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // A torn write or a file from another build. Start empty rather than
            // refusing to run.
            _cache = new Dictionary<string, string>();
        }
        return _cache;
    }

    void Write(Dictionary<string, string> all)
    {
        // The cache is replaced before WriteData, so if the write throws, the change still shows
        // in later Gets.
        _cache = all;
        _storage.WriteData(JsonSerializer.SerializeToUtf8Bytes(all));
    }
}

/// <summary>Keeps secrets in memory only.</summary>
public sealed class MemorySecretStore : ISecretStore
{
    readonly Dictionary<string, string> _values = new();

    public string? Get(string key) => _values.GetValueOrDefault(key);

    public void Set(string key, string? value)
    {
        if (string.IsNullOrEmpty(value))
            _values.Remove(key);
        else
            _values[key] = value;
    }

    public void RemovePrefix(string prefix)
    {
        foreach (var k in _values.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            _values.Remove(k);
    }
}
