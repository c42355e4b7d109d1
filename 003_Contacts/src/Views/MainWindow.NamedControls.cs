using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Contacts.ViewModels;

namespace Contacts.Views;

/// <summary>The named controls of the tree <c>InitializeComponent</c> builds in code, and the small
/// helpers the menus and shortcuts call.</summary>
public partial class MainWindow
{
    private TextBox SearchBox => this.FindControl<TextBox>("SearchBox")!;
    private Button RefreshButton => this.FindControl<Button>("RefreshButton")!;
    private Button MoreButton => this.FindControl<Button>("MoreButton")!;
    private Grid Body => this.FindControl<Grid>("Body")!;
    private Border NavPane => this.FindControl<Border>("NavPane")!;
    private Border ListPane => this.FindControl<Border>("ListPane")!;
    private Border CardPane => this.FindControl<Border>("CardPane")!;
    private Button NewContactButton => this.FindControl<Button>("NewContactButton")!;
    private Button NewGroupButton => this.FindControl<Button>("NewGroupButton")!;
    private ListBox SourceList => this.FindControl<ListBox>("SourceList")!;
    private ListBox ContactList => this.FindControl<ListBox>("ContactList")!;
    private ContentControl CardHost => this.FindControl<ContentControl>("CardHost")!;

    /// <summary>How far the pointer moves with the button down before a press becomes a drag.</summary>
    private const double DragDistance = 4;

    /// <summary>A menu entry running a command, showing its shortcut.</summary>
    private static MenuItem Entry(string header, ICommand command, Key? key = null, KeyModifiers modifiers = KeyModifiers.None)
        => new()
        {
            Header = header,
            Command = command,
            InputGesture = key is { } k ? new KeyGesture(k, modifiers) : null,
        };

    /// <summary>The card pane's view of the card, read or edited.</summary>
    private Control BuildContactCardTemplate() => new ContactCardView();

    /// <summary>Find: to the search box.</summary>
    private void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>Saves the card being edited.</summary>
    private void SaveEditedCard()
    {
        if (Vm?.Card is { IsEditing: true } card) card.SaveCommand.Execute(null);
    }
}
