/*
 * Draws a circular gauge: a full background circle, with an arc on top of it that runs clockwise
 * from the top and covers Value/Maximum of the turn. Every dependency property is registered with
 * AffectsRender, so changing any of them repaints the gauge through OnRender. Values are never
 * coerced when they are set; OnRender clamps them when it draws.
 */
using System.Windows;
using System.Windows.Media;

namespace Ralvedor.UI.Next.Controls;

/// <summary>
/// Indicador radial: una pista de fondo y un arco que representa el valor.
/// Se pinta en DrawingContext para no mezclar gráficos vectoriales con el árbol lógico.
/// </summary>
public sealed class RingGauge : FrameworkElement
{
    /// <summary>
    /// Values outside the range are accepted here; OnRender clamps the ratio between 0 and 1.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(double),
        typeof(RingGauge),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// OnRender treats any Maximum below 1 as 1.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum),
        typeof(double),
        typeof(RingGauge),
        new FrameworkPropertyMetadata(100d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(
        nameof(TrackBrush),
        typeof(Brush),
        typeof(RingGauge),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValueBrushProperty = DependencyProperty.Register(
        nameof(ValueBrush),
        typeof(Brush),
        typeof(RingGauge),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// OnRender treats any thickness below 1 as 1.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness),
        typeof(double),
        typeof(RingGauge),
        new FrameworkPropertyMetadata(10d, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public Brush ValueBrush
    {
        get => (Brush)GetValue(ValueBrushProperty);
        set => SetValue(ValueBrushProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // The ring fits inside the smaller side and sits at the center. For example, 60×40 with
        // thickness 10 gives size 40 and radius 15, so the edge of the stroke reaches 20.
        var size = Math.Min(ActualWidth, ActualHeight);
        var thickness = Math.Max(1, StrokeThickness);
        // Too small to draw anything; not even the background circle is drawn.
        if (size <= thickness) return;

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var radius = (size - thickness) / 2;

        var trackPen = CreatePen(TrackBrush, thickness);
        drawingContext.DrawEllipse(null, trackPen, center, radius, radius);

        var max = Math.Max(1d, Maximum);
        // For example, Value 45 with Maximum 100 gives ratio 0.45, and the arc ends at -90 + 162 =
        // 72 degrees.
        var ratio = Math.Clamp(Value / max, 0d, 1d);
        if (ratio <= 0d) return;

        var valuePen = CreatePen(ValueBrush, thickness);
        // An arc whose start and end points are the same draws nothing, so values that are almost
        // full draw a whole circle instead.
        if (ratio >= 0.999)
        {
            drawingContext.DrawEllipse(null, valuePen, center, radius, radius);
            return;
        }

        // With the y axis pointing down, -90 degrees is the top of the circle, and increasing
        // angles go clockwise.
        var startAngle = -90d;
        var endAngle = startAngle + 360d * ratio;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(PointOnCircle(center, radius, startAngle), isFilled: false, isClosed: false);
            // The large-arc flag must be true once the sweep passes 180 degrees, or the arc would
            // take the short way round.
            ctx.ArcTo(
                PointOnCircle(center, radius, endAngle),
                new Size(radius, radius),
                0,
                ratio > 0.5,
                SweepDirection.Clockwise,
                isStroked: true,
                isSmoothJoin: false);
        }
        // The geometry is frozen before drawing because it never changes after this point.
        geometry.Freeze();
        drawingContext.DrawGeometry(null, valuePen, geometry);
    }

    private static Pen CreatePen(Brush? brush, double thickness)
    {
        // A null brush falls back to a transparent one, so the ring is not painted.
        var resolved = brush ?? Brushes.Transparent;
        var pen = new Pen(resolved, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        pen.Freeze();
        return pen;
    }

    private static Point PointOnCircle(Point center, double radius, double angleDegrees)
    {
        // 0 degrees points right and 90 degrees points down in screen coordinates.
        var radians = angleDegrees * Math.PI / 180d;
        return new Point(
            center.X + radius * Math.Cos(radians),
            center.Y + radius * Math.Sin(radians));
    }
}
