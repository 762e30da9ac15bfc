/*
 * Declares the host services a recording session uses: its dispatcher, the output folder, toolbar
 * selection, indicator visibility, and prompts for a saved file or a failure.
 */
using System.Windows.Threading;

namespace CalmeFen.Recording;

internal interface IRecordingSessionChrome
{
    Dispatcher Dispatcher { get; }

    string GetOutputDirectory();

    void SetToolbarSelected(bool selected);

    void PrepareIndicator();

    void ShowIndicator();

    void HideIndicator();

    void ShowFailPrompt(string message, bool missingVcRedist);

    void ShowSavedPrompt(string path);
}
