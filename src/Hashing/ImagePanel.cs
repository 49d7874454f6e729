using System;
using System.Drawing;
using System.Windows.Forms;
using App.Widgets;

namespace Hashing;

/// <summary>
/// Scrolling panel that draws the bitmap (HBITMAP) it is given, fitted to the panel or zoomed, and passes the
/// mouse's requests on: back/forward buttons and the wheel step through the list, a middle click toggles colour
/// management, a double click fits the window (with Shift toggles the controls, with Ctrl the info panel).
/// </summary>
public class ImagePanel : Panel
{
    /// <summary>
    /// Drawing modes: the stretch mode of the blit, chosen by the scale in Auto.
    /// </summary>
    public enum DrawingMode
    {
        /// <summary>
        /// Values 1 to 4 are cast straight to DisplayNative.StretchMode in OnPaint, so they must
        /// keep lining up with its members. Auto (0) is never cast.
        /// </summary>
        Auto,
        BlackOnWhite,
        WhiteOnBlack,
        ColorOnColor,
        Halftone
    }

    private EventHandler previousRequested, nextRequested, fitRequested, colorManagementToggled, controlsToggled, infoPanelToggled, zoomChanged;
    private IntPtr bitmap = IntPtr.Zero;
    private Size imageSize = Size.Empty;
    private bool alpha, actualSize;
    private double zoom; // 0 while the image is fitted to the panel
    private DrawingMode mode = DrawingMode.Auto;

    public ImagePanel()
    {
        // Painting only in WM_PAINT, together with the double buffer, avoids flicker from the
        // blit. ResizeRedraw is needed because the fitted scale depends on the client size.
        // Selectable lets the panel take focus, so the wheel reaches it.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
    }

    public void AddPreviousRequested(EventHandler handler) => previousRequested += handler;
    public void AddNextRequested(EventHandler handler) => nextRequested += handler;
    public void AddFitRequested(EventHandler handler) => fitRequested += handler;
    public void AddColorManagementToggled(EventHandler handler) => colorManagementToggled += handler;
    public void AddControlsToggled(EventHandler handler) => controlsToggled += handler;
    public void AddInfoPanelToggled(EventHandler handler) => infoPanelToggled += handler;
    public void AddZoomChanged(EventHandler handler) => zoomChanged += handler;

    /// <summary>
    /// Zooms to the given factor (1 = one image pixel a screen pixel).
    /// </summary>
    public void ZoomTo(int factor) => SetZoom(factor);

    /// <summary>
    /// Sets whether the bitmap has (premultiplied) alpha.
    /// </summary>
    public void SetHasAlpha(bool hasAlpha)
    {
        alpha = hasAlpha;
        Invalidate();
    }

    /// <summary>
    /// Sets the bitmap to draw; the caller keeps it.
    /// </summary>
    public void SetBitmap(IntPtr hbitmap)
    {
        bitmap = hbitmap;
        DisplayNative.BitmapDescriptor descriptor = default;
        // A negative height is made positive. If GetObject returns 0, the size stays empty and
        // OnPaint draws nothing. The handle is never freed here.
        imageSize = hbitmap != IntPtr.Zero && DisplayNative.GetObject(hbitmap, System.Runtime.InteropServices.Marshal.SizeOf(descriptor), ref descriptor) != 0
            ? new Size(descriptor.Width, Math.Abs(descriptor.Height))
            : Size.Empty;
        UpdateScrollSize();
        Invalidate();
    }

    public void SetDrawingMode(DrawingMode value) => mode = value;
    public DrawingMode GetDrawingMode() => mode;

