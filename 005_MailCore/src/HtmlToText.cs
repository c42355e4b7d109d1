using System.Text;
using MimeKit.Text;

namespace Mail.Core;

/// <summary>
/// HTML to plain text for previews and for quoting in replies and forwards: the text of the
/// body, with a line break at each block, scripts, styles and the head left out, and runs of
/// whitespace collapsed outside <c>pre</c>.
/// </summary>
internal sealed class HtmlToText : TextConverter
{
    public override TextFormat InputFormat => TextFormat.Html;
    public override TextFormat OutputFormat => TextFormat.Text;

    private static readonly HashSet<HtmlTagId> Hidden =
        [HtmlTagId.Head, HtmlTagId.Script, HtmlTagId.Style, HtmlTagId.Title];

    private static readonly HashSet<HtmlTagId> Paragraphs =
        [HtmlTagId.P, HtmlTagId.H1, HtmlTagId.H2, HtmlTagId.H3, HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6,
         HtmlTagId.BlockQuote, HtmlTagId.Pre, HtmlTagId.Table, HtmlTagId.UL, HtmlTagId.OL, HtmlTagId.HR];

    private static readonly HashSet<HtmlTagId> Lines =
        [HtmlTagId.Br, HtmlTagId.Div, HtmlTagId.LI, HtmlTagId.TR, HtmlTagId.DL, HtmlTagId.DT, HtmlTagId.DD,
         HtmlTagId.Address, HtmlTagId.Center, HtmlTagId.Form, HtmlTagId.Body];

    public override void Convert(TextReader reader, TextWriter writer)
    {
        var tokenizer = new HtmlTokenizer(reader);
        var text = new StringBuilder();
        int hidden = 0, pre = 0;
        bool space = false;

        void Break(int newlines)
        {
            space = false;
            // Trailing spaces go, and no more than the asked-for number of line breaks stand together.
            while (text.Length > 0 && text[^1] == ' ') text.Length--;
            int have = 0;
            for (int i = text.Length - 1; i >= 0 && text[i] == '\n'; i--) have++;
            // Text that is empty or only line breaks gets no break, so the output never opens with
            // blank lines.
            if (text.Length == have) return;
            for (; have < newlines; have++) text.Append('\n');
        }

        while (tokenizer.ReadNextToken(out var token))
        {
            if (token is HtmlTagToken tag)
            {
                // A body tag clears the hidden count, so an unclosed head, title, script or style
                // can't swallow the whole body.
                if (tag.Id == HtmlTagId.Body) hidden = 0;
                else if (Hidden.Contains(tag.Id))
                {
                    // Held at zero so a stray end tag can't cancel the next start tag.
                    if (!tag.IsEmptyElement) hidden = Math.Max(0, hidden + (tag.IsEndTag ? -1 : 1));
                    continue;
                }
                if (tag.Id == HtmlTagId.Pre && !tag.IsEmptyElement) pre = Math.Max(0, pre + (tag.IsEndTag ? -1 : 1));
                if (Paragraphs.Contains(tag.Id)) Break(2);
                else if (Lines.Contains(tag.Id)) Break(tag.Id == HtmlTagId.Br && text.Length > 0 && text[^1] == '\n' ? 2 : 1);
                else if (tag.Id is HtmlTagId.TD or HtmlTagId.TH && !tag.IsEndTag && text.Length > 0 && text[^1] != '\n') space = true;
                continue;
            }

            // Script data is dropped even outside a hidden element.
            if (hidden > 0 || token is not HtmlDataToken data || token.Kind is HtmlTokenKind.ScriptData) continue;

            foreach (char c in data.Data)
            {
                if (pre > 0)
                {
                    if (c != '\r') text.Append(c);
                    continue;
                }
                // A no-break space is not collapsed: it is kept and written as a plain space.
                if (char.IsWhiteSpace(c) && c != '\u00A0')
                {
                    // Whitespace at the start of a line is dropped; elsewhere a run becomes one
                    // pending space.
                    space = text.Length > 0 && text[^1] != '\n';
                    continue;
                }
                if (space) text.Append(' ');
                space = false;
                text.Append(c == '\u00A0' ? ' ' : c);
            }
        }

        // Line breaks and spaces at either end are trimmed.
        writer.Write(text.ToString().Trim('\n', ' '));
    }
}
