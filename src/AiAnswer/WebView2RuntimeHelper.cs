/*
 * Checks whether a WebView2 Runtime is installed and, if it is not, offers to run the bootstrapper
 * bundled in the prerequisites folder. EnsureAvailableOrOfferInstall checks first, then asks the
 * user, runs the installer through TryRunBootstrapper and checks again. After the user agrees, any
 * failure shows a localized warning and returns false. Every call blocks the calling thread,
 * including while the installer runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using CalmeFen.Prompt;

namespace CalmeFen.AiAnswer;

internal static class WebView2RuntimeHelper
{
    /// <summary>prerequisites 目录下的 WebView2 Bootstrapper 文件名。</summary>
    private const string BootstrapperFileName = "MicrosoftEdgeWebview2Setup.exe";

    /// <summary>
    /// Resolves to the base directory joined with prerequisites and the file name. A null base
    /// directory becomes an empty string, which leaves a relative path.
    /// </summary>
    internal static string BootstrapperPath =>
        Path.Combine(AppContext.BaseDirectory ?? "", "prerequisites", BootstrapperFileName);

    /// <summary>系统已装 evergreen WebView2 Runtime（不含 RPD 包内副本）。</summary>
    internal static bool IsRuntimeAvailable()
    {
        try
        {
            // Null for both arguments queries the installed runtime, and an empty or whitespace
            // version counts as not installed.
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            return !string.IsNullOrWhiteSpace(version);
        }
        catch
        {
            // Any exception, such as the runtime not being found, counts as unavailable instead of
            // being propagated.
            return false;
        }
    }

    /// <summary>若未装则询问用户并执行安装包内的 Bootstrapper。返回 true 表示已就绪（可继续初始化）。</summary>
    internal static bool EnsureAvailableOrOfferInstall(Window? owner)
    {
        if (IsRuntimeAvailable())
            return true;

        var ask = AppPrompt.Show(
            owner,
            Localizer.GetString("message.ai_answer_webview_missing_ask"),
            Localizer.GetString("window.ai_answer"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any result other than Yes declines installation without showing another message.
        if (ask != MessageBoxResult.Yes)
            return false;

        // TryRunBootstrapper has already shown its own prompt on failure, so this returns with no
        // second message.
        if (!TryRunBootstrapper(owner))
            return false;

        // Checked again because the installer exiting does not by itself prove that the runtime is
        // now present.
        if (IsRuntimeAvailable())
            return true;

        AppPrompt.Show(
            owner,
            Localizer.GetString("message.ai_answer_webview_missing_still"),
            Localizer.GetString("window.ai_answer"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private static bool TryRunBootstrapper(Window? owner)
    {
        var path = BootstrapperPath;
        // A missing bundled installer is reported to the user before any launch is attempted.
        if (!File.Exists(path))
        {
            AppPrompt.Show(
                owner,
                Localizer.GetString("message.ai_answer_webview_setup_missing"),
                Localizer.GetString("window.ai_answer"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            };
            // With UseShellExecute, Process.Start may return null when no new process is started,
            // and that case is reported below as a setup failure.
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                AppPrompt.Show(
                    owner,
                    Localizer.GetString("message.ai_answer_webview_setup_failed"),
                    Localizer.GetString("window.ai_answer"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Blocks until the installer exits so that the caller's re-check sees its result. This
            // stalls the UI thread if called from it.
            proc.WaitForExit();
            // True only means the installer ran and exited. Whether it worked is decided by the
            // caller's re-check.
            return true;
        }
        catch (Exception ex)
        {
            // Launch errors are logged and shown to the user instead of thrown, so callers only
            // ever see false.
            CrashLogger.LogException("AI: launch WebView2 bootstrapper", ex);
            AppPrompt.Show(
                owner,
                Localizer.GetString("message.ai_answer_webview_setup_failed"),
                Localizer.GetString("window.ai_answer"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }
}
