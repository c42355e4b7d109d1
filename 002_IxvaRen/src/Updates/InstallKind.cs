namespace IxvaRen.Updates;

/// <summary>
/// How this copy of IxvaRen was installed, which decides how
/// an update reaches it.
/// </summary>
public enum InstallKind
{
    /// <summary>
    /// As the first member, this is the enum's default (0) value.
    /// </summary>
    None,
    Store,
    MacApp,
    AppImage,
    WindowsInstaller,
}
