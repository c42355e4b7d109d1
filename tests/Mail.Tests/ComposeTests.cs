/*
 * Drives composing through the main view model and the test UI, which collects every compose and
 * message-file window it is asked to show and answers questions with a preset reply. The tests
 * send mail with an attachment and reply to and forward it. They check send validation and close
 * prompts. They save a draft, reopen it and send it. They open a mailto: link, an .eml file and a
 * file that does not exist. Sent mail goes to alice@localhost, the account's own address, so it
 * arrives back in its inbox.
 */
using Mail.Core;
using Xunit;
using static Mail.Tests.TestProgram;

namespace Mail.Tests;

/// <summary>Issue 10: compose, reply, forward, send, drafts, mailto: links and .eml files.</summary>
[Collection("mail")]
public class ComposeTests(AppSession app)
{
    [Fact]
    public Task SendWithAttachmentReadBackReplyAndForward() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        var account = await p.AddAccountAsync();
        string subject = "send " + Tag();
        // A real file on disk, because AddFiles takes paths.
        var file = Path.Combine(Directory.CreateTempSubdirectory("mail-att-").FullName, "plan.txt");
        File.WriteAllText(file, "the plan");

        await p.Vm.NewMessageCommand.ExecuteAsync(null);
        var compose = Assert.Single(p.Ui.Composes);
        // The recipient is written as display name plus address. After sending, the address must
        // show up among the recent addresses.
        compose.To = "Alice <alice@localhost>";
        compose.Subject = subject;
        compose.Body = "See the plan.";
        compose.AddFiles([file]);
        await compose.SendCommand.ExecuteAsync(null);
        Assert.Null(compose.Error);
        Assert.Contains(p.Vm.RecentAddresses, a => a.Contains("alice@localhost"));

        // The message should now sit both in Sent and in the inbox, since it was sent to the
        // account itself.
        await p.OpenAsync(account, FolderRole.Sent);
        Assert.Contains(p.Vm.Messages, m => m.Subject == subject);
        await p.OpenAsync(account, FolderRole.Inbox);
        var item = p.Vm.Messages.First(m => m.Subject == subject);
        // ReadAsync selects the item, so Reply and Forward below act on it.
        await p.ReadAsync(item);
        Assert.Equal("plan.txt", Assert.Single(p.Vm.Reader.Attachments).FileName);

        await p.Vm.ReplyCommand.ExecuteAsync(null);
        var reply = p.Ui.Composes[1];
        Assert.Equal("Re: " + subject, reply.Subject);
        await reply.SendCommand.ExecuteAsync(null);
        Assert.Null(reply.Error);
        // The answered mark is checked twice: on the local item and on the server's copy, found by
        // id.
        Assert.True(item.IsAnswered);
        var page = await account.Mail.GetMessagesAsync(item.Folder, 0, 200, CancellationToken.None);
        Assert.True(page.Messages.Single(m => m.Id == item.Summary.Id).IsAnswered);

