using System.Windows;
using System.Windows.Media;

namespace SpeakerSync.Views;

/// <summary>
/// A vertical meter built from blocks. The level lights blocks from the bottom
/// up at reduced opacity; the peak lights a single block fully.
/// </summary>
public sealed class LevelMeter : FrameworkElement
{
    /// <summary>
    /// Level and Peak are also attached properties, so they can be set on other elements. Any
    /// change to them redraws the meter.
    /// </summary>
    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.RegisterAttached(nameof(Level), typeof(double), typeof(LevelMeter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PeakProperty =
        DependencyProperty.RegisterAttached(nameof(Peak), typeof(double), typeof(LevelMeter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(LevelMeter),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static double GetLevel(DependencyObject o) => (double)o.GetValue(LevelProperty);
    public static void SetLevel(DependencyObject o, double value) => o.SetValue(LevelProperty, value);
    public static double GetPeak(DependencyObject o) => (double)o.GetValue(PeakProperty);
    public static void SetPeak(DependencyObject o, double value) => o.SetValue(PeakProperty, value);

    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public double Peak { get => (double)GetValue(PeakProperty); set => SetValue(PeakProperty, value); }
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    // A block is 4 tall with 2 of gap; the gap is what makes a row
    // of bars read as separate blocks instead of one long one.
    private const double Pitch = 6, Lit = 4;
    private const double UnlitOpacity = 0.12, LevelOpacity = 0.55, PeakOpacity = 1.0;

    protected override void OnRender(DrawingContext dc)
    {
        double height = ActualHeight;
        Brush? fill = Fill;
        if (fill is null || height <= 0) return;

        // Only whole blocks are drawn. A height of 100 gives 16 blocks, and the 4 left over stay
        // empty at the top.
        int count = (int)(height / Pitch);
        if (count <= 0) return;

        // Index 0 is the bottom block; it lights first as Level rises.
        int lit = (int)Math.Round(Level * count);
        // The peak marks the top block that the same fraction would light. With 16 blocks, 0.5
        // lights blocks 0 to 7 and puts the peak on 7. A peak of 0 or less shows no peak block.
        int peak = Peak > 0 ? Math.Clamp((int)Math.Ceiling(Peak * count) - 1, 0, count - 1) : -1;

        for (int i = 0; i < count; i++)
        {
            // y is the block's bottom edge, so the bottom block sits flush and each gap lies above
            // its block.
            double y = height - i * Pitch;
            var block = new Rect(0, y - Lit, ActualWidth, Lit);
            bool isPeak = i == peak;
            double opacity = isPeak ? PeakOpacity : i < lit ? LevelOpacity : UnlitOpacity;

            // Each push needs its pop, or opacities would multiply into the blocks drawn after it.
            dc.PushOpacity(opacity);
            dc.DrawRoundedRectangle(fill, null, block, 1, 1);
            dc.Pop();
        }
    }
}
