using System.Text;
using IxvaRen;
using MimeKit;
using MimeKit.Utils;

namespace Mail.Core;

/// <summary>
/// An attachment on an outgoing message — either an existing mime part
/// (carried over from a draft) or a file on disk.
/// </summary>
public sealed record OutgoingAttachment(string FileName, string? Path, MimeEntity? Entity, long Size)
{
  /// <summary>A file on disk, attached by the composer.</summary>
  public OutgoingAttachment(string fileName, string? path, long size) : this(fileName, path, null, size) { }
}

/// <summary>A message being written in the composer window.</summary>
public sealed class Draft
{
  public string To { get; set; } = string.Empty;
  public string Cc { get; set; } = string.Empty;
  public string Bcc { get; set; } = string.Empty;
  public string Subject { get; set; } = string.Empty;
  public string Body { get; set; } = string.Empty;
  public List<OutgoingAttachment> Attachments { get; } = [];

  /// <summary>Set for replies — threading headers on the outgoing mail.</summary>
  public string? InReplyTo { get; set; }
  public List<string> References { get; } = [];

  /// <summary>The message the user replied to, so the window can mark it.</summary>
  public MessageSummary? RepliedTo { get; set; }

  /// <summary>Set when editing a draft.</summary>
  public string? DraftId { get; set; }
}

/// <summary>Building replies and forwards from an original message.</summary>
public static class MessageComposer
{
  /// <summary>
  /// What to reply to. If you wrote the thing, you're replying to *them*,
  /// and "reply all" is just the same recipients again plus anyone else.
  /// </summary>
  public static Draft Create(
    ComposeMode mode,
    AccountSettings account,
    MimeMessage? original,
    MessageSummary? summary = null
  )
  {
    // Everything below assumes the signature is already trimmed: an empty signature adds nothing,
    // and a non-empty one always brings its own two leading newlines.
    var draft = new Draft();
    var sig = account.Signature.Trim();
    var signature = sig.Length > 0 ? "\n\n" + sig : string.Empty;

    // A blank message — just the signature if you have one.
    if (original == null || mode == ComposeMode.New)
    {
      // The extra leading newline leaves a blank first line for typing above the signature, giving
      // "\n\n\n" plus the signature text.
      draft.Body = signature.Length > 0 ? "\n" + signature : string.Empty;
      return draft;
    }

    if (mode == ComposeMode.Draft)
    {
      // A draft keeps all its recipients, not just the visible ones.
      draft.To = Format(original.To);
      draft.Cc = Format(original.Cc);
      draft.Bcc = Format(original.Bcc);
      draft.Subject = original.Subject ?? string.Empty;
      draft.Body = MessageRenderer.PlainText(original);
      draft.InReplyTo = original.InReplyTo;
      draft.References.AddRange(original.References);
      draft.DraftId = summary?.Id;

      // Attachments ride along as the parts they already are.
      foreach (var attachment in MessageRenderer.Render(original, new RenderOptions()).Attachments)
      {
        draft.Attachments.Add(
          new OutgoingAttachment(
            attachment.FileName,
            null,
            attachment.Entity,
            attachment.Size
          )
        );
      }
      return draft;
    }

    var self = new HashSet<string>(
      [account.EmailAddress],
      StringComparer.OrdinalIgnoreCase
    );

    if (mode == ComposeMode.Reply || mode == ComposeMode.ReplyAll)
    {
      draft.Subject = Prefixed("Re:", original.Subject);

      // When the account sent the original, replying goes back to its To list rather than to
      // itself.
      var iAmTheSender = original.From.Mailboxes.Any(
        m => self.Contains(m.Address)
      );
      var to = iAmTheSender
        ? original.To.Mailboxes.ToList()
        : (
          original.ReplyTo.Count > 0
            ? original.ReplyTo.Mailboxes
            : original.From.Mailboxes
        ).ToList();

      var cc = new List<MailboxAddress>();
      if (mode == ComposeMode.ReplyAll)
      {
        // Everyone else gets another look in, without doubling up
        // anyone who's already getting the reply.
        var seen = new HashSet<string>(
          to.Select(m => m.Address),
          StringComparer.OrdinalIgnoreCase
        );
        // Adding the account's own address here keeps reply-all from copying the user in on their
        // own reply.
        seen.UnionWith(self);

        if (!iAmTheSender)
        {
          // When the account was the sender, To already holds the original To list, so appending
          // it again would only repeat names.
          foreach (var m in original.To.Mailboxes.Where(m => seen.Add(m.Address)))
            to.Add(m);
        }
        foreach (var m in original.Cc.Mailboxes.Where(m => seen.Add(m.Address)))
          cc.Add(m);
      }

      draft.To = Format(to);
      draft.Cc = Format(cc);
      draft.InReplyTo = original.MessageId;
      draft.References.AddRange(original.References);
      // References gets the original's Message-Id appended after its own references, so the chain
      // stays in order; a missing or empty id is skipped.
      if (original.MessageId is { Length: > 0 } mid)
        draft.References.Add(mid);

      // The cursor lands on the blank line above the signature, with the quoted original below the
      // attribution.
      draft.Body = "\n" + signature + "\n\n" + Attribution(original) + "\n" + Quote(
        MessageRenderer.PlainText(original)
      );
      draft.RepliedTo = summary;
    }
    else
    {
      draft.Subject = Prefixed("Fwd:", original.Subject);
      draft.Body = "\n" + signature + "\n\n" + ForwardHeader(original) + "\n"
        + MessageRenderer.PlainText(original).TrimEnd();

      // Forwards carry the attachments along — unlike replies, which
      // don't. Re-use the parts that are already in the original, so
      // nothing gets decoded and encoded again on the way through.
      foreach (var a in MessageRenderer.Render(original, new RenderOptions()).Attachments)
        draft.Attachments.Add(new OutgoingAttachment(a.FileName, null, a.Entity, a.Size));
    }

    return draft;
  }

