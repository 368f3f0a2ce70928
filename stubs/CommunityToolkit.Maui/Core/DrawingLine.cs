// Stand-in for CommunityToolkit.Maui, which is not served here: the stroke types of DrawingView.
using System.Collections.ObjectModel;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Core;

public interface IDrawingLine
{
    ObservableCollection<PointF> Points { get; set; }
    Color LineColor { get; set; }
    float LineWidth { get; set; }
}

public class DrawingLineCompletedEventArgs(IDrawingLine lastDrawingLine) : EventArgs
{
    public IDrawingLine LastDrawingLine { get; } = lastDrawingLine;
}