    /// <summary>
    /// Shows the image at its actual size (scrolling) or fitted to the panel.
    /// </summary>
    public void SetActualSize(bool value)
    {
        actualSize = value;
        // 1 shows one image pixel per screen pixel; 0 returns to fitting.
        zoom = value ? 1d : 0d;
        UpdateScrollSize();
        Invalidate();
        zoomChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsActualSize() => actualSize;

    /// <summary>
    /// The zoom factor, 0 when the image is fitted to the panel.
    /// </summary>
    public double GetZoom() => zoom;

    /// <summary>
    /// Width of the image as shown.
    /// </summary>
    public int GetShownWidth() => (int)Math.Round(imageSize.Width * GetScale());

    /// <summary>
    /// Height of the image as shown.
    /// </summary>
    public int GetShownHeight() => (int)Math.Round(imageSize.Height * GetScale());

    /// <summary>
    /// From the fitted view the step starts at the fitted scale: 0.5 becomes 0.625 on ZoomIn and
    /// 0.4 on ZoomOut.
    /// </summary>
    public void ZoomIn() => SetZoom(GetScale() * 1.25d);
    public void ZoomOut() => SetZoom(GetScale() / 1.25d);

    private void SetZoom(double factor)
    {
        // Clamped to the range 0.01 to 64. The lower bound keeps zoom above 0, because 0 would
        // mean fitted. actualSize is left unchanged, so IsActualSize can be false while a zoom is
        // set.
        zoom = Math.Max(0.01d, Math.Min(64d, factor));
        UpdateScrollSize();
        Invalidate();
        zoomChanged?.Invoke(this, EventArgs.Empty);
    }

    private double GetScale()
    {
        if (zoom > 0d)
            return zoom;
        // Avoids dividing by zero before layout or when there is no image.
        if (imageSize.IsEmpty || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            return 1d;
        // Fits the whole image: 1000×500 in a 400×400 panel gives min(0.4, 0.8) = 0.4.
        return Math.Min((double)ClientSize.Width / imageSize.Width, (double)ClientSize.Height / imageSize.Height);
    }

    /// <summary>
    /// A fitted image never needs scrolling, so the scroll area is cleared.
    /// </summary>
    private void UpdateScrollSize() => AutoScrollMinSize = zoom > 0d ? new Size(GetShownWidth(), GetShownHeight()) : Size.Empty;

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (bitmap == IntPtr.Zero || imageSize.IsEmpty)
            return;
        int width = GetShownWidth(), height = GetShownHeight();
        // An image smaller than the client is centred. Otherwise it is offset by
        // AutoScrollPosition, which is zero or negative. Example: 300 wide in 500 gives x = 100.
        int x = width < ClientSize.Width ? (ClientSize.Width - width) / 2 : AutoScrollPosition.X;
        int y = height < ClientSize.Height ? (ClientSize.Height - height) / 2 : AutoScrollPosition.Y;
        // The HDC is released in every case. The memory DC holds the bitmap only during the blit
        // and gets its previous object back before it is deleted.
        IntPtr hdc = e.Graphics.GetHdc();
        try
        {
            IntPtr memoryDc = DisplayNative.CreateCompatibleDC(hdc);
            IntPtr old = DisplayNative.SelectObject(memoryDc, bitmap);
            // AlphaBlend with AlphaFormat 1 expects premultiplied pixels; SetHasAlpha promises
            // that form.
            if (alpha)
                DisplayNative.AlphaBlend(hdc, x, y, width, height, memoryDc, 0, 0, imageSize.Width, imageSize.Height,
                    new DisplayNative.BlendFunction { SourceConstantAlpha = 255, AlphaFormat = 1 });
            else
            {
                // In Auto, halftone is used when shrinking, and hard pixels are kept at 1:1 or
                // when enlarging.
                DisplayNative.SetStretchBltMode(hdc, mode != DrawingMode.Auto ? (DisplayNative.StretchMode)mode
                    : width < imageSize.Width ? DisplayNative.StretchMode.Halftone : DisplayNative.StretchMode.ColorOnColor);
                DisplayNative.StretchBlt(hdc, x, y, width, height, memoryDc, 0, 0, imageSize.Width, imageSize.Height, DisplayNative.RasterOperation.SrcCopy);
            }
            DisplayNative.SelectObject(memoryDc, old);
            DisplayNative.DeleteDC(memoryDc);
        }
        finally
        {
            e.Graphics.ReleaseHdc(hdc);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // These clicks only raise events; the panel itself neither navigates nor changes colour
        // settings.
        if (e.Button == MouseButtons.Middle)
            colorManagementToggled?.Invoke(this, EventArgs.Empty);
        else if (e.Button == MouseButtons.XButton1)
            previousRequested?.Invoke(this, EventArgs.Empty);
        else if (e.Button == MouseButtons.XButton2)
            nextRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left)
            return;
        // Shift wins when both Shift and Ctrl are held.
        if ((ModifierKeys & Keys.Shift) != 0)
            controlsToggled?.Invoke(this, EventArgs.Empty);
        else if ((ModifierKeys & Keys.Control) != 0)
            infoPanelToggled?.Invoke(this, EventArgs.Empty);
        else
            fitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ctrl zooms. Otherwise, when the image fits vertically, the wheel steps through the list (up
    /// means previous); when it does not fit, the wheel scrolls.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) != 0)
        {
            if (e.Delta > 0) ZoomIn(); else ZoomOut();
        }
        else if (GetShownHeight() <= ClientSize.Height)
            (e.Delta > 0 ? previousRequested : nextRequested)?.Invoke(this, EventArgs.Empty);
        else
            base.OnMouseWheel(e);
    }
}
