/*
 * Builds the real MainWindow over a seeded folder with window-backed UI services and checks that
 * the source list and contact list show the local book and its card. It then creates a new card,
 * types a first name into it and saves it with Ctrl+S through headless keyboard input.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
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

        // Controls are found by their Name in the visual tree, so renaming them in the view breaks
        // this test.
        ListBox sources = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "SourceList");
        ListBox contacts = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "ContactList");
        Assert.Contains(sources.Items.OfType<SourceItem>(), s => s.Kind == SourceKind.Book && s.Account!.IsLocal);
        Assert.Contains(contacts.Items.OfType<ContactRow>(), r => r.Item?.Display == "Ada Lovelace");

        // Ctrl+S saves the card being edited, typed into once the window has settled.
        window.UpdateLayout();
        // Runs pending dispatcher jobs so bindings and layout settle before the new card is made.
        Dispatcher.UIThread.RunJobs();
        await vm.NewContactCommand.ExecuteAsync(null);
        window.UpdateLayout();
        // Focus sends the typed text that follows into the first-name box.
        window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "FirstNameBox").Focus();
        window.KeyTextInput("Grace");
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
        // The save finishes asynchronously; the loop polls up to 100 × 20 ms, about two seconds,
        // until editing has ended.
        for (int i = 0; i < 100 && vm.Card is { IsEditing: true }; i++) await Task.Delay(20);
        Assert.Contains(vm.AllContacts(), c => c.Display == "Grace");
        window.Close();
    });
}
