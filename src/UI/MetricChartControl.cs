/*
 * Draws a line chart of pre-aggregated points. SetSeries stores the points, the unit and the scale
 * mode, clears the selection and requests a redraw. OnRender draws the grid, works out the Y
 * range, maps each point's average to screen coordinates by timestamp, and breaks the line
 * wherever an average is missing. Mouse movement picks a point index from the horizontal position,
 * and OnRender then adds a guide line, a marker and a tooltip for that point. The plot margins are
 * repeated in OnRender and OnMouseMove, so they must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NorvoLio.Desktop.UI;

/// <summary>
/// 事前集計済みデータを描画する、依存関係を持たないチャートです。
/// </summary>
public sealed class MetricChartControl : FrameworkElement
{
    /// <summary>
    /// Frozen pens and brushes can be shared by every instance and every render without change
    /// tracking.
    /// </summary>
    private static readonly Pen GridPen = FrozenPen("#DCE5EF", 1);
    private static readonly Pen SelectionPen = FrozenPen("#627D98", 1);
    private static readonly Brush LabelBrush = FrozenBrush("#52677D");
    private static readonly Brush TooltipBrush = FrozenBrush("#EE0B1F33");
    private static readonly Brush TooltipTextBrush = Brushes.White;

    /// <summary>
    /// AffectsRender makes a change to this brush re-render the control without an explicit
    /// InvalidateVisual.
    /// </summary>
    public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(
        nameof(LineBrush), typeof(Brush), typeof(MetricChartControl),
        new FrameworkPropertyMetadata(FrozenBrush("#155EEF"), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillBrushProperty = DependencyProperty.Register(
        nameof(FillBrush), typeof(Brush), typeof(MetricChartControl),
        new FrameworkPropertyMetadata(FrozenBrush("#155EEF"), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Starts empty so rendering and hit-testing work before SetSeries is called; OnRender then
    /// shows the no-data label.
    /// </summary>
    private IReadOnlyList<MetricChartPoint> _points = [];
    /// <summary>
    /// Index into _points of the hovered point, or null. OnMouseMove sets it; SetSeries and
    /// OnMouseLeave clear it.
    /// </summary>
    private int? _selectedIndex;
    private string _unit = "%";
    /// <summary>
    /// When true the Y axis is fixed to 0–100; otherwise YRange derives it from the data.
    /// </summary>
    private bool _percentScale = true;

    /// <summary>
    /// チャートコントロールを初期化します。
    /// </summary>
    public MetricChartControl()
    {
        MinHeight = 210;
        SnapsToDevicePixels = true;
        Focusable = false;
    }

    /// <summary>
    /// 折れ線の色です。
    /// </summary>
    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    /// <summary>
    /// 選択点の色です。
    /// </summary>
    public Brush FillBrush
    {
        get => (Brush)GetValue(FillBrushProperty);
        set => SetValue(FillBrushProperty, value);
    }

    /// <summary>
    /// 表示点列と単位を設定します。
    /// </summary>
    public void SetSeries(IReadOnlyList<MetricChartPoint> points, string unit, bool normalizeToHundred)
    {
        // A null list is rejected, and the list is stored as given.
        _points = points ?? throw new ArgumentNullException(nameof(points));
        _unit = unit;
        _percentScale = normalizeToHundred;
        // The old index could be out of range, or could point to a different time, in the new
        // series.
        _selectedIndex = null;
        InvalidateVisual();
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Margins are 45 left for axis labels, 14 top, 10 right and 28 bottom. Math.Max keeps the
        // plot at least 1 unit wide and tall, so the divisions in ScreenPoint never use zero.
        var left = 45.0;
        var top = 14.0;
        var right = Math.Max(left + 1, ActualWidth - 10);
        var bottom = Math.Max(top + 1, ActualHeight - 28);
        for (var tick = 0; tick < 5; tick++)
        {
            // Gives five evenly spaced lines; with top 14 and bottom 182 they fall at y = 14, 56,
            // 98, 140 and 182.
            var y = top + ((bottom - top) * tick / 4);
            drawingContext.DrawLine(GridPen, new Point(left, y), new Point(right, y));
        }

        // Only averages drive the line and the Y range; minimum and maximum appear only in the
        // tooltip.
        double[] values = _points.Where(item => item.Average is not null).Select(item => item.Average!.Value).ToArray();
        if (values.Length == 0)
        {
            DrawText(drawingContext, "データなし", left + 12, (top + bottom) / 2, LabelBrush);
            return;
        }

        var (minimum, maximum) = YRange(values);
        DrawText(drawingContext, Axis(maximum), 2, top - 3, LabelBrush);
        DrawText(drawingContext, Axis(minimum), 2, bottom - 13, LabelBrush);
        // The first and last entries set the time bounds, so points are expected in ascending time
        // order. Keeping end at least start + 1 avoids division by zero for a single point.
        var start = _points[0].Timestamp.ToUnixTimeMilliseconds();
        var end = Math.Max(start + 1, _points[^1].Timestamp.ToUnixTimeMilliseconds());
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            // A missing average ends the current figure, so the next valued point starts a new one
            // and gaps are not bridged; averages 10, null, 20 give two separate single-point
            // figures.
            var segmentOpen = false;
            foreach (MetricChartPoint point in _points)
            {
                if (point.Average is null)
                {
                    segmentOpen = false;
                    continue;
                }

                Point target = ScreenPoint(point.Timestamp, point.Average.Value, left, top, right, bottom, start, end, minimum, maximum);
                if (segmentOpen)
                {
                    context.LineTo(target, isStroked: true, isSmoothJoin: false);
                }
                else
                {
                    context.BeginFigure(target, isFilled: false, isClosed: false);
                }

                segmentOpen = true;
            }
        }

        geometry.Freeze();
        drawingContext.DrawGeometry(null, new Pen(LineBrush, 2.5), geometry);
        // The selection is drawn after the line so it sits on top.
        if (_selectedIndex is { } selected)
        {
            DrawSelection(drawingContext, selected, left, top, right, bottom, start, end, minimum, maximum);
        }
    }

    /// <inheritdoc />
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_points.Count == 0)
        {
            return;
        }

        var left = 45.0;
        var right = Math.Max(left + 1, ActualWidth - 10);
        // A pointer at 0.6 of the plot width over 5 points gives round(2.4) = 2. The index comes
        // from list position, not from timestamps.
        var ratio = Math.Clamp((e.GetPosition(this).X - left) / (right - left), 0, 1);
        _selectedIndex = Math.Clamp((int)Math.Round(ratio * (_points.Count - 1)), 0, _points.Count - 1);
        InvalidateVisual();
    }

    /// <inheritdoc />
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _selectedIndex = null;
        InvalidateVisual();
    }

    private void DrawSelection(DrawingContext drawingContext, int index, double left, double top, double right, double bottom, long start, long end, double minimum, double maximum)
    {
        if (index < 0 || index >= _points.Count)
        {
            return;
        }

        MetricChartPoint point = _points[index];
        // This repeats ScreenPoint's x formula because the guide line is drawn even when the point
        // has no average.
        var x = left + (((right - left) * (point.Timestamp.ToUnixTimeMilliseconds() - start)) / (end - start));
        drawingContext.DrawLine(SelectionPen, new Point(x, top), new Point(x, bottom));
        if (point.Average is { } average)
        {
            Point marker = ScreenPoint(point.Timestamp, average, left, top, right, bottom, start, end, minimum, maximum);
            drawingContext.DrawEllipse(FillBrush, null, marker, 4, 4);
        }

        var description = $"{point.Timestamp.ToLocalTime():MM/dd HH:mm}  最小 {Value(point.Minimum)} / 平均 {Value(point.Average)} / 最大 {Value(point.Maximum)}";
        FormattedText text = Formatted(description, TooltipTextBrush);
        var width = text.Width + 16;
        // Centres the tooltip on the guide line, then keeps it 4 units from either edge. When the
        // tooltip is wider than the control, Math.Max pins it to the left edge.
        var textLeft = Math.Clamp(x - (width / 2), 4, Math.Max(4, ActualWidth - width - 4));
        var bounds = new Rect(textLeft, top, width, text.Height + 12);
        drawingContext.DrawRoundedRectangle(TooltipBrush, null, bounds, 6, 6);
        drawingContext.DrawText(text, new Point(textLeft + 8, top + 6));
    }

    private static Point ScreenPoint(DateTimeOffset timestamp, double value, double left, double top, double right, double bottom, long start, long end, double minimum, double maximum)
    {
        var x = left + (((right - left) * (timestamp.ToUnixTimeMilliseconds() - start)) / (end - start));
        // Screen y grows downward, so values are inverted. On the 0–100 scale with top 14 and
        // bottom 182, the value 25 maps to 182 − 168 × 0.25 = 140.
        var y = bottom - (((bottom - top) * (value - minimum)) / (maximum - minimum));
        return new Point(x, y);
    }

    private (double Minimum, double Maximum) YRange(IReadOnlyCollection<double> values)
    {
        if (_percentScale)
        {
            return (0, 100);
        }

        var minimum = values.Min();
        var maximum = values.Max();
        // Padding is 15% of the spread but at least 5. Values 40–60 give padding 5 and a range of
        // 35–65; values 30–90 give padding 9 and a range of 21–99.
        var padding = Math.Max(5, (maximum - minimum) * 0.15);
        var lower = Math.Max(-40, minimum - padding);
        var upper = Math.Min(200, maximum + padding);
        // Clamping can invert the range. For values all at 250, lower is 245 and upper is clamped
        // to 200, so the result falls back to (245, 255).
        return upper <= lower ? (lower, lower + 10) : (lower, upper);
    }

    private string Axis(double value) => $"{value:F0}{_unit}";
    private string Value(double? value) => value is null ? "—" : $"{value.Value.ToString("F1", CultureInfo.CurrentCulture)}{_unit}";
    private void DrawText(DrawingContext context, string text, double x, double y, Brush brush) => context.DrawText(Formatted(text, brush), new Point(x, y));

    /// <summary>
    /// Uses size 11 and the element's current PixelsPerDip so text measures and renders correctly
    /// on scaled displays.
    /// </summary>
    private FormattedText Formatted(string text, Brush brush) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static Brush FrozenBrush(string value)
    {
        Brush brush = (Brush)new BrushConverter().ConvertFromString(value)!;
        brush.Freeze();
        return brush;
    }

    private static Pen FrozenPen(string color, double thickness)
    {
        Pen pen = new(FrozenBrush(color), thickness);
        pen.Freeze();
        return pen;
    }
}