        await p.Vm.ForwardCommand.ExecuteAsync(null);
        var forward = p.Ui.Composes[2];
        Assert.Equal("Fwd: " + subject, forward.Subject);
        // Forward carries the original's attachment into the new compose window.
        Assert.Contains(forward.Attachments, a => a.FileName == "plan.txt");
    });

    [Fact]
    public Task SendingAsksAboutAMissingSubjectAndNeedsARecipient() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        await p.AddAccountAsync();
        await p.Vm.NewMessageCommand.ExecuteAsync(null);
        var compose = p.Ui.Composes[0];
        compose.Subject = "nobody";
        await compose.SendCommand.ExecuteAsync(null);
        // Sending with no recipient stops with an error before any question about the subject is
        // asked.
        Assert.Equal("Add at least one recipient.", compose.Error);

        compose.To = "alice@localhost";
        compose.Subject = "";
        // AskAsync returns the preset answer, so "Cancel" declines sending without a subject.
        p.Ui.Answer = "Cancel";
        await compose.SendCommand.ExecuteAsync(null);
        Assert.Contains("Send without a subject?", p.Ui.Asked);
        // The message was not sent, so it still counts as unsaved and no success status appears.
        Assert.True(compose.HasUnsavedChanges);
        Assert.NotEqual("Message sent.", p.Vm.StatusText);

        // Closing with unsaved changes asks; Cancel keeps the window, Don't Save lets it go.
        Assert.False(await compose.ConfirmCloseAsync());
        // Only the question's title is recorded, which is why the check looks for it.
        Assert.Contains("Save this message as a draft?", p.Ui.Asked);
        // With "Don't Save" as the answer, the close is allowed and no draft is kept.
        p.Ui.Answer = "Don't Save";
        Assert.True(await compose.ConfirmCloseAsync());
    });

    [Fact]
    public Task DraftIsSavedReopenedAndLeavesDraftsWhenSent() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        var account = await p.AddAccountAsync();
        string subject = "draft " + Tag();
        await p.Vm.NewMessageCommand.ExecuteAsync(null);
        var compose = p.Ui.Composes[0];
        compose.To = "alice@localhost";
        compose.Subject = subject;
        compose.Body = "Unfinished";
        await compose.SaveDraftCommand.ExecuteAsync(null);
        Assert.Null(compose.Error);
        // Saving the draft clears the unsaved mark, so closing would not prompt.
        Assert.False(compose.HasUnsavedChanges);

        await p.OpenAsync(account, FolderRole.Drafts);
        var item = p.Vm.Messages.First(m => m.Subject == subject);
        // OpenDraft is not awaited, so the test polls until the second compose window appears.
        p.Vm.OpenDraft(item);
        await Until(() => p.Ui.Composes.Count == 2);
        var draft = p.Ui.Composes[1];
        Assert.Equal(ComposeMode.Draft, draft.Mode);
        Assert.Equal("alice@localhost", draft.To);
        // Only the start of the body is checked; the draft is expected to open with it.
        Assert.StartsWith("Unfinished", draft.Body);

        await draft.SendCommand.ExecuteAsync(null);
        Assert.Null(draft.Error);
        // Sending a draft removes it from Drafts; the test waits for the list to reload before
        // checking.
        await Until(() => !p.Vm.IsLoadingList);
        Assert.DoesNotContain(p.Vm.Messages, m => m.Subject == subject);
    });

    [Fact]
    public Task MailtoLinksAndEmlFilesOpen() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        await p.AddAccountAsync();
        var eml = Path.Combine(Directory.CreateTempSubdirectory("mail-eml-").FullName, "saved.eml");
        string subject = "eml " + Tag();
        Message(subject, attachment: true).WriteTo(eml);

        // One call handles both inputs: the mailto: link opens a compose window, with %20 decoded
        // in the subject, and the .eml path opens a message-file window.
        await p.Vm.OpenFilesAsync(["mailto:bob@localhost?subject=Hi%20there&body=Text", eml]);
        var compose = Assert.Single(p.Ui.Composes);
        Assert.Equal("bob@localhost", compose.To);
        Assert.Equal("Hi there", compose.Subject);
        Assert.StartsWith("Text", compose.Body);

        var file = Assert.Single(p.Ui.Files);
        Assert.Equal(subject, file.Title);
        // The HTML comes from TestProgram.Message's body, so its bold word shows the file was
        // parsed.
        Assert.Contains("<b>there</b>", file.Reader.Html);
        Assert.Single(file.Reader.Attachments);
        await file.ReplyCommand.ExecuteAsync(null);
        // Replying from a file window opens a second compose window with the "Re: " subject.
        Assert.Equal("Re: " + subject, p.Ui.Composes[1].Subject);

        await p.Vm.OpenFilesAsync(["/nonexistent/missing.eml"]);
        // A missing file is reported through a question titled with the file's name.
        Assert.Contains("Couldn't open missing.eml", p.Ui.Asked);
    });
}
