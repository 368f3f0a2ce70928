#if WINDOWS
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace CharitySync.Views.Controls;

public sealed class PeopleSplitterHandler : ViewHandler<PeopleSplitterView, Thumb>
{
    public static readonly IPropertyMapper<PeopleSplitterView, PeopleSplitterHandler> Mapper =
        new PropertyMapper<PeopleSplitterView, PeopleSplitterHandler>(ViewMapper);

    public PeopleSplitterHandler() : base(Mapper)
    {
    }

    protected override Thumb CreatePlatformView()
    {
        var thumb = new Thumb
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent)
        };

        return thumb;
    }

    protected override void ConnectHandler(Thumb platformView)
    {
        base.ConnectHandler(platformView);
        platformView.DragStarted += OnDragStarted;
        platformView.DragDelta += OnDragDelta;
        platformView.DragCompleted += OnDragCompleted;
    }

    protected override void DisconnectHandler(Thumb platformView)
    {
        platformView.DragStarted -= OnDragStarted;
        platformView.DragDelta -= OnDragDelta;
        platformView.DragCompleted -= OnDragCompleted;
        base.DisconnectHandler(platformView);
    }

    private void OnDragStarted(object sender, DragStartedEventArgs e)
    {
        VirtualView.RaiseDragStarted();
    }

    private void OnDragDelta(object sender, DragDeltaEventArgs e)
    {
        VirtualView.RaiseDragDelta(e.HorizontalChange);
    }

    private void OnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        VirtualView.RaiseDragCompleted();
    }
}
#endif
