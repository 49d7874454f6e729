/*
 * ValueSlider holds an integer position between minimum and maximum, set by clicking or dragging
 * along a horizontal track or by the Left and Right keys. Every change goes through SetPosition,
 * which clamps (except between BeginInit and EndInit), repaints, and raises UserChanged only for
 * user moves that really change the value. Inverted mirrors both hit-testing and drawing, so the
 * minimum sits at the right.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Hashing;

/// <summary>
/// A slider over the positions of a list: dragged with the mouse or stepped with the arrow keys.
/// </summary>
public class ValueSlider : Control, ISupportInitialize
{
    private int minimum, maximum, value;
    private bool initializing;

    /// <summary>
    /// Raised when the user moves the slider (not when <see cref="Value"/> is set).
    /// </summary>
    public event EventHandler UserChanged;

    public ValueSlider()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
    }

    public int Minimum
    {
        get => minimum;
        set { minimum = value; SetPosition(this.value); }
    }

    public int Maximum
    {
        get => maximum;
        set { maximum = value; SetPosition(this.value); }
    }

    public int Value
    {
        get => value;
        set => SetPosition(value);
    }

    /// <summary>
    /// Whether stepping past one end goes on at the other.
    /// </summary>
    public bool Wrap { get; set; }

    /// <summary>
    /// Whether the minimum is at the right.
    /// </summary>
    public bool Inverted
    {
        get => inverted;
        set { inverted = value; Invalidate(); }
    }
    private bool inverted;

    public void BeginInit() => initializing = true;

    public void EndInit()
    {
        initializing = false;
        SetPosition(value);
    }

    /// <summary>
    /// Clamping is skipped during initialization so Minimum, Maximum and Value can be set in any
    /// order, and EndInit clamps once. When maximum is below minimum, the Min-then-Max order yields
    /// minimum.
    /// </summary>
    private void SetPosition(int position, bool byUser = false)
    {
        if (!initializing)
            position = Math.Max(minimum, Math.Min(maximum, position));
        bool changed = position != value;
        value = position;
        Invalidate();
        if (changed && byUser)
            UserChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The width is at least 1, so PositionAt never divides by zero on a narrow control.
    /// </summary>
    private Rectangle Track => new(Padding.Left, Height / 2 - 2, Math.Max(Width - Padding.Horizontal, 1), 4);

    private int PositionAt(int x)
    {
        Rectangle track = Track;
        double fraction = Math.Max(0d, Math.Min(1d, (double)(x - track.Left) / track.Width));
        if (Inverted)
            fraction = 1d - fraction;
        // Example: track Left 10, Width 100, x 60 gives fraction 0.5; with range 0 to 9,
        // Math.Round(4.5) rounds to even, giving 4.
        return minimum + (int)Math.Round(fraction * (maximum - minimum));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && Enabled)
            SetPosition(PositionAt(e.X), true);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button == MouseButtons.Left && Capture && Enabled)
            SetPosition(PositionAt(e.X), true);
    }

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int step = e.KeyCode == Keys.Right ? 1 : e.KeyCode == Keys.Left ? -1 : 0;
        if (step == 0 || !Enabled)
            return;
        // Under Inverted the step is negated, so the Right key still moves the thumb rightward on
        // screen.
        int position = value + (Inverted ? -step : step);
        // Example: range 0 to 5, value 5, step +1 gives 6, which wraps to 0; with an empty range,
        // SetPosition's clamp applies instead.
        if (Wrap && maximum > minimum)
            position = position > maximum ? minimum : position < minimum ? maximum : position;
        SetPosition(position, true);
        e.Handled = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Rectangle track = Track;
        e.Graphics.FillRectangle(SystemBrushes.ControlDark, track);
        // An empty range draws only the track, which also avoids dividing by zero below.
        if (maximum <= minimum)
            return;
        double fraction = (double)(value - minimum) / (maximum - minimum);
        if (Inverted)
            fraction = 1d - fraction;
        int x = track.Left + (int)(fraction * track.Width);
        // The thumb is 8 pixels wide, centred on x.
        Rectangle thumb = new(x - 4, Padding.Top / 2, 8, Height - Padding.Top);
        e.Graphics.FillRectangle(Enabled ? SystemBrushes.Highlight : SystemBrushes.GrayText, thumb);
    }
}
