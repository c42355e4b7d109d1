namespace IxvaRen;

/// <summary>
/// The constants that name one IxvaRen app — its display name, its keychain
/// service, its environment-variable prefix.
/// </summary>
/// <param name="Name">The title bar, keychain labels and setup wording.</param>
/// <param name="ServiceName">The keychain service name GenericPassword items are filed under.</param>
public sealed record AppIdentity(string Name, string ServiceName)
{
    /// <summary>The hint shown when the saved sign-in no longer works.</summary>
    public string SignInAgainHint { get; init; } = "Choose Edit Account… and sign in again.";

    /// <summary>The environment-variable prefix <see cref="AppMode"/> derives development settings and overrides from.</summary>
    public string EnvironmentPrefix { get; init; } = Name.ToUpperInvariant();
}
