/*
 * Runs one contact on the local book through the window's view models. OpenAsync opens a
 * DataFolder and starts MainWindowViewModel, SelectionChangedAsync loads a contact into vm.Card,
 * and the card's commands edit, save, cancel, delete, open fields and change the photo. Saved data
 * is read back through AllContacts, sometimes from a second view model over the same folder to
 * show that it reached the store. Confirmations take their answers from ScriptedUi.Answers in
 * order, and the questions put to the user collect in ScriptedUi.Asked.
 */
using Contacts.Core;
using Contacts.ViewModels;
using SkiaSharp;

namespace Contacts.Tests;

/// <summary>Issue 6: a contact shown, created, edited, cancelled and deleted on the local book,
/// through the view models as the window drives them.</summary>
public class CardTests
{
    private static async Task<MainWindowViewModel> OpenAsync(DataFolder folder, ScriptedUi ui)
    {
        MainWindowViewModel vm = folder.Open(ui);
        await vm.StartAsync();
        return vm;
    }

    /// <summary>
    /// Assert.Single also fails if a save made a duplicate contact instead of replacing the card.
    /// </summary>
    private static ContactItem Only(MainWindowViewModel vm) => Assert.Single(vm.AllContacts());

    [Fact]
    public Task NewContactWithSeveralFieldsIsSavedAndComesBack() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        ScriptedUi ui = new();
        MainWindowViewModel vm = await OpenAsync(folder, ui);

        await vm.NewContactCommand.ExecuteAsync(null);
        ContactCardViewModel card = vm.Card!;
        // A new card opens straight into editing.
        Assert.True(card.IsNew && card.IsEditing);
        card.FirstName = "Grace";
        card.LastName = "Hopper";
        // Each AddPhone adds an empty row, which is then filled in by index.
        card.AddPhoneCommand.Execute(null);
        card.AddPhoneCommand.Execute(null);
        card.Phones[0].Value = "+1 555 0100";
        card.Phones[1].Value = "+1 555 0199";
        card.AddEmailCommand.Execute(null);
        card.Emails[0].Value = "grace@example.com";
        card.AddAddressCommand.Execute(null);
        card.Addresses[0].Street = "1 Navy Way";
        card.Addresses[0].City = "Arlington";
        card.ShowBirthday = true;
        // "1906-12-09" is read on Save as PartialDate(1906, 12, 9).
        card.BirthdayText = "1906-12-09";
        Assert.True(await card.SaveAsync());

