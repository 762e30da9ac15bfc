/*
 * Checks UndoController's two stacks. Push records a new edit and empties redo. The pop and
 * push-to pairs let a caller apply a step before moving it to the other stack. The undo history is
 * capped at MaxUndoSteps, and the oldest step is dropped once the cap is passed.
 */
using CalmeFen.PageImages;
using CalmeFen.Undo;

namespace CalmeFen.Tests.Ink;

public class UndoControllerTests
{
    /// <summary>
    /// Builds a distinct step for a page from two one-image lists whose widths differ. Tests
    /// compare steps by reference.
    /// </summary>
    private static PageImagesSnapshotUndoStep Step(int page, double width = 10) =>
        new(page, [new PageImageItem { Width = width, Height = width }], [new PageImageItem { Width = width * 2, Height = width }]);

    [Fact]
    public void UndoAndRedoTakeTheNewestStepAndANewEditDropsRedo()
    {
        var undo = new UndoController();
        var first = Step(0);
        var second = Step(1);
        undo.Push(first);
        undo.Push(second);

        // The toolbar's undo: pop, apply, then move the step to redo.
        Assert.True(undo.TryPopUndo(out var popped));
        Assert.Same(second, popped);
        undo.PushToRedo(popped);
        // Two pushed and one popped leaves one. The popped step sits only in redo until it is
        // pushed back.
        Assert.Equal(1, undo.UndoCount);

        Assert.True(undo.TryPopRedo(out var redone));
        Assert.Same(second, redone);
        undo.PushToUndo(redone);
        Assert.Equal(2, undo.UndoCount);

        undo.TryPopUndo(out popped);
        undo.PushToRedo(popped);
        undo.Push(Step(2));
        Assert.Equal(0, undo.RedoCount);
        Assert.False(undo.TryPopRedo(out _));
    }

    [Fact]
    public void HistoryKeepsTheNewestFiftySteps()
    {
        var undo = new UndoController();
        // One step more than the cap, so exactly the first step has to be evicted.
        var steps = Enumerable.Range(0, UndoController.MaxUndoSteps + 1).Select(i => Step(i)).ToList();
        foreach (var s in steps)
            undo.Push(s);

        Assert.Equal(UndoController.MaxUndoSteps, undo.UndoCount);
        IUndoStep? oldest = null;
        while (undo.TryPopUndo(out var s))
            oldest = s;
        // The last step popped is the oldest one kept. That is steps[1], because steps[0] was
        // pushed out when the fifty-first step came in.
        Assert.Same(steps[1], oldest);
        Assert.False(undo.TryPopUndo(out _));
    }
}
