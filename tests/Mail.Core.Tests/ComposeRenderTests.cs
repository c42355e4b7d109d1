/*
 * Tests MessageComposer, MailtoLink, MessageRenderer and AppDataStore without any server.
 * Original() builds an HTML-only message with an attachment and extra recipients, which the reply,
 * reply-all and forward cases read. Among those recipients are the account's own address in upper
 * case and a Cc entry for bob@localhost under another display name. Rendering is checked with
 * remote content both blocked and allowed. The state file is checked for enum names and for how it
 * recovers from a name it cannot read.
 */
using System.Text.Json;
using IxvaRen;
using Mail.Core;
using MimeKit;
using Xunit;

namespace Mail.Core.Tests;

public class ComposeRenderTests
{
    static readonly AccountSettings Alice = Servers.Account(AccountKind.Imap, "alice");

    static MimeMessage Original()
    {
        // The HTML carries a head, a script and an entity, so the quoted reply shows which parts
        // are dropped and what becomes of &nbsp;.
        var m = Servers.Message("Plans", text: null!, html: "<html><head><title>T</title><style>p{}</style></head><body>" +
            "<p>Hello <b>there</b></p><div>Line&nbsp;two</div><script>evil()</script></body></html>", attachment: true);
        // ALICE in upper case is the account's own address, and reply-all still leaves it out, so
        // addresses are matched without regard to case.
        m.To.Add(new MailboxAddress("Alice", "ALICE@localhost"));
        m.Cc.Add(new MailboxAddress("Dave", "dave@example.org"));
        // bob@localhost appears here under another name; the reply-all result lists Bob once, in
        // To, as "Bob".
        m.Cc.Add(new MailboxAddress("Bob again", "bob@localhost"));
        return m;
    }

    [Fact]
    public void ReplyReplyAllAndForwardFromAMessage()
    {
        var original = Original();

        var reply = MessageComposer.Create(ComposeMode.Reply, Alice, original);
        Assert.Equal(("Re: Plans", "\"Carol\" <carol@example.org>", ""), (reply.Subject, reply.To, reply.Cc));
        Assert.Equal(original.MessageId, reply.InReplyTo);
        Assert.Equal([original.MessageId], reply.References);
        // The quote is plain text made from the HTML: tags are gone, &nbsp; became a space, and
        // every line, including the blank one, starts with "> ".
        Assert.Contains("wrote:\n> Hello there\n> \n> Line two", reply.Body);
        Assert.DoesNotContain("evil", reply.Body);
        Assert.Empty(reply.Attachments);

        // Everyone else once, never the account itself.
        var all = MessageComposer.Create(ComposeMode.ReplyAll, Alice, original);
        // Carol, the sender, and Bob go to To, and Dave stays in Cc; the Cc copy of bob@localhost
        // and the account's own address are left out.
        Assert.Equal(("\"Carol\" <carol@example.org>, \"Bob\" <bob@localhost>", "\"Dave\" <dave@example.org>"), (all.To, all.Cc));

        var forward = MessageComposer.Create(ComposeMode.Forward, Alice, original);
        Assert.Equal(("Fwd: Plans", ""), (forward.Subject, forward.To));
        Assert.Contains("Begin forwarded message:", forward.Body);
        Assert.Equal("notes.txt", Assert.Single(forward.Attachments).FileName);
        forward.To = "dave@example.org";
        // Build turns the draft into a MimeMessage that keeps the forwarded attachment and takes
        // From from the account.
        var sent = MessageComposer.Build(forward, Alice);
        Assert.Equal("notes.txt", Assert.Single(sent.Attachments).ContentDisposition.FileName);
        Assert.Equal("alice@localhost", sent.From.Mailboxes.Single().Address);
    }

    [Fact]
    public void ReplyToOwnMessageGoesToItsRecipients()
    {
        var mine = Servers.Message("Mine");
        mine.From.Clear();
        mine.From.Add(new MailboxAddress("Alice", "alice@localhost"));
        // Replying to a message the account sent goes to that message's recipients, not back to
        // the account.
        Assert.Equal("\"Bob\" <bob@localhost>", MessageComposer.Create(ComposeMode.Reply, Alice, mine).To);
        // Prefixed leaves a subject alone when it already starts with the prefix in another case.
        Assert.Equal("RE: Mine", MessageComposer.Prefixed("Re:", "RE: Mine"));
    }

