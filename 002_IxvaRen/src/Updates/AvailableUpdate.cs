using NetSparkleUpdater;

namespace IxvaRen.Updates;

/// <summary>
/// A check that found an update in the appcast — the item and the version it
/// declares, with the release notes the confirmation window shows.
/// </summary>
public sealed record AvailableUpdate(AppCastItem Item, string Version, string ReleaseNotes);
