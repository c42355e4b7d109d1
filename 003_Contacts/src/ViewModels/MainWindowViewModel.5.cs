using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;
using Contacts.Core.VCard;
using IxvaRen.UI;

namespace Contacts.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>A count written with the current culture's group separators,
    /// or empty when there is none.</summary>
    internal static string FormatCount(int n)
    {
        // Zero gives an empty string rather than "0", so an empty group or book shows no count at
        // all; 1234567 shows as "1,234,567" under en-US and "1.234.567" under de-DE.
        if (n != 0)
            return n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        return string.Empty;
    }

    /// <summary>A card's versioned content: the href it is stored at, its ETag
    /// as the book returned it, and its vCard.</summary>
    private sealed record CardState(string Href, string? ETag, string Vcf);

    /// <summary>One person's change in an undo step: from BEFORE to AFTER, with
    /// the key of the book it belongs to.</summary>
    private sealed class CardChange
    {
        /// <summary>
        /// The book key is fixed at creation.
        /// </summary>
        public CardChange(string bookKey, CardState? before, CardState? after)
        {
            BookKey = bookKey; Before = before; After = after;
        }
        public string BookKey { get; }
        /// <summary>
        /// Before and After stay settable so a step can be amended after it is recorded; a null
        /// Before means the card did not exist, a null After that it was removed.
        /// </summary>
        public CardState? Before { get; set; }
        public CardState? After { get; set; }
    }

    /// <summary>One editing action, recorded whole across however many people
    /// it touched, with its name.</summary>
    private sealed record UndoStep(string Name, List<CardChange> Changes);
}
