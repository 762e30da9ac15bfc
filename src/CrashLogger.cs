/*
 * Appends timestamped diagnostics to two text files in one log directory: error and exception
 * entries to crash.log, and stroke traces to stroke_trace.log. SetLogDirectory picks that
 * directory. While it is unset, or after its resolution fails, writes go to DefaultLogDir. Log and
 * LogException first make sure crash.log begins with an [Env] runtime block. That block is built
 * from the context stored by PrepareRuntimeContextForErrorLog and is prepended to any existing
 * content. The shared fields are guarded by one lock, and the writers swallow their own failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CalmeFen;

public static class CrashLogger
{
    /// <summary>Resolved share output root. Uses the configured folder, or a `UserFile` folder on the desktop when none is configured.</summary>
    internal static string ResolveShareOutputDirectory(string? configuredShareFolderPath)
    {
        // Whitespace-only settings count as unset; a configured value is trimmed, so "  D:\Share "
        // becomes "D:\Share".
        string targetDir = !string.IsNullOrWhiteSpace(configuredShareFolderPath)
            ? configuredShareFolderPath.Trim()
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "UserFile");
        try
        {
            // CreateDirectory returns quietly when the folder already exists, so this both checks
            // and creates. Exceptions other than access or IO errors propagate to the caller, as
            // does a failure to create DefaultLogDir in the fallback.
            Directory.CreateDirectory(targetDir);
            return targetDir;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // When the target folder is not writable, fall back to the default log directory.
            Directory.CreateDirectory(DefaultLogDir);
            return DefaultLogDir;
        }
    }

    /// <summary>
    /// Null means DefaultLogDir is used; always read and written under Lock.
    /// </summary>
    private static string? _logDir;

    private static readonly string DefaultLogDir =
        AppLocalDataPaths.Combine("UserFile");

    /// <summary>
    /// Guards the log directory, the prepared startup context, the stroke-trace counters, and
    /// crash.log's check-then-prepend sequence.
    /// </summary>
    private static readonly object Lock = new();

    public static void SetLogDirectory(string? configuredShareFolderPath)
    {
        try
        {
            // Resolution runs outside the lock. Any failure resets the directory to null, so later
            // writes go to DefaultLogDir.
            string dir = ResolveShareOutputDirectory(configuredShareFolderPath);
            lock (Lock)
            {
                _logDir = dir;
            }
        }
        catch
        {
            lock (Lock)
            {
                _logDir = null;
            }
        }
    }

    /// <summary>
    /// Set by PrepareRuntimeContextForErrorLog. Until then, the two prepared values below are
    /// ignored when the [Env] block is built.
    /// </summary>
    static bool _runtimeContextPrepared;
    static string? _preparedShareFolderPath;
    static bool _preparedStartWithDesktopMode;

    /// <summary>Call once at startup before any <see cref="Log"/> / <see cref="LogException"/> so runtime context is written once when the first error occurs (not at process launch).</summary>
    public static void PrepareRuntimeContextForErrorLog(string? configuredShareFolderPath, bool startWithDesktopMode)
    {
        lock (Lock)
        {
            _preparedShareFolderPath = configuredShareFolderPath;
            _preparedStartWithDesktopMode = startWithDesktopMode;
            _runtimeContextPrepared = true;
        }
    }

    static bool TryBuildRuntimeEnvironmentBlock(string? configuredShareFolderPath, bool startWithDesktopMode, out string block)
    {
        // On failure the method returns false and leaves block empty.
        block = "";
        try
        {
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            Assembly asm = Assembly.GetExecutingAssembly();
            string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(info))
            {
                // Drops build metadata after '+', so "1.2.3+abc" is reported as "1.2.3".
                int plus = info.IndexOf('+', StringComparison.Ordinal);
                if (plus >= 0)
                {
                    info = info.Substring(0, plus);
                }
            }

            // Without an informational version, the three-part assembly version is used, e.g.
            // "1.2.3", and "?" if that is also absent.
            string ver = info ?? asm.GetName().Version?.ToString(3) ?? "?";
            // This resolution also creates the folder as a side effect of
            // ResolveShareOutputDirectory.
            string resolvedOut = ResolveShareOutputDirectory(configuredShareFolderPath);
            string baseDir = AppContext.BaseDirectory ?? "";
            string machine = Environment.MachineName;
            string user = Environment.UserName;
            // Every line carries the [Env] tag, which is what CrashLogStartsWithEnv looks for on
            // the first line.
            block =
                $"[{ts}] [Env] -------- runtime --------{Environment.NewLine}" +
                $"[{ts}] [Env] ver={ver}{Environment.NewLine}" +
                $"[{ts}] [Env] os={Environment.OSVersion}{Environment.NewLine}" +
                $"[{ts}] [Env] x64Process={Environment.Is64BitProcess} clr={Environment.Version}{Environment.NewLine}" +
                $"[{ts}] [Env] machine={machine} user={user}{Environment.NewLine}" +
                $"[{ts}] [Env] baseDir={baseDir}{Environment.NewLine}" +
                $"[{ts}] [Env] shareFolderConfig={(string.IsNullOrWhiteSpace(configuredShareFolderPath) ? "(empty)" : configuredShareFolderPath.Trim())}{Environment.NewLine}" +
                $"[{ts}] [Env] resolvedShareOrUserFileDir={resolvedOut}{Environment.NewLine}" +
                $"[{ts}] [Env] desktopModeArg={startWithDesktopMode}{Environment.NewLine}" +
                $"[{ts}] [Env] ---------------------------{Environment.NewLine}";
            return true;
        }
        catch
        {
            // Do not log here — would recurse; write plain error without env block and retry env on next error.
            return false;
        }
    }

    /// <summary>Before the first error line: prepend [Env] once using startup-prepared context. If erroring before prepare, uses an empty share setting in the block.</summary>
    static void EnsureRuntimeEnvironmentBlockBeforeError()
    {
        // The check and the prepend run under one lock, so two concurrent first errors cannot both
        // add a block.
        lock (Lock)
        {
            string env = _logDir ?? DefaultLogDir;
            string path = Path.Combine(env, "crash.log");
            if (CrashLogStartsWithEnv(path))
            {
                return;
            }

            // If an error comes before preparation, the block shows an empty share setting and
            // desktopModeArg=False.
            string? share = _runtimeContextPrepared ? _preparedShareFolderPath : null;
            bool desktop = _runtimeContextPrepared && _preparedStartWithDesktopMode;
            // If building fails, the error is still written without a block. The next error
            // retries, because the file still won't start with [Env].
            if (!TryBuildRuntimeEnvironmentBlock(share, desktop, out string block))
            {
                return;
            }

            try
            {
                if (!Directory.Exists(env))
                {
                    Directory.CreateDirectory(env);
                }

                // A missing or empty file gets the block appended, which also creates the file.
                if (!File.Exists(path) || new FileInfo(path).Length == 0)
                {
                    File.AppendAllText(path, block);
                }
                else
                {
                    // Prepending rewrites the whole file with the block in front, reading the
                    // entire existing log into memory.
                    File.WriteAllText(path, block + File.ReadAllText(path));
                }
            }
            catch
            {
                // non-fatal
            }
        }
    }

    /// <summary>
    /// Only the first line is inspected. FileShare.ReadWrite lets the read succeed while another
    /// handle has the file open for writing. Any failure counts as "no block".
    /// </summary>
    static bool CrashLogStartsWithEnv(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader sr = new(fs);
            string? first = sr.ReadLine();
            return first is not null && first.Contains("[Env]", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// All errors are swallowed, so callers never see an exception from writing.
    /// </summary>
    static void AppendCrashLogRaw(string text)
    {
        try
        {
            lock (Lock)
            {
                string dir = _logDir ?? DefaultLogDir;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.AppendAllText(Path.Combine(dir, "crash.log"), text);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one environment diagnostic line to crash.log.</summary>
    public static void LogEnvDiagnostic(string message)
    {
        // This does not trigger the runtime block. Because this line carries the [Env] tag, if it
        // is the first line written to crash.log, later errors see an [Env] first line and no full
        // block is prepended.
        try
        {
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            AppendCrashLogRaw($"[{ts}] [Env] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    public static void Log(string message)
    {
        // No try here is needed, because both calls catch their own failures.
        EnsureRuntimeEnvironmentBlockBeforeError();
        AppendCrashLogRaw($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ERR] {message}{Environment.NewLine}");
    }

    public static void LogException(string context, Exception ex)
    {
        try
        {
            EnsureRuntimeEnvironmentBlockBeforeError();
            string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ERR] {context}{Environment.NewLine}" +
                           $"  Message: {ex.Message}{Environment.NewLine}" +
                           $"  HResult: 0x{ex.HResult:X8}{Environment.NewLine}" +
                           $"  StackTrace: {ex.StackTrace}{Environment.NewLine}";
            // Only the first inner exception's message and HResult are recorded, without its stack
            // trace or deeper inner exceptions.
            if (ex.InnerException is not null)
            {
                entry += $"  Inner: {ex.InnerException.Message} hr=0x{ex.InnerException.HResult:X8}{Environment.NewLine}";
            }

            AppendCrashLogRaw(entry);
        }
        catch
        {
            // Never throw from error logging.
        }
    }

    /// <summary>
    /// Started on the first stroke trace, so relMs measures time since that call rather than since
    /// process start.
    /// </summary>
    static Stopwatch? _strokeTraceStopwatch;
    static int _strokeTraceSeq;

    /// <summary>Append one stroke diagnostics line. Wall time + monotonic ms since first call; file next to crash.log (stroke_trace.log).</summary>
    public static void LogStrokeTrace(string message)
    {
        try
        {
            string? path;
            string dir;
            string line;
            lock (Lock)
            {
                _strokeTraceStopwatch ??= Stopwatch.StartNew();
                double relMs = _strokeTraceStopwatch.Elapsed.TotalMilliseconds;
                // The sequence number and line are built under the lock, but the file write
                // happens after it is released. Concurrent callers may therefore append lines out
                // of seq order.
                int seq = ++_strokeTraceSeq;
                dir = _logDir ?? DefaultLogDir;
                path = Path.Combine(dir, "stroke_trace.log");
                string wall = DateTime.Now.ToString("HH:mm:ss.fff");
                // relMs is right-aligned in 12 characters with two decimals, e.g. 1234.5 becomes "
                // 1234.50", and seq is padded to width 4.
                line = $"[{wall}] relMs={relMs,12:F2} seq={seq,4} {message}{Environment.NewLine}";
            }

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.AppendAllText(path, line);
        }
        catch
        {
            // Diagnostics must never break drawing.
        }
    }
}
