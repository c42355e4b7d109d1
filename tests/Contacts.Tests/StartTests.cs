using Avalonia.Controls;
using Avalonia.VisualTree;
using Contacts.Services;
using Contacts.ViewModels;
using Contacts.Views;

namespace Contacts.Tests;

public class StartTests
{
    /// <summary>Issue 5: the App's wiring over a fresh folder opens the main window on the local address book.</summary>
    [Fact]
    public Task MainWindowShowsTheLocalBookAndItsCards() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace", "TEL;TYPE=CELL:+44 20 1234"));
        MainWindow window = new();
        MainWindowViewModel vm = new(folder.Store, folder.Factory, new WindowUiServices(window));
        window.DataContext = vm;
        window.Show();
        await vm.StartAsync();

        ListBox sources = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "SourceList");
        ListBox contacts = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "ContactList");
        Assert.Contains(sources.Items.OfType<SourceItem>(), s => s.Kind == SourceKind.Book && s.Account!.IsLocal);
        Assert.Contains(contacts.Items.OfType<ContactRow>(), r => r.Item?.Display == "Ada Lovelace");
        window.Close();
    });
}