  public static string Prefixed(string prefix, string? subject)
  {
    var s = (subject ?? string.Empty).Trim();
    // A subject already starting "re:" in any case is left alone, so repeated replies don't stack
    // "Re: Re:". A blank subject becomes just "Re:" because of the TrimEnd.
    return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
      ? s
      : (prefix + " " + s).TrimEnd();
  }

  public static string Quote(string text) =>
    string.Join(
      "\n",
      text.Replace("\r\n", "\n").TrimEnd().Split('\n').Select(
        l => l.StartsWith('>') ? ">" + l : "> " + l
      )
    );

  private static string Attribution(MimeMessage original)
  {
    // The display name is used with the address only when a name exists. With no From mailbox the
    // attribution falls back to "Someone".
    var who = original.From.Mailboxes.FirstOrDefault() is { } f
      ? (string.IsNullOrEmpty(f.Name) ? f.Address : f.Name + " <" + f.Address + ">")
      : "Someone";
    var when = original.Date.ToLocalTime().ToString(
      "f",
      System.Globalization.CultureInfo.CurrentCulture
    );
    return $"On {when}, {who} wrote:";
  }

  private static string ForwardHeader(MimeMessage original)
  {
    var sb = new StringBuilder("Begin forwarded message:\n\n");
    sb.Append("From: ").Append(Format(original.From)).Append('\n');
    sb.Append("Subject: ").Append(original.Subject).Append('\n');
    sb.Append("Date: ").Append(
        original.Date.ToLocalTime().ToString(
          "f",
          System.Globalization.CultureInfo.CurrentCulture
        )
      )
      .Append('\n');
    sb.Append("To: ").Append(Format(original.To)).Append('\n');
    if (original.Cc.Count > 0)
      sb.Append("Cc: ").Append(Format(original.Cc)).Append('\n');
    return sb.ToString();
  }

  /// <summary>
  /// Only mailboxes are listed; group addresses are dropped by the OfType filter.
  /// </summary>
  public static string Format(IEnumerable<InternetAddress> addresses) =>
    string.Join(
      ", ",
      addresses.OfType<MailboxAddress>().Select(
        m => string.IsNullOrEmpty(m.Name) ? m.Address : m.ToString()
      )
    );

