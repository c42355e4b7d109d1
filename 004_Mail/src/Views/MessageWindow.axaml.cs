/*
 * Code-behind that passes link, attachment and print events from the window's controls on to its
 * MessageFileViewModel data context, and does nothing when the data context is of another type.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mail.ViewModels;

namespace Mail.Views;

// A message opened from disk, shown in a window of its own. Escape closes it.
// Narrow-mode state is wired here for this window.
public partial class MessageWindow : Window
{
    public MessageWindow()
    {
        InitializeComponent();
        IxvaRen.UI.Narrow.Watch(this, 720d, _ => { });
    }

    private MessageFileViewModel? Vm => DataContext as MessageFileViewModel;

    private async void OnLinkClicked(object? sender, Uri uri)
    {
        if (Vm is { } vm) await vm.OpenLinkAsync(uri);
    }

    /// <summary>
    /// Takes the attachment from the clicked control's own DataContext, so each templated
    /// attachment item hands over its own model; the result is null if the sender isn't a Control.
    /// </summary>
    private static AttachmentViewModel? AttachmentOf(object? sender)
        => (sender as Control)?.DataContext as AttachmentViewModel;

    private void OnAttachmentClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.OpenAttachmentCommand.Execute(AttachmentOf(sender));
    }

    private void OnAttachmentSave(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.SaveAttachmentCommand.Execute(AttachmentOf(sender));
    }

    private void OnPrintClick(object? sender, RoutedEventArgs e) => Body.Print();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Base handling runs first so a key a child already handled is left alone; Escape with any
        // modifier, such as Shift+Escape, does not close.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true;
        Close();
    }
}
