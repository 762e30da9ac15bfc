/*
 * Visual tone of a prompt: standard, success or blocked.
 */
namespace CalmeFen.Prompt;

public enum PromptVisualTone
{
    Standard,
    Success,
    Blocked,
}
