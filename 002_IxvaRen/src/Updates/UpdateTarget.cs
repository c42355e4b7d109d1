namespace IxvaRen.Updates;

/// <summary>
/// Where an update comes from — the appcast URL for this build — together with
/// the kind of installation and the runtime identifier it needs.
/// </summary>
public sealed record UpdateTarget(InstallKind Kind, string Runtime, string AppcastUrl);
