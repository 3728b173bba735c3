/*
 * Converts HTML to plain text and back with chains of regex replacements, and trims and joins
 * message parts. Every *ToPlainText entry point ends in HtmlToPlainText. Before that, the img
 * variant swaps img tags for their alt text, the A-convert variants rewrite links as text plus
 * URL, and the embeddable variant also strips document wrapper tags. All patterns except the img
 * one are static readonly fields shared by every call; the class keeps no other state.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;

namespace EvbeDex.Spam.SpamAssassin
{
    /// <summary>
    /// Converts HTML to text.
    /// </summary>
    public static class HtmlConverter
    {
        public static string HtmlToPlainTextSaveImgAltText(string html)
        {
            // Built on each call. It matches only img tags that contain "alt=", so `<img
            // src="a.png" alt="Logo">` becomes "Logo". Img tags without alt stay in place and are
            // later deleted by rxTags, leaving nothing.
            Regex regexGetIMGAlts = new Regex(@"\<img[^>]*?alt=(?:'|""){0,1}(?<g1>[^""'>]*){0,1}(?:'|""){0,1}[^>]*?/{0,1}\>");
            html = regexGetIMGAlts.Replace(html, "${g1}");
            html = HtmlToPlainText(html);
            return html;
        }

        public static string HtmlToPlainTextWithAConvert(string html)
        {
            html = rxAConvert.Replace(html, "\r\n${g2}\r\n - ${g1}\r\n");

            html = HtmlToPlainText(html);
            return html;
        }

        public static string EmbeddableHtmlToPlainTextWithAConvert(string html)
        {
            html = rxAConvert.Replace(html, "\r\n${g2}\r\n - ${g1}\r\n");

            // Links are rewritten before the wrapper tags are stripped. Any tag the rewrite leaves
            // behind is removed by HtmlToPlainText.
            html = HtmlToEmbeddableHtml(html);
            html = HtmlToPlainText(html);
            return html;
        }

        /// <summary>
        /// With usePTags the result is "&lt;p&gt;a&lt;/p&gt;\r\n" + betweenHtml +
        /// "&lt;p&gt;b&lt;/p&gt;"; without it, "a&lt;br&gt;\r\n" + betweenHtml + "&lt;br&gt;\r\nb".
        /// For plain text, betweenHtml is ignored and the parts are joined by a blank line.
        /// </summary>
        public static string JoinParts(string part1, string part2, bool isHtml, bool usePTags, string betweenHtml)
        {
            if (isHtml)
            {
                string beginPstream = "";
                string end1P = "<br>\r\n";
                string begin2P = "<br>\r\n";
                string endPstream = "";
                if (usePTags)
                {
                    beginPstream = "<p>";
                    end1P = "</p>\r\n";
                    begin2P = "<p>";
                    endPstream = "</p>";
                }
                return beginPstream + TrimSpaces(part1, true) + end1P + betweenHtml + begin2P + TrimSpaces(part2, true) + endPstream;
            }
            else
            {
                return TrimSpaces(part1, false) + "\r\n\r\n" + TrimSpaces(part2, false);
            }
        }

        /// <summary>
        /// A null text counts as empty. Plain text only gets whitespace trimmed; HTML also loses
        /// the listed break, paragraph and &amp;nbsp; tokens from both ends.
        /// </summary>
        public static string TrimSpaces(string text, bool isHtml)
        {
            if (text == null) text = "";
            if (!isHtml)
                return text.Trim();

            bool removedHtml = true;

            // The outer loop repeats until a full pass removes nothing, because dropping one item
            // can expose another earlier in the list. For example, "x<br>&nbsp;" loses "&nbsp;",
            // which leaves a trailing "<br>".
            while (removedHtml)
            {
                removedHtml = false;
                text = text.Trim();

                string[] strarrawEndingJunk = new string[] { "<br>", "<br/>", "<br />", "<p>", "<p/>", "<p />", "</p>", "&nbsp;" };
                foreach (string strJunk in strarrawEndingJunk)
                {
                    // The comparison lowercases the text, so "<BR>" is removed too; tokens with
                    // attributes, such as "<p class=x>", are not in the list and stay.
                    while (text.ToLower(CultureInfo.InvariantCulture).EndsWith(strJunk)) // if it ends with this junk
                    {
                        // Text that is exactly one token, such as "<br>", is returned unchanged
                        // rather than emptied.
                        if (text.Length > strJunk.Length) // and it's not entire junk..
                        { 
                            text = text.Substring(0, text.Length - strJunk.Length).Trim(); // remove the end junk
                            removedHtml = true;
                        }
                        else
                            break;
                    }
                    // Same rule as the end: a lone token is kept.
                    while (text.ToLower(CultureInfo.InvariantCulture).StartsWith(strJunk) && text.Length > strJunk.Length)
                    {
                        text = text.Substring(strJunk.Length).Trim();// remove the beginning junk
                        removedHtml = true;
                    }
                }
            }
            return text;
        }

        private static readonly Regex rxBR = new Regex(@"\<br\s*/?\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxP = new Regex(@"\<p\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxHR = new Regex(@"\<hr[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxTable = new Regex(@"\<\/?\s*table[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxTableRow = new Regex(@"\<\/tr[^>]*\>", RegexOptions.IgnoreCase);
        /// <summary>
        /// The collapse patterns swallow the whitespace between a closing and the next opening cell
        /// or row tag. Without them, the line breaks between adjacent cells would survive into the
        /// text.
        /// </summary>
        private static readonly Regex rxTableCellCollapse = new Regex(@"\<\/td[^>]*\>[\s]*\<td[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxTableRowCollapse = new Regex(@"\<\/tr[^>]*\>[\s]*\<tr[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxTableCell = new Regex(@"\<\/td[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxEndFont = new Regex(@"\<\/font[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxHeadBlock = new Regex(@"\<HEAD[^>]*\>[\s\S]*?\</HEAD[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxStyleBlock = new Regex(@"\<STYLE[^>]*\>[\s\S]*?\</STYLE[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxTags = new Regex(@"\<[^>]*\>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a line break, then whitespace (which may include more breaks), then a line
        /// break. So "\r\n \t\r\n\r\n" becomes "\r\n\r\n", while exactly two breaks are left alone.
        /// </summary>
        private static readonly Regex rxMultipleLines = new Regex(@"\r\n\s+\r\n", RegexOptions.IgnoreCase);

        /// <summary>
        /// Converts HTML to plain text
        /// </summary>
        public static string HtmlToPlainText(string html)
        {
            // line breaks to \r\n
            html = rxBR.Replace(html, "\r\n");

            // ps to \r\n\r\n
            html = rxP.Replace(html, "\r\n\r\n");

            // hrs to dashes
            html = rxHR.Replace(html, "\r\n----------------------------------------\r\n");

            // tables to \r\n
            html = rxTable.Replace(html, "\r\n");

            //table row xx tr to \r\n
            html = rxTableRowCollapse.Replace(html, " \r\n ");
	        // The "</tr><tr>" pair must be collapsed before lone "</tr>" is replaced; otherwise
	        // the closing tag would already be gone. Opening tr tags are left for rxTags.
	        html = rxTableRow.Replace(html, "\r\n");
	
	        // remove end fonts
	        html = rxEndFont.Replace(html, " ");

	        // table row and table cell \t + whitespace + \t
	        html = rxTableCellCollapse.Replace(html, "\t ");
	        // Same ordering as the rows: in "a</td>\n<td>b" the collapse gives "a\t b", whereas
	        // replacing "</td>" first would keep the newline and split the row.
	        html = rxTableCell.Replace(html, "\t ");

	        // style cleaning
	        html = rxHeadBlock.Replace(html, "");
            // Head and style blocks go before the generic tag strip, or their CSS text would
            // remain once the tags vanished. Entities are decoded only after all tags are gone, so
            // "&lt;b&gt;" ends up as literal "<b>" text. The non-breaking space that &nbsp;
            // decodes to becomes a normal space.
            html = rxStyleBlock.Replace(html, "");

	        // Remove remaining tags
	        html = rxTags.Replace(html, "");
	
	        // Remove consecutive blank lines
	        html = rxMultipleLines.Replace(html, "\r\n\r\n");

	        // Convert &gt; to >
	        // Convert &lt; to <
	        // Convert &nbsp; to (space)
	        // Convert &amp; to &
            return HttpUtility.HtmlDecode(html).Replace((char)160, ' ');
        }

        /// <summary>
        /// Takes plain text and turns it into html.
        /// </summary>
        public static string PlainTextToHtml(string text)
        {
            if (text == null) text = "";
            text = text.Trim();
            // Encoding happens before the breaks are inserted, so the text's own '<', '&' and
            // quotes become entities and the inserted "<br />" stays markup.
            text = HttpUtility.HtmlEncode(text);
            // "\r\n" is folded first so a Windows line ending yields one "<br />", not two. Lone
            // "\r" then counts as a break as well.
            text = text.Replace("\r\n", "\n");
            text = text.Replace("\r", "\n");
            text = text.Replace("\n", "<br />");
            return text;
        }

        /// <summary>
        /// Takes plain text and turns it into html (no decode).
        /// </summary>
        public static string PlainTextToHtmlNoDecode(string text)
        {
            // Unlike PlainTextToHtml, nothing is encoded here, so any markup or entities in the
            // text pass through as live HTML.
            if (text == null) text = "";
            text = text.Trim();
            text = text.Replace("\r\n", "\n");
            text = text.Replace("\r", "\n");
            text = text.Replace("\n", "<br />");
            return text;
                
        }

        /// <summary>
        /// Matches conditional comments from "&lt;!--[if ...]&gt;" to the next
        /// "&lt;![endif]--&gt;", including their content.
        /// </summary>
        private static readonly Regex rxCommentMSO = new Regex(@"\<\!\-\-\[if [^\]]*\]\>[\s\S]*?\<\!\[endif\]\-\-\>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Any opening or closing tag whose name starts with the prefix v:, o: or w:.
        /// </summary>
        private static readonly Regex rxMSOTags = new Regex(@"\<\/?[vow]\:[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxHTMLTags = new Regex(@"\<\/?html[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxBODYTags = new Regex(@"\<\/?body[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxHEADTags = new Regex(@"\<\/?head[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxMetaTags = new Regex(@"\<meta[^>]*\>", RegexOptions.IgnoreCase);
        private static readonly Regex rxMetaTitle = new Regex(@"\<title[^>]*\>[\s\S]*?\</title[^>]*\>", RegexOptions.IgnoreCase);

        public static string HtmlToEmbeddableHtml(string html)
        {
            if (html == null) html = "";
            // The check is exact-case. Without that string, conditional comments and prefixed tags
            // are left untouched.
            if (html.IndexOf("urn:schemas-microsoft-com:vml") != -1)
            {
                html = rxCommentMSO.Replace(html, "");
                html = rxMSOTags.Replace(html, "");
            }

            // Remove special headers
            html = rxHTMLTags.Replace(html, "");
            html = rxHEADTags.Replace(html, "");
            html = rxMetaTags.Replace(html, "");
            // Only the title is removed with its contents. For html, head, body and meta only the
            // tags themselves are removed, so anything inside head, such as a style block,
            // remains.
            html = rxMetaTitle.Replace(html, "");
            html = rxBODYTags.Replace(html, "");

            return html;
        }

        /// <summary>
        /// The href value may be single-quoted, double-quoted, or unquoted up to whitespace; each
        /// form fills g1. g2 is the link text, up to the nearest "&lt;/a&gt;".
        /// </summary>
        private static readonly Regex rxAConvert = new Regex("<a[^>]*href=('(?<g1>[^']*)'|\"(?<g1>[^\"]*)\"|(?<g1>[^\\s]*))[^>]*>(?<g2>.*?)</a>", RegexOptions.IgnoreCase);
    }
}
