/*
 * Copies or moves the selected contacts into another address book, and starts a new blank contact.
 * RelocateAsync splits the selection. Contacts from other books are cloned, checked against the
 * target account and stored one at a time, then deleted from their source when moving. Contacts
 * already in the target are only added to the requested group. A set of target UIDs, grown as
 * cards are stored, keeps every copy's UID unique. Any exception goes to ReportError, and cards
 * that can't be saved are listed afterwards in the status line.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Contacts.Core;
using Contacts.Core.VCard;

namespace Contacts.ViewModels;

/// <summary>The main window view model shared by desktop and mobile.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    // ----------------------------------------------------------------------
    // Adding, copying and moving contacts
    // ----------------------------------------------------------------------

    /// <summary>Copies or moves the selected contacts into another address book, optionally into a
    /// group there.</summary>
    public async Task RelocateAsync(BookViewModel target, ContactItem? group, bool move)
    {
        try
        {
            var made = new List<StoredCard>();
            var skipped = new List<string>();
            // Contacts already in the target book are never copied; they can only join the group
            // further down.
            var outside = SelectedContacts.Where(c => c.Book != target).ToList();
            var inside = SelectedContacts.Where(c => c.Book == target).ToList();

            // UIDs already in the target book.
            var existing = target.Contacts.Concat(target.Groups)
                .Select(c => c.NormalizedUid).ToHashSet();

            foreach (var original in outside)
            {
                // The position counts stored and skipped cards. With 3 to copy, after one stored
                // and one skipped, it shows "3 of 3".
                Status($"{(move ? "Moving" : "Copying")} {made.Count + skipped.Count + 1} of {outside.Count}…",
                    false);
                // Fetch the photo first, so the copy carries it.
                await FetchPhotoIfNeededAsync(original);

                // Prefers the entry in the source book's own contact list with the same href,
                // falling back to the selected item when none matches.
                var linked = original.Book.Contacts.FirstOrDefault(c => c.Stored.Href == original.Stored.Href);
                var (card, data) = ((linked ?? original).Card.Clone(), (linked ?? original).Data.Clone());

                // A card the target account can't save is skipped with its reason, and the rest of
                // the batch carries on.
                var error = target.Account.Account.CheckCanSave(data);
                if (error != null)
                {
                    skipped.Add($"{(linked ?? original).Display}: {error}");
                    continue;
                }

                // A missing or clashing UID gets a fresh one - the original may live on in its
                // other book.
                if (string.IsNullOrWhiteSpace(data.Uid) || existing.Contains(ContactReader.NormalizeUid(data.Uid)))
                {
                    data.Uid = Guid.NewGuid().ToString().ToUpperInvariant();
                    card.SetText("UID", data.Uid);
                }
                // Recording the kept or fresh UID means a later card in the same batch that shares
                // it is given a new one.
                existing.Add(ContactReader.NormalizeUid(data.Uid));
                ContactWriter.Apply(card, data, false);

                made.Add(await PutNewAsync(target, target.Account.Account.NewHref(target.Info, data.Uid),
                    card.Serialize()));

                // The delete runs only after PutNewAsync returns, so a failed store throws to the
                // catch and leaves the original in place.
                if (move)
                    await DeleteStoredAsync((linked ?? original).Book, (linked ?? original).Stored);
            }

            if (group != null)
            {
                // Maps each stored card back to its item in the target list by href; OfType drops
                // any that aren't found there.
                var created = made.Select(s => target.Contacts.FirstOrDefault(c => c.Stored.Href == s.Href))
                    .OfType<ContactItem>().Concat(inside).ToList();
                if (created.Count > 0)
                {
                    // If the group has no match by href among the target's groups, membership is
                    // left unchanged.
                    var members = target.Groups.FirstOrDefault(g => g.Stored.Href == group.Stored.Href);
                    if (members != null)
                        await ChangeMembershipAsync(members, created, true);
                }
            }
            if (skipped.Count > 0)
                Status(Fmt.Count(skipped.Count, "card wasn't", "cards weren't") + " " + (move ? "moved" : "copied") + ": " + string.Join("; ", skipped), true);
        }
        catch (Exception ex) { ReportError(ex); }
    }

    /// <summary>Starts a new contact in a writable address book.</summary>
    public async Task AddContactAsync()
    {
        // Stops if the user won't leave the card being edited.
        if (!await ConfirmLeaveCardAsync()) return;
        var book = DefaultBook();
        if (book == null)
        {
            await _ui.AskAsync("No address book to add to",
                "All your address books are read-only. Add an account, or use Local Contacts.", "OK");
            return;
        }

        SelectedContacts = [];
        Card = new ContactCardViewModel(this, null, book, new ContactData(), true)
        {
            TargetGroup = SelectedSource is { Kind: SourceKind.Group } s && s.Group != null && s.Group.Book == book
                ? s.Group : null
        };
        SelectionRequested?.Invoke([], false);
        if (IsSearching) SearchText = string.Empty;
        NotifySelection();
        NotifyEditingChanged();
        if (IsCompact) Page = CompactPage.Card;
        FocusCardRequested?.Invoke();
    }
}
