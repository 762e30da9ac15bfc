/*
 * Receives a finished WPF Stroke to add as committed ink.
 */
using System.Windows.Ink;

namespace CalmeFen.Ink;

public interface IInkStrokeCommitTarget
{
    void AddCommittedStroke(Stroke stroke);
}