        Assert.False(vm.Card!.IsEditing);
        // A second program over the same folder reads the same card back.
        ContactData data = Only(await OpenAsync(folder, new ScriptedUi())).Data;
        Assert.Equal(["+1 555 0100", "+1 555 0199"], data.Phones.Select(p => p.Value));
        Assert.Equal("grace@example.com", Assert.Single(data.Emails).Value);
        Assert.Equal("Arlington", Assert.Single(data.Addresses).City);
        Assert.Equal(new PartialDate(1906, 12, 9), data.Birthday);
    });

    [Fact]
    public Task EditSavesChangesAndCancelPutsTheCardBack() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace", "TEL;TYPE=CELL:111", "TEL;TYPE=HOME:222", "TITLE:Countess"));
        MainWindowViewModel vm = await OpenAsync(folder, new ScriptedUi());
        await vm.SelectionChangedAsync([Only(vm)]);

        // Cancelled edits leave the card as it was.
        await vm.EditCardCommand.ExecuteAsync(null);
        vm.Card!.JobTitle = "Analyst";
        vm.Card.Remove(vm.Card.Phones[0]);
        // Cancel brings back the values from before EditCard, including the removed phone.
        vm.CancelEditing();
        Assert.Equal("Countess", vm.Card.JobTitle);
        Assert.Equal(2, vm.Card.Phones.Count);

        await vm.EditCardCommand.ExecuteAsync(null);
        vm.Card.JobTitle = "Analyst";
        // Phones[0] is the CELL number "111", so only "222" remains after the save.
        vm.Card.Remove(vm.Card.Phones[0]);
        Assert.True(await vm.Card.SaveAsync());
        ContactData saved = Only(vm).Data;
        Assert.Equal("Analyst", saved.JobTitle);
        Assert.Equal("222", Assert.Single(saved.Phones).Value);
    });

    [Fact]
    public Task DeleteAsksFirstAndRemovesTheCard() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace"));
        ScriptedUi ui = new();
        MainWindowViewModel vm = await OpenAsync(folder, ui);
        await vm.SelectionChangedAsync([Only(vm)]);

        ui.Answers.Enqueue("Cancel");
        await vm.Card!.DeleteCommand.ExecuteAsync(null);
        Assert.Single(vm.AllContacts());

        // After the cancelled delete, the contact is selected again before the real delete.
        await vm.SelectionChangedAsync([Only(vm)]);
        ui.Answers.Enqueue("Delete");
        await vm.Card!.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(vm.AllContacts());
        // The confirmation names the contact by its display name.
        Assert.Contains(ui.Asked, q => q.StartsWith("Delete “Ada Lovelace”?"));
    });

    [Fact]
    public Task SaveErrorsKeepTheEditorOpen() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        ScriptedUi ui = new();
        MainWindowViewModel vm = await OpenAsync(folder, ui);

        await vm.NewContactCommand.ExecuteAsync(null);
        ContactCardViewModel card = vm.Card!;
        card.FirstName = "Ada";
        card.ShowBirthday = true;
        // Text that does not parse as a date makes SaveAsync return false. The editor stays open
        // with an error, and no contact is stored.
        card.BirthdayText = "the day after";
        Assert.False(await card.SaveAsync());
        Assert.True(card.IsEditing && card.HasError);
        Assert.Empty(vm.AllContacts());

        // Leaving it asks first; a card with nothing on it at all is closed without making a contact.
        ui.Answers.Enqueue("Don't Save");
        // Starting another new contact while one is being edited asks whether to save it. "Don't
        // Save" discards it.
        await vm.NewContactCommand.ExecuteAsync(null);
        Assert.Contains(ui.Asked, q => q.StartsWith("Save this new contact?"));
        // Saving a card with nothing on it returns true and closes the card (Card becomes null)
        // without adding a contact.
        Assert.True(await vm.Card!.SaveAsync());
        Assert.Null(vm.Card);
        Assert.Empty(vm.AllContacts());
    });

    [Fact]
    public Task PictureAndOpenedFields() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        // Seeds one contact with a phone, an email, a URL with no scheme and a home address; the
        // opened URIs follow that order.
        folder.SeedLocal(DataFolder.Card("Ada", "Lovelace", "TEL:+44 20 1234", "EMAIL:ada@example.com", "URL:example.com/ada", "ADR;TYPE=HOME:;;1 St James's Square;London;;;"));
        string png = Path.Combine(folder.Directory, "face.png");
        using (SKBitmap bitmap = new(64, 48))
        using (FileStream file = File.Create(png))
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        // ChoosePhoto takes the image at this path from ScriptedUi.Image: a blank 64x48 PNG
        // written into the folder.
        ScriptedUi ui = new() { Image = png };
        MainWindowViewModel vm = await OpenAsync(folder, ui);
        await vm.SelectionChangedAsync([Only(vm)]);

        foreach (CardField field in vm.Card!.Fields) await vm.Card.OpenFieldCommand.ExecuteAsync(field);
        Assert.Equal(["tel:+44201234", "mailto:ada@example.com", "https://example.com/ada"], ui.Opened.Take(3).Select(u => u.OriginalString));
        Assert.Contains("openstreetmap.org", ui.Opened[3].Host);

        await vm.EditCardCommand.ExecuteAsync(null);
        await vm.Card.ChoosePhotoCommand.ExecuteAsync(null);
        Assert.True(await vm.Card.SaveAsync());
        // The chosen PNG is stored as JPEG, so the photo is re-encoded on save.
        Assert.Equal("image/jpeg", Only(vm).Data.PhotoType);

        await vm.EditCardCommand.ExecuteAsync(null);
        vm.Card.RemovePhotoCommand.Execute(null);
        Assert.True(await vm.Card.SaveAsync());
        // Removing the photo and saving leaves Photo null.
        Assert.Null(Only(vm).Data.Photo);
    });
}
