// Stand-in for CommunityToolkit.Maui, which is not served here: a drawing pad that keeps its strokes and
// renders them to a PNG stream.
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Views;

public class DrawingLine : IDrawingLine
{
    public ObservableCollection<PointF> Points { get; set; } = [];
    public Color LineColor { get; set; } = Colors.Black;
    public float LineWidth { get; set; } = 5;
}

public class DrawingView : View
{
    public ObservableCollection<IDrawingLine> Lines { get; } = [];
    public Color LineColor { get; set; } = Colors.Black;
    public float LineWidth { get; set; } = 5;
    public bool ShouldClearOnFinish { get; set; }
    public bool IsMultiLineModeEnabled { get; set; }

    public event EventHandler<DrawingLineCompletedEventArgs>? DrawingLineCompleted;

    public void Clear() => Lines.Clear();

    // Stands in for the platform touch handler: a finished stroke is kept and reported; a disabled pad
    // takes no strokes.
    public void OnDrawingLineCompleted(IDrawingLine lastDrawingLine)
    {
        if (!IsEnabled) return;
        if (!IsMultiLineModeEnabled) Lines.Clear();
        Lines.Add(lastDrawingLine);
        DrawingLineCompleted?.Invoke(this, new DrawingLineCompletedEventArgs(lastDrawingLine));
        if (ShouldClearOnFinish) Lines.Clear();
    }

    // Draws the lines at their own coordinates on an RGBA raster of the given size, filled with the
    // background's colour (a solid brush; any other brush leaves it transparent).
    public static Task<Stream> GetImageStream(IEnumerable<IDrawingLine> lines, Size imageSize, Brush? background, CancellationToken token = default)
    {
        int w = Math.Max(1, (int)Math.Ceiling(imageSize.Width)), h = Math.Max(1, (int)Math.Ceiling(imageSize.Height));
        var rgba = new byte[w * h * 4];
        var fill = Rgba((background as SolidColorBrush)?.Color ?? Colors.Transparent);
        for (int i = 0; i < rgba.Length; i += 4) fill.CopyTo(rgba, i);
        foreach (var line in lines)
        {
            token.ThrowIfCancellationRequested();
            var ink = Rgba(line.LineColor);
            float r = Math.Max(0.5f, line.LineWidth / 2);
            var points = line.Points;
            for (int p = 0; p < points.Count; p++)
            {
                var a = points[p];
                var b = p + 1 < points.Count ? points[p + 1] : a;
                int steps = (int)Math.Ceiling(a.Distance(b) * 2) + 1;
                for (int s = 0; s <= steps; s++)
                {
                    float x = a.X + (b.X - a.X) * s / steps, y = a.Y + (b.Y - a.Y) * s / steps;
                    for (int py = Math.Max(0, (int)(y - r)); py <= Math.Min(h - 1, (int)(y + r)); py++)
                        for (int px = Math.Max(0, (int)(x - r)); px <= Math.Min(w - 1, (int)(x + r)); px++)
                            if ((px - x) * (px - x) + (py - y) * (py - y) <= r * r)
                                ink.CopyTo(rgba, (py * w + px) * 4);
                }
            }
        }
        return Task.FromResult<Stream>(Png(w, h, rgba));
    }

    static byte[] Rgba(Color c) =>
        [(byte)(c.Red * 255), (byte)(c.Green * 255), (byte)(c.Blue * 255), (byte)(c.Alpha * 255)];

    static MemoryStream Png(int w, int h, byte[] rgba)
    {
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                z.Write(rgba, y * w * 4, w * 4);
            }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, w);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
        header[8] = 8; // bit depth
        header[9] = 6; // colour type RGBA
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        png.Position = 0;
        return png;
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        var chunk = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
        data.CopyTo(chunk, 8);
        uint crc = 0xFFFFFFFF;
        for (int i = 4; i < chunk.Length - 4; i++)
        {
            crc ^= chunk[i];
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
        }
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(chunk.Length - 4), ~crc);
        png.Write(chunk);
    }
}
