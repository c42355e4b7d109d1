namespace IxvaRen.Updates;

/// <summary>How this copy of the app was
/// installed.</summary>
public enum InstallKind
{
    /// <summary>
    /// None is the default value of the enum.
    /// </summary>
    None,
    Store,
    MacApp,
    MacAppStore,
    AppImage,
}
