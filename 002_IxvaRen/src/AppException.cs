namespace IxvaRen;

/// <summary>
/// A failure an app catches around its input-to-outcome flow — a network call, a
/// file it couldn't read — to show the user a sentence instead of a stack trace.
/// </summary>
public class AppException(string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>The record changed while it was open — edited elsewhere, deleted, or a save lost the race.</summary>
    public bool IsConflict { get; init; }

    /// <summary>The system keeps no usable credential — a fresh install, or the keychain entry is gone.</summary>
    public bool IsAuthentication { get; init; }

    /// <summary>What the failure says the server lost — the record, its one section row, or its whole type.</summary>
    public bool IsNotFound { get; init; }
}
