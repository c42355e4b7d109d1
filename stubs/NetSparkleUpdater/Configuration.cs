// Stand-in for the NetSparkleUpdater package, which the package feed here does not serve:
// the configuration, interfaces and enums IxvaRen's Updates/*.cs use, and the version order.
namespace NetSparkleUpdater.Enums
{
    public enum UpdateStatus { UpdateAvailable, UpdateNotAvailable, UserSkipped, CouldNotDetermine }
    public enum SecurityMode { Unsafe = 1, UseIfPossible = 2, Strict = 3, OnlyVerifySoftwareDownloads = 4 }
    public enum ValidationResult { Valid = 1, Invalid = 2, Unchecked = 3 }
}

namespace NetSparkleUpdater.Interfaces
{
    public interface IAssemblyAccessor
    {
        string AssemblyCompany { get; }
        string AssemblyCopyright { get; }
        string AssemblyDescription { get; }
        string AssemblyTitle { get; }
        string AssemblyProduct { get; }
        string AssemblyVersion { get; }
    }

    /// <summary>NetSparkle's own windows; the stand-in has none.</summary>
    public interface IUIFactory;

    public interface ISignatureVerifier
    {
        Enums.ValidationResult VerifySignatureOfFile(string signature, string binaryPath);
    }
}

namespace NetSparkleUpdater.Configurations
{
    using NetSparkleUpdater.Interfaces;

    /// <summary>What the updater knows of the installed app and the user's choices.</summary>
    public abstract class Configuration(IAssemblyAccessor assemblyAccessor)
    {
        public IAssemblyAccessor AssemblyAccessor { get; } = assemblyAccessor;
        public string InstalledVersion => AssemblyAccessor.AssemblyVersion;
        public string? LastVersionSkipped { get; protected set; }
        public DateTime LastCheckTime { get; protected set; }
        public DateTime LastProfileUpdate { get; protected set; }

        public virtual void TouchProfileTime() => LastProfileUpdate = DateTime.Now;
        public virtual void TouchCheckTime() => LastCheckTime = DateTime.Now;
        public virtual void SetVersionToSkip(string version) => LastVersionSkipped = version;
        public abstract void Reload();
    }
}

namespace NetSparkleUpdater.AppCastHandlers
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// A version compared field by field as numbers; a release ranks above its prerelease
    /// ("1.0.0" above "1.0.0-beta"), and prerelease tags compare with their numbers padded.
    /// </summary>
    public sealed class SemVerLike(string version, string suffix) : IComparable<SemVerLike>
    {
        public string Version { get; } = version;
        public string AllSuffixes { get; } = suffix;

        public static SemVerLike Parse(string? input)
        {
            input = (input ?? "").Trim();
            var cut = input.IndexOfAny(['-', '+']);
            return cut < 0 ? new(input, "") : new(input[..cut], input[cut..]);
        }

        public int CompareTo(SemVerLike? other)
        {
            if (other == null) return 1;
            var a = Version.Split('.');
            var b = other.Version.Split('.');
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                var order = string.CompareOrdinal(Pad(i < a.Length ? a[i] : "0"), Pad(i < b.Length ? b[i] : "0"));
                if (order != 0) return Math.Sign(order);
            }
            if (AllSuffixes.Length == 0 || other.AllSuffixes.Length == 0)
                return other.AllSuffixes.Length.CompareTo(0) - AllSuffixes.Length.CompareTo(0);
            return Math.Sign(string.CompareOrdinal(Pad(AllSuffixes), Pad(other.AllSuffixes)));
        }

        private static string Pad(string text) => Regex.Replace(text, @"\d+", m => m.Value.PadLeft(10, '0'));
    }
}
