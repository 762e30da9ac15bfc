/*
 * Static entry points that each forward their arguments unchanged to the PromptDialog factory of
 * the same name. Show takes MessageBox-style parameters. Every call blocks on a modal dialog,
 * except CreateSingleButton, which returns a configured but unshown dialog for the caller to
 * display.
 */
using System.Windows;
using CalmeFen.PageTexts;

namespace CalmeFen.Prompt;

/// <summary>应用内提示框入口；替换 MessageBox。</summary>
public static class AppPrompt
{
    public static MessageBoxResult Show(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton button,
        MessageBoxImage image = MessageBoxImage.None,
        PromptVisualTone tone = PromptVisualTone.Standard)
        => PromptDialog.ShowMessage(owner, messageBoxText, caption, button, image, tone);

    public static PromptSaveResult ShowSaveDontSaveCancel(Window? owner, string title, string message)
        => PromptDialog.ShowSaveDontSaveCancel(owner, title, message);

    public static CoursewareOpenChoice ShowCoursewareOpen(Window? owner, string title, string message)
        => PromptDialog.ShowCoursewareOpen(owner, title, message);

    public static void ShowSingleButton(Window? owner, string message, string title, string buttonText)
        => PromptDialog.ShowSingleButton(owner, message, title, buttonText);

    public static PromptDialog CreateSingleButton(Window? owner, string message, string title, string buttonText)
        => PromptDialog.CreateSingleButton(owner, message, title, buttonText);

    /// <summary>
    /// The result is true only when the action button was clicked; OK, Esc or closing the window
    /// all give false.
    /// </summary>
    public static bool ShowActionOk(
        Window? owner,
        string message,
        string title,
        string actionText,
        MessageBoxImage image = MessageBoxImage.Information,
        PromptVisualTone tone = PromptVisualTone.Success)
        => PromptDialog.ShowActionOk(owner, message, title, actionText, image, tone);
}
