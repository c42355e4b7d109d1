/*
 * Turns a MIME message into a self-contained HTML page, a plain-text body, or a list of attachment
 * descriptions. Render picks the HTML body, or converts the plain one to HTML. It sanitizes the
 * HTML, turning cid: images into data URLs, and lists the remaining non-body parts as attachments,
 * leaving out any part that was inlined. SanitizeHtml reports through a ref flag whether remote
 * content was seen and withheld. Document wraps the body in a page whose Content-Security-Policy
 * allows remote sources only when the options do. PreferredBody is the body selection shared with
 * PlainText and Preview.
 */
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Text;

namespace Mail.Core;

public static partial class MessageRenderer
{
    /// <summary>
    /// Decoded size above which an inline image is not turned into a data URL: 15 × 1024 × 1024 =
    /// 15,728,640 bytes.
    /// </summary>
    private const int MaxInlineImageBytes = 15 * 1024 * 1024;

    public static RenderedMessage Render(MimeMessage message, RenderOptions options)
    {
        var parts = message.BodyParts.ToList();
        // Content-IDs are stored without angle brackets and compared ignoring case; when two parts
        // share an ID, TryAdd keeps the first.
        var cidParts = new Dictionary<string, MimePart>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts.OfType<MimePart>())
            if (part.ContentId is { Length: > 0 } id)
                cidParts.TryAdd(id.Trim('<', '>'), part);

        // SanitizeHtml fills this set with the parts it inlined, so the attachment list can leave
        // them out.
        var referenced = new HashSet<MimeEntity>();
        bool blocked = false;
        string bodyHtml;
        bool isHtml;
        var body = PreferredBody(message.Body, html: true);
        if (body != null)
        {
            isHtml = true;
            bodyHtml = SanitizeHtml(body.Text ?? string.Empty, options.AllowRemoteContent, cidParts, referenced, ref blocked);
        }
        else
        {
            body = PreferredBody(message.Body, html: false);
            isHtml = false;
            bodyHtml = body == null ? string.Empty : TextToHtml(body);
        }

        // A part is listed when it is not the chosen body, was not inlined and counts as an
        // attachment, so an inline image whose cid is never referenced still appears.
        var attachments = parts
            .Where(p => !ReferenceEquals(p, body) && !referenced.Contains(p) && IsAttachment(p))
            .Select(ToAttachment)
            .ToList();

