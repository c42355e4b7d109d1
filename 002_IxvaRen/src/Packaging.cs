using System.Runtime.InteropServices;

namespace IxvaRen;

/// <summary>
/// How this build was packaged — as an MSIX with a package identity, or inside
/// Apple's App Sandbox — so each app can neutralise what its package doesn't offer.
/// </summary>
public static partial class Packaging
{
    /// <summary>Set by Apple's sandbox; absent outside it.</summary>
    public const string SandboxContainerVariable = "APP_SANDBOX_CONTAINER_ID";

    /// <summary>
    /// The Windows error code GetCurrentPackageFullName returns when the process has no package
    /// identity.
    /// </summary>
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>Whether this process runs with a package identity.</summary>
    public static bool IsMsix { get; } = OperatingSystem.IsWindows() && DetectMsix();

    /// <summary>
    /// Whether this process runs in Apple's App Sandbox on macOS.
    /// </summary>
    public static bool IsSandboxed { get; } =
        IsSandbox(OperatingSystem.IsMacOS(),
            Environment.GetEnvironmentVariable(SandboxContainerVariable));

    /// <summary>The container test on its own, separated so it's testable on any machine.</summary>
    public static bool IsSandbox(bool macOS, string? container) =>
        macOS && !string.IsNullOrEmpty(container);

    private static bool DetectMsix()
    {
        // The import is resolved only on the first call, so a system without the entry point
        // throws here rather than at load.
        try
        {
            int length = 0;
            // With a zero length and no buffer, a packaged process reports that the buffer is too
            // small, and anything other than no-package counts as packaged.
            return GetCurrentPackageFullName(ref length, IntPtr.Zero) != AppModelErrorNoPackage;
        }
        catch (EntryPointNotFoundException)
        {
            // An older Windows without the entry point has no package identity.
            return false; // Windows 7
        }
    }

    [LibraryImport("kernel32.dll")]
    private static partial int GetCurrentPackageFullName(ref int packageFullNameLength,
        nint packageFullName);
}
