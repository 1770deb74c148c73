/*
 * Draws a live upload and download rate chart from VPN activity samples as a WPF element.
 * SetSamples replaces the whole sample list and the visible time window, then requests a repaint.
 * OnRender paints the background and three grid lines, then either a centred placeholder message
 * or two lines sharing one vertical scale. Horizontal positions are measured against the current
 * UTC clock at render time, so the same samples shift left on each later repaint.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Controls;

public sealed class VpnActivityGraph : FrameworkElement
{
    private static readonly Brush BackgroundBrush = Brush("#F3F4F6");
    private static readonly Brush EmptyTextBrush = Brush("#64748B");
    private static readonly Pen GridPen = Pen("#E2E8F0", 1);
    private static readonly Pen UploadPen = Pen("#10B981", 2);
    private static readonly Pen DownloadPen = Pen("#3B82F6", 2);
    private readonly List<VpnActivitySample> _samples = [];
    private TimeSpan _visibleWindow = TimeSpan.FromMinutes(1);

    public string EmptyStateText { get; set; } = "Waiting for network activity";

    public void SetSamples(IEnumerable<VpnActivitySample> samples, TimeSpan visibleWindow)
    {
        _samples.Clear();
        _samples.AddRange(samples);
        // A zero or negative window falls back to one minute, which also keeps DrawSeries from
        // dividing by zero seconds.
        _visibleWindow = visibleWindow <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : visibleWindow;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        drawingContext.DrawRectangle(BackgroundBrush, null, rect);
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        // Indexes 1 to 3 give lines at quarter, half and three-quarter height: for a height of 200
        // they sit at y = 50, 100 and 150.
        for (var index = 1; index < 4; index++)
        {
            var y = rect.Height * index / 4.0;
            drawingContext.DrawLine(GridPen, new Point(0, y), new Point(rect.Width, y));
        }

        // A single point cannot form a segment, so fewer than two samples show the placeholder
        // instead.
        if (_samples.Count < 2)
        {
            DrawEmptyState(drawingContext, rect);
            return;
        }

        // One maximum across both series keeps upload and download on the same vertical scale.
        var maximum = Math.Max(
            _samples.Max(sample => sample.UploadBytesPerSecond),
            _samples.Max(sample => sample.DownloadBytesPerSecond));
        // All-zero rates would make every ratio divide by zero, so they also show the placeholder.
        if (maximum <= 0)
        {
            DrawEmptyState(drawingContext, rect);
            return;
        }

        DrawSeries(drawingContext, rect, maximum, sample => sample.UploadBytesPerSecond, UploadPen);
        DrawSeries(drawingContext, rect, maximum, sample => sample.DownloadBytesPerSecond, DownloadPen);
    }

    private void DrawEmptyState(DrawingContext context, Rect rect)
    {
        var text = new FormattedText(
            EmptyStateText,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            12,
            EmptyTextBrush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Math.Max pins text that is larger than the control to the top-left corner instead of a
        // negative offset.
        context.DrawText(text, new Point(Math.Max((rect.Width - text.Width) / 2, 0), Math.Max((rect.Height - text.Height) / 2, 0)));
    }

    private void DrawSeries(
        DrawingContext context,
        Rect rect,
        double maximum,
        Func<VpnActivitySample, double> selector,
        Pen pen)
    {
        // Samples older than the window clamp to x = 0, and timestamps after now clamp to the
        // right edge.
        var start = DateTimeOffset.UtcNow - _visibleWindow;
        Point? previous = null;
        foreach (var sample in _samples)
        {
            // With a 60-second window, a sample 45 s after start on a 300-wide control lands at x
            // = 300 × 0.75 = 225.
            var x = rect.Width * Math.Clamp((sample.Timestamp - start).TotalSeconds / _visibleWindow.TotalSeconds, 0.0, 1.0);
            // The result is flipped because WPF y grows downward: maximum 1000, value 250 and
            // height 200 give y = 200 − 50 = 150.
            var y = rect.Height - rect.Height * Math.Clamp(selector(sample) / maximum, 0.0, 1.0);
            var point = new Point(x, y);
            if (previous.HasValue)
            {
                // Segments join samples in list order, not re-sorted by timestamp.
                context.DrawLine(pen, previous.Value, point);
            }
            previous = point;
        }
    }

    private static Brush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Freezing makes these shared static brushes and pens immutable, so every instance of the
        // control can reuse them.
        brush.Freeze();
        return brush;
    }

    private static Pen Pen(string color, double thickness)
    {
        var pen = new Pen(Brush(color), thickness);
        pen.Freeze();
        return pen;
    }
}
