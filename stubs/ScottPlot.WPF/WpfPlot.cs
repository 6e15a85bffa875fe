// Replacement for the ScottPlot.WPF control package (not served here): a WPF element that holds a
// ScottPlot.Plot, renders it with the core ScottPlot package to an image at the element's size, and
// maps mouse positions to plot pixels. Not the project's own code.

using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

public class WpfPlot : FrameworkElement
{
    private BitmapSource? _image;

    public Plot Plot { get; } = new();

    public WpfPlot()
    {
        SizeChanged += (_, _) => Refresh();
    }

    /// <summary>Renders the plot at the element's current size and shows it.</summary>
    public void Refresh()
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width > 0 && height > 0)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(Plot.GetImage(width, height).GetImageBytes());
            bitmap.EndInit();
            bitmap.Freeze();
            _image = bitmap;
        }
        InvalidateVisual();
    }

    /// <summary>The mouse position as a pixel of the rendered plot image.</summary>
    public Pixel GetPlotPixelPosition(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        return new Pixel((float)p.X, (float)p.Y);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill keeps the whole area hit-testable for the mouse events.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_image != null) dc.DrawImage(_image, new Rect(RenderSize));
    }
}
