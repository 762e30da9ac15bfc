/*
 * Answer to a save prompt: cancel, save or don't save.
 */
namespace CalmeFen.Prompt;

public enum PromptSaveResult
{
    Cancel,
    Save,
    DontSave,
}
