/*
 * User's choice when opening courseware: cancel, append or replace.
 */
namespace CalmeFen.Prompt;

public enum CoursewareOpenChoice
{
    Cancel,
    Append,
    Replace,
}