    [Fact]
    public void BuildRefusesMissingOrIncompleteRecipients()
    {
        // A draft with no To gets a generic message; an unparsable address gets a message that
        // names its field.
        var e = Assert.Throws<AppException>(() => MessageComposer.Build(new Draft { Subject = "x" }, Alice));
        Assert.Equal("Add at least one recipient.", e.Message);
        e = Assert.Throws<AppException>(() => MessageComposer.Build(new Draft { To = "bob@" }, Alice));
        Assert.StartsWith("To: ", e.Message);
        // The comma inside the quoted display name doesn't split the address, while ';' separates
        // the two entries.
        var ok = MessageComposer.Build(new Draft { To = "\"Smith, Jo\" <jo@example.org>; bob@localhost" }, Alice);
        Assert.Equal(["jo@example.org", "bob@localhost"], ok.To.Mailboxes.Select(m => m.Address));
    }

    [Fact]
    public void MailtoLinkBecomesADraft()
    {
        // Percent-escapes and '+' decode to text, and %0A becomes a line break in the body.
        var link = MailtoLink.Parse("mailto:bob@localhost,carol@example.org?cc=dave%40example.org&subject=Hello%20there&body=Line+one%0ALine%20two&x=y");
        var draft = MessageComposer.Create(ComposeMode.New, Alice, null);
        (draft.To, draft.Cc, draft.Bcc, draft.Subject, draft.Body) = (link.To, link.Cc, link.Bcc, link.Subject, link.Body + draft.Body);

        var m = MessageComposer.Build(draft, Alice);
        Assert.Equal(["bob@localhost", "carol@example.org"], m.To.Mailboxes.Select(a => a.Address));
        Assert.Equal("dave@example.org", m.Cc.Mailboxes.Single().Address);
        Assert.Equal("Hello there", m.Subject);
        // Line endings are normalized first, because the built text part may use CRLF.
        Assert.Equal("Line one\nLine two", m.TextBody.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void RenderingBlocksRemoteContentUntilAllowed()
    {
        // The HTML holds a remote image, an inline image referenced by Content-ID, an event
        // handler and a script.
        var body = new BodyBuilder { HtmlBody = "<p onclick=\"x()\">Hi<img src=\"https://track.example/p.gif\"><img src=\"cid:logo\"></p><script>evil()</script>" };
        body.LinkedResources.Add("logo.png", new byte[] { 1, 2, 3 }, new ContentType("image", "png")).ContentId = "logo";
        var message = new MimeMessage { Body = body.ToMessageBody() };

        // Default options block remote content.
        var blocked = MessageRenderer.Render(message, new RenderOptions());
        Assert.True(blocked.HasBlockedContent);
        Assert.DoesNotContain("track.example", blocked.Html);
        Assert.DoesNotContain("evil", blocked.Html);
        Assert.DoesNotContain("onclick", blocked.Html);
        // The cid: image is inlined as a data URI: the bytes 1, 2, 3 encode in base64 as AQID, and
        // the inline part isn't listed as an attachment.
        Assert.Contains("src=\"data:image/png;base64,AQID\"", blocked.Html);
        // The output carries an img-src rule that allows only data: URIs.
        Assert.Contains("img-src data:;", blocked.Html);
        Assert.Empty(blocked.Attachments);

        var allowed = MessageRenderer.Render(message, new RenderOptions { AllowRemoteContent = true });
        Assert.False(allowed.HasBlockedContent);
        Assert.Contains("https://track.example/p.gif", allowed.Html);
    }

    [Fact]
    public void StateKeepsEnumsByName()
    {
        var store = new AppDataStore(Directory.CreateTempSubdirectory("mailcore-").FullName);
        var account = Servers.Account(AccountKind.Pop3, "bob");
        account.Auth = AuthMethod.OAuth2;
        store.Save(new AppState { Accounts = [account], RemoteContent = RemoteContentPolicy.Always });

        var json = File.ReadAllText(store.FilePath);
        // Enums are written as their names, not numbers.
        Assert.Contains("\"Kind\": \"Pop3\"", json);
        Assert.Contains("\"Auth\": \"OAuth2\"", json);
        var loaded = store.Load();
        Assert.Equal((AccountKind.Pop3, AuthMethod.OAuth2, ConnectionSecurity.None, RemoteContentPolicy.Always),
            (loaded.Accounts[0].Kind, loaded.Accounts[0].Auth, loaded.Accounts[0].Incoming.Security, loaded.RemoteContent));

        // A name the library doesn't know resets the settings instead of stopping the program.
        File.WriteAllText(store.FilePath, json.Replace("\"Pop3\"", "\"Outlook\""));
        // The unknown name loads as empty settings, and the unreadable file is kept beside it with
        // a .bak suffix.
        Assert.Empty(store.Load().Accounts);
        Assert.True(File.Exists(store.FilePath + ".bak"));
    }
}
