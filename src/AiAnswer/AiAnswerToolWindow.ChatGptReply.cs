/*
 * Holds the pieces this window uses to read an assistant reply: regexes that tokenize reply text
 * into code spans, markdown links and images, and raw URLs, plus a wider tokenizer for board
 * display that also finds math, emphasis and block markers. It also has helpers that turn image
 * addresses into comparable forms, and records that carry reply text and decoded images. Debug
 * switches are read from environment variables once, when the type initializes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace CalmeFen.AiAnswer
{
    public partial class AiAnswerToolWindow
    {
        private sealed record ChatGptScreenshotSend(CoreWebView2 Core, int Id);
        /// <summary>
        /// The order of alternatives matters: code is tried first, so link syntax or URLs inside
        /// fenced or inline code come back as code, not as links. A fence with no closing line runs
        /// to the end of input through \z. Bare URLs stop at whitespace, quotes, brackets and
        /// full-width punctuation, so a trailing Chinese full stop is not taken into the URL.
        /// </summary>
        private static readonly Regex ChatGptReplyLinkTokens = new(
            @"(?<code> ^[ \t]{0,3}(?<fence>`{3,}|~{3,})[^\r\n]*\r?\n(?<codeBody>[\s\S]*?)(?:^[ \t]{0,3}\k<fence>[ \t]*\r?$|\z) | (?<ticks>`+)(?<inlineCode>[^`\r\n]+)\k<ticks> )
| (?<markdown> (?<image>!)?\[(?<label>(?:\\.|[^\]\\\r\n])*)\]\(
    (?<destination><[^>\r\n]+>|(?:\\.|[^()\s\\]|\([^()\s]*\))+)
    (?:[ \t]+(?:""[^""\r\n]*""|'[^'\r\n]*'))?[ \t]*\) )
| <(?<angle>(?:https?://|blob:|data:image/)[^\s<>]+)>
| (?<bare>(?:https?://|blob:|data:image/)[^\s<>""'`\[\]，。；！？、）】”’]+)",
            RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant | RegexOptions.Multiline);
        /// <summary>
        /// Built from the link pattern's text, so code and link alternatives still win and
        /// display-only tokens match only elsewhere. The 250 ms timeout limits backtracking on long
        /// replies. Single-dollar math needs a non-space after the opening $ and before the closing
        /// $, so "$5 and $6" is not math.
        /// </summary>
        private static readonly Regex BoardDisplayTokens = new(ChatGptReplyLinkTokens + @"
| (?<math>
    \$\$(?<mathBody>[\s\S]*?)\$\$
    | (?<!\$)\$(?![\s$])(?<mathBody>[^$\r\n]+?)(?<!\s)\$(?![\d$])
    | (?<!\$)\$[ \t]+(?<mathBody>[^$\r\n]*?[^\s$])[ \t]+\$(?![\d$])
    | (?<!\\)\\{1,2}\[(?<mathBody>[\s\S]*?)(?<!\\)\\{1,2}\]
    | (?<!\\)\\{1,2}\((?<mathBody>[^\r\n]*?)(?<!\\)\\{1,2}\)
  )
| \\(?<escaped>[\\`*_~#\[\]>])
| (?<ruler>^[ \t]{0,3}(?:[-*][ \t]*){3,}\r?$)
| (?<heading>^[ \t]{0,3}\#{1,6}(?:[ \t]+|(?=\r?$)))
| (?<headingEnd>[ \t]+\#+[ \t]*\r?$)
| (?<quote>^[ \t]{0,3}(?:>[ \t]?)+)
| (?<bullet>^[ \t]*[-+*][ \t]+(?:\[(?<check>[x ])\][ \t]+)?)
| (?<!\*)(?<stars>\*{1,3})(?![\s*])(?<styled>[^\r\n]+?)(?<!\s)\k<stars>(?!\*)
| (?<![\w_])(?<underscores>_{1,3})(?![\s_])(?<styled>[^\r\n]+?)(?<!\s)\k<underscores>(?![\w_])
| ~~(?!\s)(?<styled>[^~\r\n]+?)(?<!\s)~~", RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Multiline, TimeSpan.FromMilliseconds(250));
        private static readonly bool ChatGptDebugEnabled =
            Environment.GetEnvironmentVariable("XSBOARD_CHATGPT_DEBUG") == "1";
        private static readonly bool DoubaoDebugEnabled =
            Environment.GetEnvironmentVariable("XSBOARD_DOUBAO_DEBUG") == "1";
        /// <summary>
        /// Shared client for fetching reply images; each request gives up after 8 seconds.
        /// </summary>
        private static readonly HttpClient ReplyImageHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
        private static readonly nint HWND_TOP = IntPtr.Zero;
        /// <summary>
        /// Scans editable candidates from last to first and focuses the first one larger than 40 by
        /// 14 pixels. If none qualifies, it still reports true when focus already sits in a
        /// textarea or contenteditable. Any script error yields false.
        /// </summary>
        private static readonly string FocusLikelyChatInputScript =
            "(()=>{try{const s='textarea:not([readonly]):not([disabled]),input[type=text]:not([readonly]):not([disabled]),[contenteditable=\"true\"],[role=\"textbox\"]';const list=document.querySelectorAll(s);for(let i=list.length-1;i>=0;i--){const el=list[i];const r=el.getBoundingClientRect();if(r.width>40&&r.height>14){el.focus();return true;}}const a=document.activeElement;if(a&&(a.tagName==='TEXTAREA'||a.isContentEditable))return true;return false;}catch(e){return false;}})()";

        internal static string NormalizeImageReference(string address)
        {
            var value = WebUtility.HtmlDecode(address.Trim().Trim('<', '>')).Replace(@"\(", "(").Replace(@"\)", ")");
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? uri.AbsoluteUri
                : value;
        }

        internal static string ResolvedRemoteImageEndpoint(string address)
        {
            // Returns only the path, and only for an https URL on the default port and the fixed
            // host whose path starts with "/static-rsc-" and has another slash after that prefix
            // with at least one character after it. "/static-rsc-1/x" passes: the slash is at 13
            // and the length is 15. "/static-rsc-1/" fails because 13 is not less than 13.
            // Anything else gives null.
            return Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
                   uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.Host == "images.openai.com" &&
                   uri.AbsolutePath.StartsWith("/static-rsc-", StringComparison.Ordinal) &&
                   uri.AbsolutePath.IndexOf('/', "/static-rsc-".Length) is var slash &&
                   slash >= 0 && slash < uri.AbsolutePath.Length - 1
                ? uri.AbsolutePath
                : null;
        }

        /// <summary>
        /// A decoded reply image together with the addresses it was found under.
        /// </summary>
        private sealed record ChatGptReplyImage(BitmapSource Bitmap, IReadOnlyList<string> Addresses);

        private sealed partial record ChatGptBoardReply(
            string Text,
            bool Generating,
            IReadOnlyList<ChatGptReplyImage> Images,
            bool ImagesFailed,
            bool ImagesOnly = false,
            bool IncludeImages = false);
    }
}