        return new RenderedMessage(Document(bodyHtml, isHtml, options), blocked, attachments);
    }

    public static string PlainText(MimeMessage message)
    {
        var text = PreferredBody(message.Body, html: false);
        // Text in format=flowed is unwrapped through FlowedToText, and delsp=yes drops the space
        // before each soft line break; other plain text is returned as stored.
        if (text != null)
            return text.Format == TextFormat.Flowed
                ? Convert(new FlowedToText { DeleteSpace = text.ContentType.Parameters["delsp"]?.Equals("yes", StringComparison.OrdinalIgnoreCase) == true }, text.Text)
                : text.Text ?? string.Empty;
        var html = PreferredBody(message.Body, html: true);
        return html == null ? string.Empty : HtmlToPlainText(html.Text ?? string.Empty);
    }

    public static string HtmlToPlainText(string html) => Convert(new HtmlToText(), html).Trim();

    private static string Convert(TextConverter converter, string input)
    {
        using var reader = new StringReader(input ?? string.Empty);
        using var writer = new StringWriter();
        converter.Convert(reader, writer);
        return writer.ToString();
    }

    /// <summary>
    /// Returns the body text of the requested kind, or null when there is none; enriched and
    /// rich-text parts match neither kind, and other non-HTML text counts as plain.
    /// </summary>
    internal static TextPart? PreferredBody(MimeEntity entity, bool html)
    {
        switch (entity)
        {
            case TextPart text:
                if (text.IsHtml) return html ? text : null;
                if (text.IsPlain || text.Format == TextFormat.Flowed) return html ? null : text;
                if (text.IsEnriched || text.IsRichText) return null;
                return html ? null : text;
            case MultipartAlternative alternative:
                // MIME lists alternatives in increasing order of preference, so they are tried
                // from last to first and the richest match wins.
                for (int i = alternative.Count - 1; i >= 0; i--)
                    if (PreferredBody(alternative[i], html) is { } candidate) return candidate;
                return null;
            case MultipartRelated related:
                // The body of a related group is its root, or its first part when no root is set.
                return PreferredBody(related.Root ?? (related.Count > 0 ? related[0] : null)!, html);
            case Multipart multipart:
                foreach (var part in multipart)
                {
                    // Parts counted as attachments are skipped so that an attached .txt or .html
                    // file is not taken as the body; the first remaining match wins.
                    if (part is MimePart mime && IsAttachment(mime)) continue;
                    if (PreferredBody(part, html) is { } candidate) return candidate;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Embedded messages always count. Text parts count only when marked as attachments or named.
    /// Other single parts count unless their type is multipart, so an unnamed inline image counts
    /// too.
    /// </summary>
    private static bool IsAttachment(MimeEntity entity) => entity switch
    {
        MessagePart => true,
        TextPart text => text.IsAttachment || !string.IsNullOrEmpty(text.FileName),
        MimePart part => part.IsAttachment || !string.IsNullOrEmpty(part.FileName) ||
                         !part.ContentType.MimeType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    private static AttachmentInfo ToAttachment(MimeEntity entity)
    {
        switch (entity)
        {
            case MessagePart message:
            {
                var subject = message.Message?.Subject;
                var name = (message.ContentDisposition?.FileName ?? (string.IsNullOrWhiteSpace(subject) ? "Message" : subject)).Trim();
                // The base is cut to 176 characters before ".eml" is appended, which keeps the
                // name within SafeFileName's 180-character limit.
                if (!name.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)) name = name[..Math.Min(name.Length, 176)] + ".eml";
                return new(SafeFileName(name), "message/rfc822", -1L, entity);
            }
            case MimePart part:
            {
                var name = string.IsNullOrEmpty(part.FileName) ? "attachment" + Extension(part.ContentType.MimeType) : part.FileName;
                // A size from Content-Disposition is used first; otherwise it is estimated, and -1
                // means unknown.
                return new(SafeFileName(name), part.ContentType.MimeType, part.ContentDisposition?.Size ?? EstimateSize(part), entity);
            }
            default:
                return new("attachment", entity.ContentType.MimeType, -1L, entity);
        }
    }

    private static long EstimateSize(MimePart part)
    {
        try
        {
            var stream = part.Content?.Stream;
            if (stream is not { CanSeek: true }) return -1;
            // Base64 packs 3 bytes into 4 characters, so 4,000 encoded bytes give about 3,000;
            // line breaks in the encoded stream make this only an estimate.
            return part.ContentTransferEncoding == ContentEncoding.Base64 ? stream.Length * 3 / 4 : stream.Length;
        }
        catch (NotSupportedException)
        {
            return -1;
        }
    }

    public static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':']).ToHashSet();
        // Invalid, separator, colon and control characters become underscores, then whitespace and
        // leading dots are trimmed; for example, ..\report:v2.pdf becomes _report_v2.pdf.
        var safe = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimStart('.');
        // An empty result falls back to "attachment", and anything longer than 180 characters is
        // cut.
        return safe.Length switch
        {
            0 => "attachment",
            > 180 => safe[..180],
            _ => safe,
        };
    }

    private static string Extension(string mimeType) => MimeTypes.TryGetExtension(mimeType, out var ext) ? ext : ".bin";

    private static string TextToHtml(TextPart text)
    {
        TextConverter converter = text.Format == TextFormat.Flowed
            ? new FlowedToHtml { OutputHtmlFragment = true, DeleteSpace = text.ContentType.Parameters["delsp"]?.Equals("yes", StringComparison.OrdinalIgnoreCase) == true }
            : new TextToHtml { OutputHtmlFragment = true };
        return $"<div class=\"plain\">{Convert(converter, text.Text)}</div>";
    }

    internal static string SanitizeHtml(string html, bool allowRemote, IReadOnlyDictionary<string, MimePart> byContentId, ISet<MimeEntity> referenced, ref bool blocked)
    {
        // Remote CSS is checked on the raw HTML first, so url() and @import inside style elements,
        // which are kept, are still noticed.
        bool sawRemote = RemoteCss().IsMatch(html);

        var sanitized = Convert(new HtmlToHtml
        {
            FilterComments = true,
            HtmlTagCallback = (ctx, writer) =>
            {
                string name = ctx.TagName;
                // These elements are removed together with everything inside them.
                if (DroppedWithContent.Contains(name)) { ctx.DeleteTag = true; ctx.DeleteEndTag = true; ctx.SuppressInnerContent = true; return; }
                // Form controls, meta and base tags are removed but their inner text stays; link
                // tags are removed only when remote content is disallowed, and then they count as
                // remote content.
                if (DroppedTag.Contains(name) || (name.Equals("link", StringComparison.OrdinalIgnoreCase) && !allowRemote))
                {
                    if (name.Equals("link", StringComparison.OrdinalIgnoreCase)) sawRemote = true;
                    ctx.DeleteTag = true; ctx.DeleteEndTag = true; return;
                }
                if (ctx.IsEndTag) { ctx.WriteTag(writer, true); return; }
                ctx.WriteTag(writer, false);
                foreach (var attr in ctx.Attributes)
                {
                    string aname = attr.Name.ToLowerInvariant();
                    string value = attr.Value ?? string.Empty;
                    // Event handlers and attributes that submit forms, embed documents or send
                    // pings are dropped.
                    if (aname.StartsWith("on", StringComparison.Ordinal) || aname is "formaction" or "action" or "srcdoc" or "ping") continue;
                    if (aname is "href" or "src" or "background" or "xlink:href" or "poster" or "lowsrc" or "dynsrc" &&
                        value.TrimStart().StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) continue;
                    if (aname is "src" or "background" or "poster" or "srcset" or "lowsrc" or "dynsrc")
                    {
                        if (value.TrimStart().StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
                        {
                            // The cid: prefix is cut, the rest is unescaped and its angle brackets
                            // trimmed to match the dictionary keys; an unknown ID or an image over
                            // the size cap drops the attribute.
                            string cid = Uri.UnescapeDataString(value.Trim()[4..]).Trim('<', '>');
                            if (!byContentId.TryGetValue(cid, out var part)) continue;
                            var uri = DataUrl(part);
                            if (uri == null) continue;
                            referenced.Add(part);
                            writer.WriteAttribute(attr.Name, uri);
                            continue;
                        }
                        // A remote source is always noted but is written only when remote content
                        // is allowed.
                        if (IsRemote(value))
                        {
                            sawRemote = true;
                            if (!allowRemote) continue;
                        }
                    }
                    // Inline styles with remote url() or @import are kept and only flag the
                    // message; the page's policy decides whether they load.
                    if (aname == "style" && RemoteCss().IsMatch(value)) sawRemote = true;
                    writer.WriteAttribute(attr);
                }
            },
        }, html);

        // Set only after conversion, and true only when remote content was seen and not allowed.
        blocked = sawRemote && !allowRemote;
        return sanitized;
    }

    private static bool IsRemote(string url)
    {
        // The " http" test also catches srcset lists whose later entries are remote.
        var trimmed = url.TrimStart();
        return trimmed.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("//", StringComparison.Ordinal)
            || trimmed.Contains(" http", StringComparison.OrdinalIgnoreCase);
    }

    private static string? DataUrl(MimePart part)
    {
        if (part.Content == null) return null;
        using var bytes = new MemoryStream();
        part.Content.DecodeTo(bytes);
        // The limit applies to the decoded bytes; past it the attribute is dropped and the part
        // stays in the attachment list.
        if (bytes.Length > MaxInlineImageBytes) return null;
        // GetBuffer can be longer than the data, so only the first Length bytes are encoded.
        return $"data:{part.ContentType.MimeType};base64,{System.Convert.ToBase64String(bytes.GetBuffer(), 0, (int)bytes.Length)}";
    }

    [GeneratedRegex(@"url\(\s*['""]?\s*(https?:|//)|@import", RegexOptions.IgnoreCase)]
    private static partial Regex RemoteCss();

    private static string Document(string body, bool isHtml, RenderOptions options)
    {
        // Remote http and https sources are added to the image, style, font and media directives
        // only when the options allow remote content.
        string https = options.AllowRemoteContent ? " https: http:" : string.Empty;
        var csp = "default-src 'none'; script-src 'none'; object-src 'none'; frame-src 'none'; form-action 'none'; base-uri 'none'; " +
                  $"img-src data:{https}; style-src 'unsafe-inline'{https}; font-src data:{https}; media-src data:{https}";

        // Only plain-text bodies get the dark palette; HTML bodies keep the light one.
        bool darkPalette = options.Dark && !isHtml;
        StringBuilder page = new StringBuilder();
        page.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        page.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(csp).Append("\">");
        page.Append("<meta name=\"referrer\" content=\"no-referrer\">");
        page.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        page.Append("<style>");
        page.Append(darkPalette
            ? ":root{color-scheme:dark}html,body{background:#292929;color:#E6E6E6}a{color:#7FCBE0}blockquote{border-color:#7FCBE0;color:#ADADAD}"
            : ":root{color-scheme:light}html,body{background:#FFFFFF;color:#1A1A1A}a{color:#0B5F7C}blockquote{border-color:#0B4F72;color:#555}");
        page.Append("body{margin:0;padding:18px 24px;font:14px/1.5 -apple-system,BlinkMacSystemFont,'Segoe UI',Inter,system-ui,sans-serif;overflow-wrap:anywhere}");
        page.Append("img{max-width:100%;height:auto}");
        // Plain text wraps in the column rather than running to the message width.
        page.Append(".plain{white-space:pre-wrap;font:14px/1.55 -apple-system,BlinkMacSystemFont,'Segoe UI',Inter,system-ui,sans-serif}");
        page.Append(".plain blockquote,blockquote[type=cite]{margin:0 0 0 2px;padding-left:12px;border-left:3px solid}");
        page.Append("pre{white-space:pre-wrap}");
        page.Append("</style></head><body>");
        page.Append(body);
        page.Append("</body></html>");
        return page.ToString();
    }

    private static readonly HashSet<string> DroppedWithContent = new(StringComparer.OrdinalIgnoreCase)
        { "script", "iframe", "frame", "frameset", "object", "embed", "applet", "noscript", "template", "portal", "svg", "math", "title" };
    private static readonly HashSet<string> DroppedTag = new(StringComparer.OrdinalIgnoreCase)
        { "meta", "base", "form", "input", "button", "select", "option", "textarea", "isindex", "keygen" };
}
