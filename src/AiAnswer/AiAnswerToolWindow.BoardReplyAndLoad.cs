/*
 * Turns model Markdown into plain text for the board display, and starts the web view once when
 * the window first loads. ApplyBoardDisplayMarkdownRules runs one regex replacement over the text.
 * Each match is handled by whichever named group succeeded. Link labels and styled spans are fed
 * back through the same replacement, up to four levels deep. OnLoadedFirstNavigate detaches itself
 * before it awaits web view setup.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using SystemColors = System.Windows.SystemColors;
using Visibility = System.Windows.Visibility;

namespace CalmeFen.AiAnswer;

public partial class AiAnswerToolWindow : Window
{
    private sealed partial record ChatGptBoardReply;
    /// <summary>
    /// Reply text plus any images; both flags default to false when not given.
    /// </summary>
    private sealed record DoubaoReply(string Text, List<BitmapSource> Images, bool Generating = false, bool ImagesFailed = false);

    /// <summary>
    /// A struct lays out its fields in declaration order by default, so X comes before Y, each a
    /// 32-bit int.
    /// </summary>
    private struct Win32Point
    {
        public int X;
        public int Y;
    }

        /// <summary>把 Markdown 转为板报显示文本：链接保留文字与地址，图片默认移除，代码与公式保留正文。</summary>
        private static string ApplyBoardDisplayMarkdownRules(string? value, bool includeImages = false)
        {
            // A null input is treated as empty, so the replacement always gets a string and
            // returns "".
            value ??= "";
            return ApplyAtDepth(value, 0);

            // 链接文字和强调内容可以含有格式或另一个链接；逐层展开，最多四层。
            string ApplyAtDepth(string text, int depth) => BoardDisplayTokens.Replace(text, match =>
            {
                // Code bodies are returned verbatim, minus trailing line breaks, and are never
                // expanded again.
                if (match.Groups["codeBody"].Success)
                    return match.Groups["codeBody"].Value.TrimEnd('\r', '\n');
                if (match.Groups["inlineCode"].Success) return match.Groups["inlineCode"].Value;
                if (match.Groups["escaped"].Success) return match.Groups["escaped"].Value;
                if (match.Groups["math"].Success)
                    return FormatBoardMath(match.Groups["mathBody"].Value);
                if (match.Groups["markdown"].Success)
                {
                    // Images are dropped unless the caller opts in.
                    if (!includeImages && match.Groups["image"].Success) return "";
                    var label = match.Groups["label"].Value;
                    // Labels are expanded only while depth is below 4, so a label reached at depth
                    // 4 keeps its raw Markdown.
                    if (depth < 4)
                        label = ApplyAtDepth(label, depth + 1);
                    var address = match.Groups["destination"].Value.Trim('<', '>');
                    return !string.IsNullOrWhiteSpace(label) && label != address ? $"{label}（{address}）" : address;
                }
                if (match.Groups["angle"].Success)
                    return match.Groups["angle"].Value;
                // A check value of a single space gives an empty box; any other captured value
                // gives a ticked box; a plain bullet gives "• ".
                if (match.Groups["bullet"].Success)
                    return match.Groups["check"].Success ? (match.Groups["check"].Value == " " ? "☐ " : "☑ ") : "• ";
                if (match.Groups["styled"].Success)
                {
                    if (depth >= 4) return match.Groups["styled"].Value;
                    return ApplyAtDepth(match.Groups["styled"].Value, depth + 1);
                }
                if (match.Groups["headingEnd"].Success)
                {
                    // Looks back to the start of the current line, or index 0. The heading-end
                    // match is removed only when that line, after leading spaces and tabs, starts
                    // with '#'; otherwise its text is kept.
                    var lineStart = match.Index == 0 ? 0 : text.LastIndexOf('\n', match.Index - 1) + 1;
                    return text[lineStart..match.Index].TrimStart(' ', '\t').StartsWith('#') ? "" : match.Value;
                }
                // Heading markers, rulers and quote markers are removed outright.
                if (match.Groups["heading"].Success || match.Groups["ruler"].Success || match.Groups["quote"].Success) return "";
                return match.Value;
            });
        }

        private async void OnLoadedFirstNavigate(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first keeps later Loaded events from starting initialization a second
            // time.
            Loaded -= OnLoadedFirstNavigate;
            await EnsureWebViewInitializedAsync(false);
        }
}
