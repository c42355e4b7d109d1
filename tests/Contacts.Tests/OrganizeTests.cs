/*
 * Tests grouping, smart groups, import and export, merging, transfers with undo, my card, search,
 * compact navigation and settings through the main view model on a seeded local account. Each test
 * opens a fresh DataFolder, starts the view model through OpenAsync and answers its dialogs
 * through the ScriptedUi queues; when a queue is empty the first button or the initial text is
 * taken. Results are checked on Sources, Rows and AllContacts. Named finds a contact by its
 * display name and fails unless exactly one matches, so every lookup also checks that no duplicate
 * exists.
 */
using Contacts.Core;
using Contacts.ViewModels;

namespace Contacts.Tests;

/// <summary>Issue 8: groups, smart groups, import and export, merge, copy and move, undo, my card,
/// search and the compact pages, through the main view model on the local account.</summary>
public class OrganizeTests
{
    /// <summary>
    /// Sources and contacts are loaded by StartAsync, so tests query them only after this returns.
    /// </summary>
    private static async Task<(MainWindowViewModel Vm, ScriptedUi Ui)> OpenAsync(DataFolder folder)
    {
        ScriptedUi ui = new();
        MainWindowViewModel vm = folder.Open(ui);
        await vm.StartAsync();
        return (vm, ui);
    }

    /// <summary>
    /// Assert.Single throws on zero matches or on more than one.
    /// </summary>
    private static ContactItem Named(MainWindowViewModel vm, string name) => Assert.Single(vm.AllContacts(), c => c.Display == name);

    [Fact]
    public Task GroupsAndASmartGroupThatReadsThem() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace"), DataFolder.Card("Alan", "Turing"), DataFolder.Card("Grace", "Hopper"));
        var (vm, ui) = await OpenAsync(folder);

        // An empty name makes no group.
        ui.Prompts.Enqueue("  ");
        await vm.NewGroupAsync([Named(vm, "Ada Lovelace")]);
        Assert.DoesNotContain(vm.Sources, s => s.Kind == SourceKind.Group);

        ui.Prompts.Enqueue("Scientists");
        await vm.NewGroupAsync([Named(vm, "Ada Lovelace"), Named(vm, "Alan Turing")]);
        SourceItem group = Assert.Single(vm.Sources, s => s.Kind == SourceKind.Group);
        // Count is the text shown in the list: two members give "2".
        Assert.Equal("2", group.Count);

        await vm.ChangeMembershipAsync(group.Group!, [Named(vm, "Grace Hopper")], join: true);
        // Grace joins (three members), then Ada leaves the first group GroupsFor finds for her,
        // which leaves Alan and Grace.
        await vm.ChangeMembershipAsync(vm.GroupsFor([Named(vm, "Ada Lovelace")])[0], [Named(vm, "Ada Lovelace")], join: false);
        group = Assert.Single(vm.Sources, s => s.Kind == SourceKind.Group);
        vm.SelectedSource = group;
        // Order() sorts the names, so the check does not depend on the list's display order.
        Assert.Equal(["Alan Turing", "Grace Hopper"], vm.Rows.Where(r => r.IsItem).Select(r => r.Item!.Display).Order());

        // A smart group whose rule is membership of that group counts its members live.
        ui.EditSmartGroup = editor =>
        {
            editor.Name = "In Scientists";
            // MatchSummary is recomputed as the field changes: Alan and Grace are the two members,
            // giving "2 cards match.". Returning true accepts the editor.
            editor.Rules[0].Field = SmartRuleEditor.Fields.Single(f => f.Value == SmartField.Group);
            Assert.Equal("2 cards match.", editor.MatchSummary);
            return true;
        };
        await vm.NewSmartGroupCommand.ExecuteAsync(null);
        Assert.Equal("2", Assert.Single(vm.Sources, s => s.Kind == SourceKind.SmartGroup).Count);

