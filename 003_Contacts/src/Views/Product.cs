/*
 * Exposes one read-only AboutInfo value describing the application to any code that needs product
 * details.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;
using IxvaRen.UI;

namespace Contacts.Views;

/// <summary>
/// Static, so About is built once when the class is first used and shared by every caller.
/// </summary>
internal static class Product
{
    /// <summary>
    /// Arguments are positional, so their order must match AboutInfo's constructor; the avares URI
    /// must name an asset bundled in the Contacts assembly.
    /// </summary>
    public static readonly AboutInfo About = new(
        "Norridor Contacts",
        "Simple, focused contacts for iCloud, Google, Microsoft 365, Exchange and CardDAV",
        "avares://Contacts/Assets/contacts.png",
        "Norridor Contacts talks only to your contacts servers. Passwords are kept in your system's secure storage, and your contacts stay on this computer and your own accounts.");
}
