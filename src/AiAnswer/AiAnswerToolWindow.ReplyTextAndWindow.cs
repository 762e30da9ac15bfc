/*
 * Turns a portal page's answer into text or an image for the whiteboard, and controls where and
 * when the AI answer tool window appears. A script result goes through ParseExtracted and
 * ReadExtract. TryExtractFromScriptAsync then picks the clipboard text when the page clicked its
 * copy button, or the script's own text otherwise, and RepairMathLineBreaks rejoins formulas that
 * were split across lines. On the window side, _portalUrl, _titleModelKey, _portalLifetime and
 * _lastUserBounds are shared: ApplyPortalUrl swaps the portal and cancels anything still waiting
 * on the old one, and the Show methods pick an owner and bounds before scheduling a WebView
 * resize. Coordinates below -10000 mean the window is parked off-screen, not shown to the user.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Bitmap = System.Drawing.Bitmap;
using BitmapPalette = System.Windows.Media.Imaging.BitmapPalette;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using IOPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using PixelFormat = System.Windows.Media.PixelFormat;
using TextDataFormat = System.Windows.TextDataFormat;

namespace CalmeFen.AiAnswer
{
    /// <summary>与主小白板独立的 AI 答题工具窗（门户 WebView2 + 可选贴到主白板）。</summary>
    public partial class AiAnswerToolWindow : Window
    {
        /// <summary>
        /// Tries the WPF decoder first and falls back to System.Drawing when that throws. Returns
        /// the first frame frozen so it can be used from other threads, or null when there is no
        /// frame or both decoders fail; only the second failure is logged.
        /// </summary>
        private static BitmapSource? DecodeReplyImageBytes(byte[] data)
        {
            // 先用 PresentationCore 解码。
            try
            {
                using var ms = new MemoryStream(data, writable: false);
                // OnLoad reads all pixels before the using block disposes the stream; with lazy
                // loading the frame would later read from a closed stream.
                var bd = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (bd.Frames.Count == 0)
                    return null;
                var fr = bd.Frames[0];
                fr.Freeze();
                return fr;
            }
            catch
            {
                // 再退 GDI+（System.Drawing）。
                try
                {
                    // GDI+ needs its source stream open for the Bitmap's lifetime, so both stay
                    // alive until the conversion to a frozen BitmapSource has finished.
                    using var ms = new MemoryStream(data);
                    using var b = new Bitmap(ms);
                    return BitmapConversion.ToFrozenBitmapSource(b);
                }
                catch (Exception ex)
                {
                    CrashLogger.Log("AI: paste decode image failed: " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// 执行页面提取脚本并得到回答文本。
        /// 若脚本点过复制键，优先读取剪贴板文本；否则使用脚本返回的文本。提取失败返回 null。
        /// </summary>
        private async Task<string?> TryExtractFromScriptAsync(Func<Task<string?>> execute)
        {
            // execute runs the page's extraction script and returns its JSON result as a string;
            // an exception from it is logged and treated the same as a missing result.
            string? raw;
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the WPF
                // Clipboard calls below require.
                raw = await execute().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CrashLogger.Log("AI: paste extract script failed: " + ex.Message);
                raw = null;
            }

            var (text, viaCopy) = ParseExtracted(raw);
            // 站点点了「复制」：稍等剪贴板更新后，优先使用剪贴板中的文本。
            if (viaCopy)
            {
                // The 280 ms pause gives the page's copy action time to reach the system clipboard
                // before it is read.
                await Task.Delay(280).ConfigureAwait(true);
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        var clipboardText = Clipboard.GetText()?.Trim() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(clipboardText))
                        {
                            // Markers are unwrapped on clipboard text only. If markers are present
                            // but every marked section is blank, the reply counts as missing, and
                            // the script text is not used as a fallback.
                            clipboardText = UnwrapReplyMarks(clipboardText);
                            if (string.IsNullOrWhiteSpace(clipboardText))
                            {
                                return null;
                            }

                            // Same 20000-character cap that ReadExtract applies to script text, so
                            // both sources are bounded alike.
                            if (clipboardText.Length > 20000)
                            {
                                clipboardText = clipboardText.Substring(0, 20000);
                            }

                            return RepairMathLineBreaks(clipboardText);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A clipboard failure is only logged; control falls through to the
                    // script-returned text below.
                    CrashLogger.Log("AI: paste clipboard after copy click: " + ex.Message);
                }
            }

            // 剪贴板没有可用文本时，使用脚本直接返回的文本。
            if (!string.IsNullOrWhiteSpace(text))
                return RepairMathLineBreaks(text);

            // Logs non-empty results that yielded no text, cut to 180 characters; the literal
            // string "null" is treated as no result, as in ParseExtracted.
            if (!string.IsNullOrWhiteSpace(raw) && raw != "null")
                CrashLogger.Log("AI: paste extract empty raw=" + TruncateLog(raw, 180));

            return null;
        }

        /// <summary>
        /// 解析提取脚本的返回值（JSON 对象，或包着 JSON 对象的 JSON 字符串）为 (文本, 是否经复制键)。
        /// 无法解析时返回 (null, false)。
        /// </summary>
        internal static (string? Text, bool ViaCopy) ParseExtracted(string? scriptJson)
        {
            // Example: '{"ok":true,"text":" a ","viaCopy":false}' gives ("a", false). Malformed
            // JSON is caught below and also gives (null, false).
            if (string.IsNullOrWhiteSpace(scriptJson) || scriptJson == "null")
                return (null, false);

            try
            {
                using var doc = JsonDocument.Parse(scriptJson);
                var root = doc.RootElement;
                // A string root means the script returned a JSON string holding the object, so the
                // inner text is parsed a second time.
                if (root.ValueKind == JsonValueKind.String)
                {
                    var inner = root.GetString();
                    if (string.IsNullOrWhiteSpace(inner))
                        return (null, false);
                    using var inner_doc = JsonDocument.Parse(inner);
                    return ReadExtract(inner_doc.RootElement);
                }

                return ReadExtract(root);
            }
            catch
            {
                return (null, false);
            }
        }

        /// <summary>读取脚本返回 {ok,text,viaCopy} 为 (文本提取, 是否经复制键)。</summary>
        private static (string? Text, bool ViaCopy) ReadExtract(JsonElement root)
        {
            // Only an object is read. viaCopy counts only when it is the JSON literal true, so
            // "true" as a string or a missing property both mean false.
            if (root.ValueKind != JsonValueKind.Object)
                return (null, false);

            bool viaCopy = root.TryGetProperty("viaCopy", out var vcEl) && vcEl.ValueKind == JsonValueKind.True;
            // 点过复制键时即使 ok=false 也继续，由调用方读取剪贴板。
            if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False && !viaCopy)
                return (null, false);

            string? text = null;
            // text must be a JSON string. Non-blank text is trimmed and capped at 20000
            // characters; blank or missing text becomes null.
            if (root.TryGetProperty("text", out var te) && te.ValueKind == JsonValueKind.String)
                text = te.GetString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                text = text.Trim();
                if (text.Length > 20000)
                    text = text.Substring(0, 20000);
            }
            else
                text = null;

            return (text, viaCopy);
        }

        /// <summary>
        /// Example: a 200-character value with max 180 becomes its first 180 characters followed by
        /// an ellipsis.
        /// </summary>
        private static string TruncateLog(string value, int max)
            => value.Length <= max ? value : value.Substring(0, max) + "…";

        /// <summary>
        /// Searches backward for the last [[start]]…[[end]] pair and returns its trimmed content.
        /// If that content is blank, it moves to earlier pairs. Example: "[[start]]a[[end]] x
        /// [[start]] [[end]]" gives "a". Text with no complete pair comes back unchanged; text
        /// whose pairs are all blank gives an empty string.
        /// </summary>
        private static string UnwrapReplyMarks(string text)
        {
            // Line endings are unified first, so returned content contains only \n breaks.
            var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var end = normalized.Length;
            bool foundMarked = false;

            while (end > 0)
            {
                // The search starts before the current limit, so each round only looks at text
                // ahead of the previously examined [[start]].
                var endMark = normalized.LastIndexOf("[[end]]", end - 1, StringComparison.Ordinal);
                if (endMark < 0)
                {
                    break;
                }

                // The matching [[start]] is looked for backward from this [[end]], so nested or
                // reversed markers pair with the nearest preceding start.
                var startMark = normalized.LastIndexOf("[[start]]", endMark, StringComparison.Ordinal);
                if (startMark < 0)
                {
                    break;
                }

                foundMarked = true;
                var candidate = normalized.Substring(
                        startMark + "[[start]]".Length,
                        endMark - startMark - "[[start]]".Length)
                    .Trim();
                if (!string.IsNullOrEmpty(candidate))
                {
                    return candidate;
                }

                // Moves the limit to this start so the next round looks at the text before this
                // blank pair.
                end = startMark;
            }

            if (!foundMarked)
            {
                // 页面未注入标记时保持旧链路行为。
                return text;
            }

            return string.Empty;
        }

        /// <summary>
        /// 修复网页数学公式复制后的断行：把单独成行的上标数字拼回前一行（转为 Unicode 上标），
        /// 并合并在运算符处断开的行。
        /// </summary>
        internal static string RepairMathLineBreaks(string text)
        {
            // Rejoins formula fragments. "x" followed by a line "2" becomes "x²". "y = 3x"
            // followed by "+ 1" becomes "y = 3x + 1". "a +" followed by "b" becomes "a +b".
            // Whitespace-only input is returned unchanged.
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // Non-breaking spaces become plain spaces so trimming and the character tests see
            // them. Only \r\n pairs are converted; a lone \r stays inside its line.
            text = text.Replace('\u00A0', ' ').Replace("\r\n", "\n");
            var lines = text.Split('\n');
            var merged = new List<string>(lines.Length);

            for (int i = 0; i < lines.Length; i++)
            {
                var currentLine = lines[i];
                // The inner loop keeps absorbing following lines into currentLine until no rule
                // applies. Example: "x", "2", "+ 1" collapses into "x² + 1", because '²' counts as
                // a join-left character.
                while (i + 1 < lines.Length)
                {
                    var nextLine = lines[i + 1].TrimStart();
                    var currentLineTrimmedEnd = currentLine.TrimEnd();
                    // A blank line on either side, or a current line longer than 120 characters,
                    // stops merging, so paragraph breaks and long prose lines are kept. These
                    // checks also make the character indexing below safe.
                    if (string.IsNullOrEmpty(currentLineTrimmedEnd)
                        || string.IsNullOrEmpty(nextLine)
                        || currentLineTrimmedEnd.Length > 120)
                    {
                        break;
                    }

                    var nextSuper = nextLine.Trim();
                    var nextLength = nextSuper.Length;

                    // 独立上标：x + 「2」下一行，下一行仅 1～4 个 ASCII 数字。
                    if (nextLength >= 1
                        && nextLength <= 4
                        && System.Text.RegularExpressions.Regex.IsMatch(nextSuper, "^[0-9]{1,4}$")
                        && IsMathExponentBaseChar(currentLineTrimmedEnd[currentLineTrimmedEnd.Length - 1]))
                    {
                        currentLine = currentLineTrimmedEnd + ToUnicodeSuper(nextSuper);
                        i++;
                        continue;
                    }

                    // 断行式运算：下一行以运算符开头。
                    if (IsMathJoinLeftChar(currentLineTrimmedEnd[currentLineTrimmedEnd.Length - 1])
                        && IsMathOperatorChar(nextLine[0]))
                    {
                        // If the current line already ends with an operator, the operator line is
                        // appended directly. Otherwise a space separates them.
                        currentLine = IsMathOperatorChar(currentLineTrimmedEnd[currentLineTrimmedEnd.Length - 1])
                            ? currentLineTrimmedEnd + nextLine
                            : currentLineTrimmedEnd + ' ' + nextLine;
                        i++;
                        continue;
                    }

                    // 断行式：结尾为运算符，下一行以变量、数字或括号开头。
                    if (IsMathOperatorChar(currentLineTrimmedEnd[currentLineTrimmedEnd.Length - 1])
                        && (IsMathExponentBaseChar(nextLine[0]) || nextLine[0] == '(' || nextLine[0] == '['))
                    {
                        // A trailing operator is joined to the next line with no space, whether
                        // that line starts with an operand or a bracket.
                        currentLine = currentLineTrimmedEnd + nextLine;
                        i++;
                        continue;
                    }

                    break;
                }

                merged.Add(currentLine);
            }

            // Final cleanup: spaces or tabs before each newline are removed, runs of three or more
            // newlines shrink to one blank line, and the result is trimmed.
            return System.Text.RegularExpressions.Regex
                .Replace(
                    System.Text.RegularExpressions.Regex.Replace(
                        string.Join("\n", merged),
                        @"[ \t]+\n",
                        "\n"),
                    @"\n{3,}",
                    "\n\n")
                .Trim();
        }

        /// <summary>
        /// Characters that can carry an exponent: ASCII digits and letters, closing brackets, and
        /// the Greek and Coptic block U+0370–U+03FF.
        /// </summary>
        private static bool IsMathExponentBaseChar(char c)
        {
            return (c >= '0' && c <= '9')
                || (c >= 'a' && c <= 'z')
                || (c >= 'A' && c <= 'Z')
                || c == ')'
                || c == ']'
                || c == '}'
                || (c >= '\u0370' && c <= '\u03FF'); // α–ω
        }

        private static bool IsMathOperatorChar(char c)
        {
            return c == '+'
                || c == '-'
                || c == '*'
                || c == '/'
                || c == '·'
                || c == '×'
                || c == '÷'
                || c == '='
                || c == '±'
                || c == '≤'
                || c == '≥'
                || c == '≈'
                || c == '≠';
        }

        /// <summary>
        /// Extends the exponent-base set with operators and superscript/subscript characters, so a
        /// line ending in "x²" can still take a continuing operator line.
        /// </summary>
        private static bool IsMathJoinLeftChar(char c)
        {
            return IsMathExponentBaseChar(c)
                || IsMathOperatorChar(c)
                || c == '²'
                || c == '³'
                || c == '¹'
                || (c >= '\u2070' && c <= '\u207F')
                || (c >= '\u2080' && c <= '\u208E'); // 上下标块
        }

        /// <summary>
        /// Whitespace is removed first. If any character has no superscript form, the whole input
        /// falls back to "^(digits)". Example: "12" becomes "¹²". From RepairMathLineBreaks it
        /// receives ASCII digits, which all map.
        /// </summary>
        private static string ToUnicodeSuper(string digits)
        {
            digits = System.Text.RegularExpressions.Regex.Replace(digits, @"\s+", "");
            if (digits.Length == 0)
                return string.Empty;

            var sb = new StringBuilder(digits.Length);
            foreach (var ch in digits)
            {
                if (!TryMapSuper(ch, out var mapped))
                    return "^(" + digits + ")";
                sb.Append(mapped);
            }

            return sb.ToString();
        }

        /// <summary>
        /// '\0' marks an unmapped character, so the return value is false exactly when no
        /// superscript form is listed.
        /// </summary>
        private static bool TryMapSuper(char c, out char mapped)
        {
            mapped = c switch
            {
                '0' => '⁰',
                '1' => '¹',
                '2' => '²',
                '3' => '³',
                '4' => '⁴',
                '5' => '⁵',
                '6' => '⁶',
                '7' => '⁷',
                '8' => '⁸',
                '9' => '⁹',
                '+' => '⁺',
                '-' => '⁻',
                '=' => '⁼',
                '(' => '⁽',
                ')' => '⁾',
                'n' => 'ⁿ',
                'i' => 'ⁱ',
                _ => '\0'
            };
            return mapped != '\0';
        }

        /// <summary>
        /// Shows message in the error or success colour, then restores the default hint after 2.4
        /// seconds. Does nothing when the hint element is absent.
        /// </summary>
        private void ShowPasteStatus(string message, bool isError)
        {
            if (PasteToCanvasHint == null)
                return;
            PasteToCanvasHint.Text = message;
            PasteToCanvasHint.Foreground = new SolidColorBrush(isError
                ? System.Windows.Media.Color.FromRgb(0xB4, 0x23, 0x18)
                : System.Windows.Media.Color.FromRgb(0x12, 0x7A, 0x3A));
            // Stopping the previous timer keeps an older message from resetting the hint before
            // the newest message's 2.4 seconds have passed.
            _pasteStatusTimer?.Stop();
            _pasteStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.4) };
            _pasteStatusTimer.Tick += (_, _) =>
            {
                _pasteStatusTimer?.Stop();
                RestorePasteHint();
            };
            _pasteStatusTimer.Start();
        }

        /// <summary>
        /// Puts back the localized default hint text and its neutral colour; ShowPasteStatus's
        /// timer and ApplyChromeLanguage both call this.
        /// </summary>
        private void RestorePasteHint()
        {
            if (PasteToCanvasHint == null)
                return;
            PasteToCanvasHint.Text = Localizer.GetString("ai_answer.paste_to_canvas_hint");
            PasteToCanvasHint.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x70, 0x85));
        }
        /// <summary>本窗门户加载期的取消信号；<see cref="ApplyPortalUrl"/> 换门户时会取消。</summary>
        internal CancellationToken PortalLifetime => _portalLifetime.Token;

        /// <summary>当前门户的归一化模型键。</summary>
        internal string PortalKey => _titleModelKey;

        /// <summary>当前门户是否就是 (portalUrl, modelKey)。</summary>
        internal bool IsOnPortal(string? portalUrl, string? modelKey)
        {
            // A blank URL never matches. The model key is compared after the same normalization
            // used when storing _titleModelKey, and the URL is compared trimmed and
            // case-insensitively, as _portalUrl is stored trimmed.
            if (string.IsNullOrWhiteSpace(portalUrl))
                return false;
            if (!string.Equals(PortalKey, AiAnswerModelOptions.NormalizeKey(modelKey), StringComparison.OrdinalIgnoreCase))
                return false;
            return string.Equals(_portalUrl, portalUrl.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private readonly List<Microsoft.Web.WebView2.Core.CoreWebView2Frame> _aiWebFrames = new();
        /// <summary>
        /// A fixed folder under the app's local data, with private mode off, lets page sign-ins and
        /// cookies persist between runs.
        /// </summary>
        private readonly string _webViewUserDataFolder = AppLocalDataPaths.Combine("WebView2AiAnswer");
        /// <summary>
        /// Replaced by ApplyPortalUrl, so callers must read PortalLifetime again rather than keep
        /// an old source.
        /// </summary>
        private CancellationTokenSource _portalLifetime = new();
        /// <summary>
        /// Initial and maximum count of 1: only one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _webPasteSendLock = new(1, 1);

        /// <summary>
        /// The title fields and _portalUrl are set before InitializeComponent because
        /// ApplyChromeLanguage, called below, reads them. A blank portalUrl falls back to a default
        /// built-in portal address.
        /// </summary>
        public AiAnswerToolWindow(string? portalUrl = null, string? modelKey = null, string? displayName = null)
        {
            _titleDisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();
            _titleModelKey = AiAnswerModelOptions.NormalizeKey(modelKey);
            _portalUrl = string.IsNullOrWhiteSpace(portalUrl) ? AiAnswerModelOptions.GetUrl("doubao") : portalUrl.Trim();

            InitializeComponent();
            // The user data folder is created before being handed to WebView2.
            Directory.CreateDirectory(_webViewUserDataFolder);
            // CreationProperties take effect only if set before the control creates its
            // CoreWebView2, which is why this happens right after InitializeComponent.
            WebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = _webViewUserDataFolder,
                IsInPrivateModeEnabled = false
            };
            ApplyChromeLanguage();
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The window starts parked at -32000, which the on-screen checks treat as not shown
            // until a Show method assigns real bounds.
            Left = -32000;
            Top = -32000;
            StateChanged += OnWindowStateChanged;
            Loaded += OnLoadedFirstNavigate;
            SourceInitialized += OnSourceInitializedAiAnswer;
            // Every activation asks the main window to recover its ink session; failures are
            // swallowed inside that call.
            Activated += (_, _) => TryRequestMainInkSessionRecovery();
            SizeChanged += OnAiAnswerWindowSizeChanged;
            IsVisibleChanged += OnAiAnswerWindowIsVisibleChanged;
            ContentRendered += OnAiAnswerWindowContentRendered;
            Cursor = System.Windows.Input.Cursors.Arrow;
            if (WebView != null)
                WebView.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Same test as IsShownToUser: visible, normal state, and not parked beyond -10000.
        /// </summary>
        private bool IsOnScreenForUser()
            => IsVisible && WindowState == WindowState.Normal && Left > -10000 && Top > -10000;

        /// <summary>
        /// Resizes while hidden or parked are ignored; only an on-screen window pushes its size to
        /// the WebView.
        /// </summary>
        private void OnAiAnswerWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsOnScreenForUser())
                return;
            SyncWebViewToHost();
        }

        private void OnAiAnswerWindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsOnScreenForUser())
                return;
            ScheduleSyncWebViewToHostAfterShow();
        }

        private void OnAiAnswerWindowContentRendered(object? sender, EventArgs e)
        {
            if (!IsOnScreenForUser())
                return;
            ScheduleSyncWebViewToHostAfterShow();
        }

        /// <summary>
        /// Only acts when the application's main window is the whiteboard MainWindow; any exception
        /// from the recovery is swallowed.
        /// </summary>
        private static void TryRequestMainInkSessionRecovery()
        {
            try
            {
                if (Application.Current?.MainWindow is not MainWindow mw)
                    return;
                mw.RecoverMainInkAfterAiAnswerWindowFocus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unsubscribes itself so the style change and hook are applied once per window handle.
        /// </summary>
        private void OnSourceInitializedAiAnswer(object? sender, EventArgs e)
        {
            SourceInitialized -= OnSourceInitializedAiAnswer;
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == nint.Zero)
                return;
            TryHideMinAndMaxButtons(hwnd);
            if (PresentationSource.FromVisual(this) is HwndSource src)
                src.AddHook(FilterSysCommandMinMaxHook);
        }

        /// <summary>
        /// Swallows maximize and minimize system commands so they cannot change the window state.
        /// The low four bits of wParam are reserved by Windows, hence the 0xFFF0 mask. All other
        /// messages pass through.
        /// </summary>
        private nint FilterSysCommandMinMaxHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg != WM_SYSCOMMAND)
                return nint.Zero;
            var cmd = wParam.ToInt32() & 0xFFF0;
            if (cmd == (int)SC_MAXIMIZE || cmd == (int)SC_MINIMIZE)
            {
                handled = true;
                return nint.Zero;
            }

            return nint.Zero;
        }

        /// <summary>
        /// Clears both box styles and removes the matching system-menu items. SWP_FRAMECHANGED
        /// makes Windows redraw the frame with the new style without moving or resizing. Errors are
        /// ignored.
        /// </summary>
        private static void TryHideMinAndMaxButtons(nint hwnd)
        {
            try
            {
                var gwl = GetWindowLong(hwnd, GWL_STYLE);
                SetWindowLong(hwnd, GWL_STYLE, gwl & ~0x10000 /*WS_MAXIMIZEBOX*/ & ~0x20000 /*WS_MINIMIZEBOX*/);
                var sm = GetSystemMenu(hwnd, false);
                if (sm != nint.Zero)
                {
                    RemoveMenu(sm, SC_MAXIMIZE, 0u /*MF_BYCOMMAND*/);
                    RemoveMenu(sm, SC_MINIMIZE, 0u /*MF_BYCOMMAND*/);
                }

                SetWindowPos(hwnd, nint.Zero, 0, 0, 0, 0,
                    0x0001 /*SWP_NOSIZE*/ | 0x0002 /*SWP_NOMOVE*/ | 0x0004 /*SWP_NOZORDER*/ | 0x0020 /*SWP_FRAMECHANGED*/);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 向门户网站发送按键后调用：收掉 OverrideCursor，恢复系统光标显示计数，并把光标刷回原位。
        /// </summary>
        internal static void RestoreCursorAfterSendKeys()
        {
            try
            {
                // Clears any WPF-wide cursor override left from the send operation.
                Mouse.OverrideCursor = null;
            }
            catch
            {
            }

            try
            {
                // ShowCursor keeps a display counter, and the cursor shows when it is 0 or above.
                // The first loop raises a negative count to 0 or more; the second lowers a
                // positive count back to exactly 0.
                int displayCount;
                do
                {
                    displayCount = NativeShowCursor(true);
                } while (displayCount < 0);

                while (displayCount > 0)
                {
                    displayCount = NativeShowCursor(false);
                }
            }
            catch
            {
            }

            try
            {
                // Setting the cursor to its current position leaves it in place but makes the
                // system refresh its shape.
                if (GetCursorPos(out var pos))
                {
                    SetCursorPos(pos.X, pos.Y);
                }
            }
            catch
            {
            }
        }

        /// <param name="portalUrl">模型门户地址。</param>
        /// <param name="modelKey">模型键；为空时沿用现有模型键。</param>
        /// <param name="displayName">自定义模型的显示名；会进入窗口标题。</param>
        internal void ApplyPortalUrl(string? portalUrl, string? modelKey = null, string? displayName = null)
        {
            // The model key and display name change only when a model key is given; a blank
            // displayName then clears any old custom name.
            if (!string.IsNullOrWhiteSpace(modelKey))
            {
                _titleModelKey = AiAnswerModelOptions.NormalizeKey(modelKey);
                _titleDisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();
            }

            // A blank URL only refreshes the title and paste bar, and leaves the lifetime token
            // and page alone.
            if (string.IsNullOrWhiteSpace(portalUrl))
            {
                ApplyChromeLanguage();
                return;
            }

            // 换门户前先取消旧生命周期，让仍在等待旧门户的操作结束。
            _portalLifetime.Cancel();
            _portalLifetime.Dispose();
            _portalLifetime = new CancellationTokenSource();
            _portalUrl = portalUrl.Trim();
            try
            {
                // Before the WebView core exists, CoreWebView2 is null and only _portalUrl
                // changes. Navigation errors are ignored.
                WebView.CoreWebView2?.Navigate(_portalUrl);
            }
            catch
            {
            }

            ApplyChromeLanguage();
        }

        internal void ApplyChromeLanguage()
        {
            // The title is "app name-model name". A custom display name is used only for
            // non-built-in keys; otherwise the model's localized toolbar name is used.
            var appTitle = Localizer.GetString("toolbar.ai_answer_title");
            var modelTitle = !AiAnswerModelOptions.IsBuiltInKey(_titleModelKey)
                             && !string.IsNullOrWhiteSpace(_titleDisplayName)
                ? _titleDisplayName!
                : Localizer.GetString(AiAnswerModelOptions.GetToolbarModelLocalizationKey(_titleModelKey));
            Title = appTitle + "-" + modelTitle;
            // The paste-to-canvas bar is collapsed for one app-type key and shown for every other
            // key.
            if (PasteToCanvasBar != null)
                PasteToCanvasBar.Visibility = AiAnswerModelOptions.IsDoubaoAppKey(_titleModelKey)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            if (PasteToCanvasButtonLabel != null)
                PasteToCanvasButtonLabel.Text = Localizer.GetString("ai_answer.paste_to_canvas");
            RestorePasteHint();
        }

        /// <summary>
        /// 初始化 WebView2，但不向用户展示窗口。
        /// 启动后预创建，避免第一次打开工具时重复拉起 Edge/WebView2（部分电脑初始化耗时明显）。
        /// </summary>
        internal void PreloadWebViewHidden()
        {
            // Shows and immediately hides the window, with no owner, zero opacity and no
            // activation, while it is parked off-screen. This creates the window handle and starts
            // WebView2 without anything appearing. The finally block restores owner, opacity and
            // activation even if Show throws.
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -32000;
            Top = -32000;
            var owner = Owner;
            var opacity = Opacity;
            Owner = null;
            Opacity = 0;
            try
            {
                Show();
                Hide();
            }
            finally
            {
                Opacity = opacity;
                Owner = owner;
                ShowActivated = true;
            }
        }

        /// <summary>
        /// 为会议分屏预先在屏外显示本窗：解除 Owner、按自然尺寸放到屏外，且不可交互。
        /// </summary>
        internal void ParkMeetingSplitInBackground()
        {
            // Starts WebView initialization without waiting for it. The window is visible but
            // parked at -32000 and ignores hit testing, so the on-screen checks skip WebView
            // resizing until ShowForMeetingSplit moves it into place.
            EnsureWebViewInitializedAsync(true);
            _meetingSplitActive = true;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            try { Owner = null; } catch { }
            var naturalSize = GetNaturalSize();
            Width = Math.Max(MinWidth, naturalSize.Width);
            Height = Math.Max(MinHeight, naturalSize.Height);
            Left = -32000;
            Top = -32000;
            try
            {
                Opacity = 1;
            }
            catch
            {
            }
            IsHitTestVisible = false;
            WindowState = WindowState.Normal;
            if (!IsVisible)
                Show();
            ShowActivated = true;
        }

        /// <summary>
        /// Fast path: a visible, on-screen instance with a usable owner is only activated.
        /// Otherwise the steps are: save bounds, hide, choose owner and bounds, clamp height, show,
        /// activate, and resize the WebView once shown.
        /// </summary>
        internal void ShowForUser()
        {
            EnsureWebViewInitializedAsync(true);
            var main = Application.Current?.MainWindow;
            try
            {
                Opacity = 1;
            }
            catch
            {
            }

            IsHitTestVisible = true;

            if (CanReuseVisibleInstance(main))
            {
                try
                {
                    Activate();
                }
                catch
                {
                }

                ScheduleSyncWebViewToHostAfterShow();
                return;
            }

            if (IsVisible)
            {
                // Bounds are saved before hiding, because RememberUserBoundsIfShown ignores a
                // window that is not visible.
                RememberUserBoundsIfShown();
                try
                {
                    Hide();
                }
                catch
                {
                }
            }

            try
            {
                ApplyOwnerForShow(main);
                ApplyShowBounds(main);
            }
            catch
            {
            }

            // Clamping runs after the bounds are restored, so saved bounds that would cover the
            // main window's bottom toolbar are cut or moved.
            ClampHeightToKeepMainToolbarVisible();
            WindowState = WindowState.Normal;
            Show();
            try
            {
                Activate();
            }
            catch
            {
            }

            ScheduleSyncWebViewToHostAfterShow();
        }

        internal void ShowForMeetingSplit(Window owner, Rect bounds)
        {
            // Marks meeting-split mode and places the window at the given bounds, raised to the
            // minimum size. An owner assignment that throws is ignored and the window is shown
            // anyway.
            EnsureWebViewInitializedAsync(true);
            _meetingSplitActive = true;
            try
            {
                Opacity = 1;
            }
            catch
            {
            }
            IsHitTestVisible = true;
            try
            {
                Owner = owner;
            }
            catch
            {
            }

            WindowState = WindowState.Normal;
            Left = bounds.X;
            Top = bounds.Y;
            Width = Math.Max(MinWidth, bounds.Width);
            Height = Math.Max(MinHeight, bounds.Height);
            Show();
            try
            {
                Activate();
            }
            catch
            {
            }

            ScheduleSyncWebViewToHostAfterShow();
        }

        /// <summary>
        /// 主白板被模态对话框禁用时，把本窗显示在主显示器中央，并保持可用、位于模态窗之上。
        /// </summary>
        internal void ShowOwnedByModal(Window modalOwner)
        {
            // Repositions only when the window is hidden, not in normal state, or parked. An
            // on-screen window keeps its position and is just enabled and raised. Clears
            // meeting-split mode.
            EnsureWebViewInitializedAsync(true);
            try
            {
                Opacity = 1;
            }
            catch
            {
            }

            IsHitTestVisible = true;
            IsEnabled = true;
            _meetingSplitActive = false;
            if (!IsVisible || WindowState != WindowState.Normal || !(Left > -10000))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                var size = GetNaturalSize();
                Width = Math.Max(MinWidth, size.Width);
                Height = Math.Max(MinHeight, size.Height);
                CenterOnPrimaryWorkArea(Width, Height);
                WindowState = WindowState.Normal;
                Show();
            }

            try
            {
                Activate();
            }
            catch
            {
            }

            // 显式恢复 Win32 启用状态并提到模态窗之上。
            EnableAndRaiseAbove(modalOwner);
            // 空闲时再执行一次，防止之后的窗口激活打乱 Z 序。
            _ = Dispatcher.BeginInvoke((Action)(() =>
            {
                EnableAndRaiseAbove(modalOwner);
            }), DispatcherPriority.ApplicationIdle);

            ScheduleSyncWebViewToHostAfterShow();
        }

        /// <summary>
        /// 强制恢复本窗口的启用状态并置顶：除 WPF 的 IsEnabled 外，
        /// 还直接调用 EnableWindow Win32 API 解禁。
        /// </summary>
        private void EnableAndRaiseAbove(Window modalOwner)
        {
            // EnsureHandle creates the Win32 handle when the window has not been shown yet, so
            // EnableWindow and SetWindowPos have a handle to act on.
            try
            {
                IsEnabled = true;
                var myHandle = new WindowInteropHelper(this);
                myHandle.EnsureHandle();
                if (myHandle.Handle == IntPtr.Zero)
                    return;
                EnableWindow(myHandle.Handle, true);
                var ownerHandle = new WindowInteropHelper(modalOwner);
                ownerHandle.EnsureHandle();
                // 只升 Z 序、不动大小位置。
                const uint flags = 0x0002 /*SWP_NOMOVE*/ | 0x0001 /*SWP_NOSIZE*/;
                SetWindowPos(myHandle.Handle, HWND_TOP, 0, 0, 0, 0, flags);
            }
            catch
            {
                // SetWindowPos 极少数情况下会失败（访问受限/句柄失效），忽略即可。
            }
        }

        /// <summary>
        /// 显示尺寸：优先沿用最近一次记下的用户窗口尺寸（不小于最小尺寸时），否则为 560×800。
        /// </summary>
        internal System.Windows.Size GetNaturalSize()
        {
            // Example: saved bounds of 500×700 with minimums 400×600 give 500×700. Saved bounds
            // smaller than the minimum, or none at all, give 560×800.
            if (_lastUserBounds is { } lub
                && lub.Width >= MinWidth
                && lub.Height >= MinHeight)
            {
                return new System.Windows.Size(lub.Width, lub.Height);
            }

            return new System.Windows.Size(560, 800);
        }

        /// <summary>
        /// 主窗口恢复出桌面后调用：把 owner 关联清空、隐藏自身，
        /// 让工具窗回到独立状态。下次再显示就重新跟随主窗口。
        /// </summary>
        internal void ResetAfterMainWindowRestoredFromDesktop()
        {
            // Bounds are saved before the owner is cleared and the window hidden, so the next
            // ShowForUser can restore the same place. Exceptions are ignored.
            try
            {
                RememberUserBoundsIfShown();
                Owner = null;
                if (IsVisible)
                    Hide();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A meeting AI owner window makes a visible on-screen instance reusable whatever state the
        /// main window is in. Without one, a minimized or parked main window or owner forces the
        /// full show path.
        /// </summary>
        private bool CanReuseVisibleInstance(Window? main)
        {
            if (!IsVisible || WindowState != WindowState.Normal)
                return false;
            if (Left < -10000 || Top < -10000)
                return false;
            if (main is MainWindow mw && mw.TryGetMeetingAiOwnerWindow(out _))
                return true;
            if (main != null)
            {
                if (main.WindowState == WindowState.Minimized || IsMainWindowOffScreenParked(main))
                    return false;
            }

            if (Owner is { } owner)
            {
                if (owner.WindowState == WindowState.Minimized || IsMainWindowOffScreenParked(owner))
                    return false;
            }

            return true;
        }

        private static bool IsMainWindowOffScreenParked(Window w)
            => w is MainWindow mw && mw.IsOffScreenParkedForMeeting();

        private static bool IsMainWindowUsableAsOwner(Window? main)
            => main != null
                && main.WindowState != WindowState.Minimized
                && !IsMainWindowOffScreenParked(main);

        /// <summary>
        /// Owner priority: the meeting AI owner window, then the main window if it is not minimized
        /// or parked, otherwise no owner.
        /// </summary>
        private void ApplyOwnerForShow(Window? main)
        {
            if (main is MainWindow mw && mw.TryGetMeetingAiOwnerWindow(out var meetingStateOwner))
            {
                Owner = meetingStateOwner;
                return;
            }

            if (IsMainWindowUsableAsOwner(main))
            {
                Owner = main;
                return;
            }

            Owner = null;
        }

        /// <summary>
        /// Saved bounds win if IsRectOnAnyScreen accepts them; a zero width or height keeps the
        /// current size. Otherwise the window is centered on the meeting owner, a usable main
        /// window, or the primary work area, in that order.
        /// </summary>
        private void ApplyShowBounds(Window? main)
        {
            if (_lastUserBounds is { } lub && IsRectOnAnyScreen(lub))
            {
                Left = lub.X;
                Top = lub.Y;
                if (lub.Width > 0) Width = lub.Width;
                if (lub.Height > 0) Height = lub.Height;
                return;
            }

            // Actual sizes are zero before the first layout, so the assigned Width and Height are
            // used then.
            var w = ActualWidth > 0 ? ActualWidth : Width;
            var h = ActualHeight > 0 ? ActualHeight : Height;

            if (main is MainWindow mw && mw.TryGetMeetingAiOwnerWindow(out var stateOwner))
            {
                CenterOnWindow(stateOwner, w, h);
                return;
            }

            if (main != null)
            {
                var owner = main;
                if (IsMainWindowUsableAsOwner(owner))
                {
                    CenterOnWindow(owner, w, h);
                    return;
                }
            }

            CenterOnPrimaryWorkArea(w, h);
        }

        /// <summary>
        /// Math.Max(0, …) keeps a tool window larger than its owner aligned to the owner's left or
        /// top edge. Example: owner Left 100, width 1000, tool width 560 gives Left 320.
        /// </summary>
        private void CenterOnWindow(Window owner, double w, double h)
        {
            var ow = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
            var oh = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
            Left = owner.Left + Math.Max(0, (ow - w) / 2);
            Top = owner.Top + Math.Max(0, (oh - h) / 2);
        }

        private void CenterOnPrimaryWorkArea(double w, double h)
        {
            // SystemParameters.WorkArea is the primary screen's area without the taskbar, in DIPs.
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + Math.Max(0, (wa.Width - w) / 2);
            Top = wa.Top + Math.Max(0, (wa.Height - h) / 2);
        }

        /// <summary>
        /// 把工具窗的底边钳到主窗口底栏顶部之上（或工作区底部之上），
        /// 高度不够时再把工具窗上移，但不越过工作区顶部。
        /// </summary>
        private void ClampHeightToKeepMainToolbarVisible()
        {
            // Example: allowed bottom 1000, Top 300, Height 800. Height shrinks to 700 unless
            // MinHeight is larger. With MinHeight 800 the window instead moves up to Top 200, but
            // never above the work area top. Errors leave bounds unchanged.
            try
            {
                var allowedBottom = GetAllowedBottomDip();
                var windowHeight = Height;
                if (Top + windowHeight <= allowedBottom)
                    return;

                var allowedHeight = Math.Max(MinHeight, allowedBottom - Top);
                if (allowedHeight < windowHeight)
                {
                    Height = allowedHeight;
                    windowHeight = allowedHeight;
                }

                if (Top + windowHeight > allowedBottom)
                {
                    Top = Math.Max(SystemParameters.WorkArea.Top, allowedBottom - windowHeight);
                }
            }
            catch
            {
                // 出错时不修正，避免阻塞显示流程。
            }
        }

        private static double GetAllowedBottomDip()
        {
            // 主窗口可见时以其底栏顶部为界，否则以工作区底部为界（各留 8 DIP）。
            try
            {
                // Only a visible, non-minimized, non-parked main window defines the limit.
                if (Application.Current?.MainWindow is MainWindow mw
                    && mw.WindowState != WindowState.Minimized
                    && mw.IsVisible
                    && !mw.IsOffScreenParkedForMeeting())
                {
                    var mainBottom = mw.GetBottomToolbarTopDip();
                    // A toolbar top at or below 200 DIPs is not trusted, and the work-area bottom
                    // is used instead. Example: a toolbar top of 1000 gives 992.
                    if (mainBottom is { } b && b > 200)
                        return b - 8;
                }
            }
            catch
            {
            }

            return SystemParameters.WorkArea.Bottom - 8;
        }

        /// <summary>
        /// 用户当前是否能看到本工具窗（用于与主窗口复位逻辑区分，避免在用户隐藏状态下被误改）。
        /// </summary>
        internal bool IsShownToUser
            => IsVisible && WindowState == WindowState.Normal && Left > -10000 && Top > -10000;

        /// <summary>
        /// 如果当前窗口在屏幕上，把实际 X/Y/宽/高记下来，供下次显示时恢复。
        /// </summary>
        internal void RememberUserBoundsIfShown()
        {
            // Hidden, non-normal or parked windows are skipped so off-screen coordinates never
            // become the saved bounds. Actual size is preferred over the assigned size, once
            // layout has run.
            try
            {
                if (!IsVisible || WindowState != WindowState.Normal)
                    return;
                if (Left <= -10000 || Top <= -10000)
                    return;
                var w = ActualWidth > 0 ? ActualWidth : Width;
                var h = ActualHeight > 0 ? ActualHeight : Height;
                _lastUserBounds = new Rect(Left, Top, w, h);
            }
            catch
            {
            }
        }
    }
}
