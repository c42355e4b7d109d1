using System.Reflection;

namespace IxvaRen;

/// <summary>
/// How a IxvaRen app finds its settings: a shipped build reads them from the
/// executable's assembly metadata, a development build reads the environment
/// first, which can be switched on with <c>--dev</c> or with
/// <c>&lt;PREFIX&gt;_DEVELOPMENT=1</c>.
/// </summary>
public static class AppMode
{
    /// <summary>Whether this launch runs against the local servers in the development settings.</summary>
    public static bool IsDevelopment { get; private set; }

    /// <summary>Reads the switch once, at startup, before anything reads a setting.</summary>
    public static void Initialize(AppIdentity app, string[] args)
    {
        // A null args array is treated as empty. The flag is only ever set, never cleared, so a
        // second call cannot turn development off.
        if ((args ?? Array.Empty<string>()).Contains("--dev") || Environment.GetEnvironmentVariable(Prefix(app) + "DEVELOPMENT") is "1" or "true")
            IsDevelopment = true;
    }

    /// <summary><c>APPUPDATE_BASE_URL</c> for a <c>baseUrl</c> key.</summary>
    public static string EnvironmentName(AppIdentity app, string key) =>
        Prefix(app) + string.Concat(key.Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + c : c.ToString())).ToUpperInvariant();

    /// <summary>
    /// The setting for <paramref name="key"/> in a development build, otherwise
    /// whatever was compiled in. A blank value reads as absent.
    /// </summary>
    public static string? Setting(AppIdentity app, Assembly assembly, string key)
    {
        // Only a development build consults the environment; a shipped build ignores any variable
        // that happens to be set.
        if (IsDevelopment)
            if (Environment.GetEnvironmentVariable(EnvironmentName(app, key)) is { Length: > 0 } value)
                return value;

        // An empty metadata value reads as absent too, so a blank key and a missing key both
        // return null.
        return assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                   .FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } shipped
            ? shipped
            : null;
    }

    /// <summary>
    /// With the default prefix, an app named "Foo" reads FOO_DEVELOPMENT and FOO_BASE_URL.
    /// </summary>
    private static string Prefix(AppIdentity app) => app.EnvironmentPrefix + "_";
}