        ui.Prompts.Enqueue("Pioneers");
        await vm.RenameGroupAsync(group);
        Assert.Equal("Pioneers", Assert.Single(vm.Sources, s => s.Kind == SourceKind.Group).Title);
        // Deleting the group removes only the group: all three contacts remain, as the next
        // assertion checks.
        await vm.DeleteGroupAsync(Assert.Single(vm.Sources, s => s.Kind == SourceKind.Group));
        Assert.DoesNotContain(vm.Sources, s => s.Kind == SourceKind.Group);
        Assert.Equal(3, vm.AllContacts().Count());
    });

    [Fact]
    public Task ImportSkipsWhatIsNoVCardAndExportWritesTheSelection() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        var (vm, ui) = await OpenAsync(folder);
        // The files are written inside the data folder, so Dispose removes them with it.
        string cards = Path.Combine(folder.Directory, "two.vcf"), notes = Path.Combine(folder.Directory, "notes.txt"), fake = Path.Combine(folder.Directory, "fake.vcf");
        File.WriteAllText(cards, DataFolder.Card("Ada", "Lovelace") + DataFolder.Card("Alan", "Turing"));
        File.WriteAllText(notes, "shopping list");
        File.WriteAllText(fake, "not a card at all");

        // Two cards come from two.vcf; notes.txt and fake.vcf add none and are reported in
        // questions, which the asserts match by text.
        await vm.OpenFilesAsync([cards, notes, fake]);
        Assert.Equal(2, vm.AllContacts().Count());
        Assert.Contains(ui.Asked, q => q.StartsWith("Contacts can't open “notes.txt”"));
        Assert.Contains(ui.Asked, q => q.Contains("\nfake.vcf: "));
        // The same file again adds copies, not replacements.
        await vm.ImportFilesAsync([cards]);
        // Importing the same two cards again gives 2 + 2 = 4.
        Assert.Equal(4, vm.AllContacts().Count());

        // Only Alan is selected, so the export holds his card and none of Ada's.
        await vm.SelectionChangedAsync([vm.AllContacts().First(c => c.Display == "Alan Turing")]);
        await vm.ExportSelectedCommand.ExecuteAsync(null);
        Assert.Contains("FN:Alan Turing", ui.Saved);
        Assert.DoesNotContain("Lovelace", ui.Saved);
    });

    [Fact]
    public Task MergeKeepsEveryValueAndUndoPutsTheCardsBack() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace", "TEL:111"), DataFolder.Card("Ada", "Lovelace", "TEL:222", "EMAIL:ada@example.com"));
        // The ScriptedUi is discarded, so any question asked during the merge is answered with its
        // first button.
        var (vm, _) = await OpenAsync(folder);

        await vm.FindDuplicatesAsync();
        ContactData merged = Assert.Single(vm.AllContacts()).Data;
        // The two Ada cards had phones 111 and 222 and one email; the merged card keeps both
        // phones and the email.
        Assert.Equal(["111", "222"], merged.Phones.Select(p => p.Value).Order());
        Assert.Equal("ada@example.com", Assert.Single(merged.Emails).Value);
        Assert.Equal("Undo Merge Cards", vm.UndoTitle);

        await vm.UndoCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.AllContacts().Count());
        Assert.Equal("Redo Merge Cards", vm.RedoTitle);
        await vm.RedoCommand.ExecuteAsync(null);
        Assert.Single(vm.AllContacts());
    });

    [Fact]
    public Task MoveToAnotherBookAndUndoRestoresTheMovedCard() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace"), DataFolder.Card("Alan", "Turing"), DataFolder.Card("Grace", "Hopper"));
        var (vm, ui) = await OpenAsync(folder);
        AccountViewModel local = Assert.Single(vm.Accounts);
        ui.Prompts.Enqueue("Work");
        await vm.NewBookAsync(local);
        // home is the seeded book and holds all three cards at this point.
        BookViewModel home = local.Books.Single(b => b.Name != "Work"), work = local.Books.Single(b => b.Name == "Work");

        Assert.Contains(work, vm.TransferTargets([Named(vm, "Ada Lovelace")]));
        await vm.TransferAsync([Named(vm, "Ada Lovelace")], work, move: true);
        Assert.Equal("Work", Named(vm, "Ada Lovelace").Book.Name);
        // Moving Ada leaves home with 3 - 1 = 2 cards.
        Assert.Equal(2, home.Contacts.Count);

        await vm.TransferAsync([Named(vm, "Alan Turing")], work, move: false);
        // A copy leaves the original in home, so two cards are now named Alan Turing.
        Assert.Equal(2, vm.AllContacts().Count(c => c.Display == "Alan Turing"));

        // Moved onto a group of the other book, the card lands in the group.
        ui.Prompts.Enqueue("Team");
        await vm.NewGroupAsync(into: work);
        ContactItem team = Assert.Single(work.Groups);
        await vm.TransferAsync([Named(vm, "Grace Hopper")], work, move: true, group: team);
        Assert.Equal("Grace Hopper", Assert.Single(work.Members(Assert.Single(work.Groups))).Display);
        await vm.UndoCommand.ExecuteAsync(null);
        await vm.UndoCommand.ExecuteAsync(null);

        await vm.UndoCommand.ExecuteAsync(null);
        await vm.UndoCommand.ExecuteAsync(null);
        // After four undos the moves and the copy are reversed: Ada and Alan are back in home,
        // Named would fail on a leftover copy of Alan, and Work holds no cards.
        Assert.Equal(home, Named(vm, "Ada Lovelace").Book);
        Assert.Equal(home, Named(vm, "Alan Turing").Book);
        Assert.Empty(work.Contacts);
    });

    [Fact]
    public Task MyCardSearchAndTheCompactPages() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace"), DataFolder.Card("Alan", "Turing"));
        var (vm, ui) = await OpenAsync(folder);

        await vm.GoToMyCardCommand.ExecuteAsync(null);
        Assert.Contains(ui.Asked, q => q.StartsWith("You don't have a card yet"));
        // The first attempt only asks, since there is no card yet; Ada is then made the user's own
        // card.
        vm.MakeMyCard(Named(vm, "Ada Lovelace"));

        vm.SearchText = "turing";
        // Search matches regardless of case: "turing" finds only Alan Turing.
        Assert.Equal("Alan Turing", Assert.Single(vm.Rows, r => r.IsItem).Item!.Display);
        Assert.True(vm.NewSmartGroupFromSearchCommand.CanExecute(null));
        await vm.GoToMyCardCommand.ExecuteAsync(null);
        // Going to my card clears the search, so the me card can be shown and selected.
        Assert.Equal("", vm.SearchText);
        Assert.True(Assert.Single(vm.SelectedContacts).IsMe);

        vm.IsCompact = true;
        // In compact mode one page shows at a time, starting with the list.
        Assert.True(vm.ShowsList && !vm.ShowsNav && !vm.ShowsCardPane);
        vm.ShowCardPage();
        Assert.True(vm.ShowsCardPane && !vm.ShowsList && vm.ShowsBack);
        await vm.BackCommand.ExecuteAsync(null);
        // Two Back presses go from the card page to the list and from the list to the navigation
        // page.
        await vm.BackCommand.ExecuteAsync(null);
        Assert.True(vm.ShowsNav && !vm.ShowsBack);
        Assert.Equal("Groups", vm.BackLabel);
    });

    [Fact]
    public Task SettingsChangeTheListAndAreKept() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace"), DataFolder.Card("Zed", "Adams"));
        var (vm, ui) = await OpenAsync(folder);
        ui.Prompts.Enqueue("Work");
        await vm.NewBookAsync(vm.Accounts[0]);
        vm.SelectedSource = vm.Sources[0];

        SettingsViewModel settings = new(vm);
        // Before the change the list sorts by last name (Adams before Lovelace) and shows first
        // name first.
        Assert.Equal(["Zed Adams", "Ada Lovelace"], vm.Rows.Where(r => r.IsItem).Select(r => r.Item!.Display));
        settings.SortChoice = settings.SortOrders.Single(o => o.Value == SortOrder.FirstName);
        settings.NameChoice = settings.NameOrders.Single(o => o.Value == NameOrder.LastFirst);
        settings.DefaultBook = settings.WritableBooks.Single(b => b.Name == "Work");
        settings.SyncInterval = settings.Intervals.Single(i => i.Minutes == 60);
        // Sorting by first name puts Ada before Zed, and the last-first order shows "Lovelace,
        // Ada".
        Assert.Equal(["Lovelace, Ada", "Adams, Zed"], vm.Rows.Where(r => r.IsItem).Select(r => r.Item!.Display));
        Assert.Equal("Work", vm.DefaultBook()!.Name);

        // A fresh Load reads the file back, so the setters must have saved each change at once.
        AppState saved = folder.Store.Load();
        Assert.Equal((SortOrder.FirstName, NameOrder.LastFirst, 60), (saved.SortOrder, saved.NameOrder, saved.SyncIntervalMinutes));
        // The saved value ends with the chosen book's key.
        Assert.EndsWith(settings.DefaultBook.Key, saved.DefaultBook);
    });
}
