/*
 * A BoxView that re-raises splitter drag start, movement and end as .NET events; on Windows, the
 * handler's Thumb callbacks call the internal Raise methods, forwarding each horizontal drag
 * change.
 */
namespace CharitySync.Views.Controls;

public sealed class PeopleSplitterView : BoxView
{
    public event EventHandler? DragStarted;

    public event EventHandler<PeopleSplitterDragDeltaEventArgs>? DragDelta;

    public event EventHandler? DragCompleted;

    internal void RaiseDragStarted() => DragStarted?.Invoke(this, EventArgs.Empty);

    internal void RaiseDragDelta(double horizontalChange) =>
        DragDelta?.Invoke(this, new PeopleSplitterDragDeltaEventArgs(horizontalChange));

    internal void RaiseDragCompleted() => DragCompleted?.Invoke(this, EventArgs.Empty);
}

public sealed class PeopleSplitterDragDeltaEventArgs : EventArgs
{
    public PeopleSplitterDragDeltaEventArgs(double horizontalChange)
    {
        HorizontalChange = horizontalChange;
    }

    /// <summary>
    /// Copied unchanged from the platform drag delta, with no scaling or clamping.
    /// </summary>
    public double HorizontalChange { get; }
}