  /// <summary>
  /// Parses the recipient fields. "Alice &lt;alice@example.com&gt;, carol@example.com"
  /// and semicolon-separated lists both work.
  /// </summary>
  public static bool TryParseAddresses(
    string? text,
    out List<MailboxAddress> addresses,
    out string? error
  )
  {
    addresses = [];
    error = null;
    if (string.IsNullOrWhiteSpace(text))
      return true; // optional field, left blank

    // Split on commas and semicolons, but not when one shows up inside a
    // quoted display name — "Smith, Jo <jo@example.com>" is one address.
    var sb = new StringBuilder();
    // A quote mark toggles the quoted state, so an unbalanced quote treats the rest of the text as
    // quoted and no later semicolons are changed.
    var quoted = false;
    foreach (var c in text)
    {
      if (c == '"')
        quoted = !quoted;
      sb.Append(c == ';' && !quoted ? ',' : c);
    }

    if (!InternetAddressList.TryParse(sb.ToString(), out var parsed))
    {
      error = $"\"{text.Trim()}\" isn't a valid list of addresses.";
      return false;
    }

    foreach (var address in parsed)
    {
      if (address is MailboxAddress m)
      {
        // A mailbox needs both a local part and a domain to be useful as mail.
        if (!m.Address.Contains('@') || m.Address.EndsWith('@') || m.Address.StartsWith('@'))
        {
          error = $"\"{address}\" isn't a complete email address.";
          return false;
        }
        addresses.Add(m);
        continue;
      }

      // Group addresses — "undisclosed-recipients: a@example.com;" and the like —
      // are flattened into their mailboxes.
      if (address is GroupAddress g)
      {
        // Group members are not run through the completeness check above.
        addresses.AddRange(g.Members.OfType<MailboxAddress>());
        continue;
      }

      error = $"\"{address}\" isn't a complete email address.";
      return false;
    }
    return true;
  }

  /// <summary>
  /// Throws IxvaRen.AppException so a bad address or a missing recipient
  /// reads as "Add at least one recipient." rather than a stack trace.
  /// </summary>
  public static MimeMessage Build(Draft draft, AccountSettings account, bool requireRecipients = true)
  {
    var message = new MimeMessage();
    // The From address comes from the account settings, not from the draft.
    message.From.Add(new MailboxAddress(account.FullName, account.EmailAddress));

    void Add(InternetAddressList list, string? field, string label)
    {
      if (!TryParseAddresses(field, out var parsed, out var error))
        throw new AppException(label + ": " + error);
      list.AddRange(parsed);
    }

    Add(message.To, draft.To, "To");
    Add(message.Cc, draft.Cc, "Cc");
    Add(message.Bcc, draft.Bcc, "Bcc");

    // Saving a draft can be half-finished — a subject and nobody's name on
    // it yet. Sending one never should be.
    if (requireRecipients && message.To.Count + message.Cc.Count + message.Bcc.Count == 0)
      throw new AppException("Add at least one recipient.");

    message.Subject = draft.Subject.Trim();
    message.Date = DateTimeOffset.Now;
    message.MessageId = MimeUtils.GenerateMessageId(
      account.EmailAddress.Split('@').LastOrDefault() is { Length: > 0 } host ? host : "localhost"
    );
    if (draft.InReplyTo is { Length: > 0 } r)
      message.InReplyTo = r;
    // References that came from both the original and a draft are only written once.
    foreach (var reference in draft.References.Distinct())
      message.References.Add(reference);

    message.Headers.Add(HeaderId.XMailer, "Mail");

    // Line endings are normalised to CRLF: the body is first reduced to bare "\n" so "\r\n" input
    // doesn't become "\r\r\n".
    var body = new TextPart("plain") { Text = draft.Body.Replace("\r\n", "\n").Replace("\n", "\r\n") };
    body.ContentTransferEncoding = ContentEncoding.QuotedPrintable;

    if (draft.Attachments.Count == 0)
      message.Body = body;
    else
    {
      var mixed = new Multipart("mixed");
      mixed.Add(body);
      foreach (var a in draft.Attachments)
      {
        // Parts carried over from a draft or a forward are added as they are, without reading
        // anything from disk.
        if (a.Entity != null)
        {
          mixed.Add(a.Entity);
          continue;
        }
        // An attachment with neither a part nor a path contributes nothing and is silently left
        // out.
        if (a.Path == null)
          continue;

        var part = new MimePart(MimeTypes.GetMimeType(a.Path))
        {
          Content = new MimeContent(
            new MemoryStream(File.ReadAllBytes(a.Path)),
            ContentEncoding.Default
          )
        };
        part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
        part.ContentTransferEncoding = ContentEncoding.Base64;
        part.FileName = a.FileName;
        mixed.Add(part);
      }
      message.Body = mixed;
    }
    return message;
  }

  public static IEnumerable<string> Recipients(MimeMessage message) =>
    message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
      .Select(
        m => string.IsNullOrEmpty(m.Name) ? m.Address : m.ToString()
      );
}
