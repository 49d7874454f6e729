using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Hashing;

/// <summary>
/// What <see cref="ViewerFormBase"/> needs from the form built on it.
/// </summary>
public interface IViewerHost
{
    /// <summary>
    /// Whether the window is in its plain layout (normal state, no slider, no info panel).
    /// </summary>
    bool IsPlainLayout();
}

/// <summary>
/// Base form of the viewer: follows the DPI of the monitor it is on.
/// </summary>
public class ViewerFormBase : Form
{
    private const int WM_DPICHANGED = 0x02E0;

    /// <summary>
    /// Moves the window to the bounds Windows suggests when the DPI changes, while the host is in its plain layout.
    /// </summary>
    protected bool followDpiBounds;

    /// <summary>
    /// Scales the controls of <see cref="outsideControls"/>, which are not in <see cref="Control.Controls"/>, when the DPI changes.
    /// </summary>
    protected bool scaleOutsideControls;

    /// <summary>
    /// Controls outside the form's control tree, such as context menus.
    /// </summary>
    protected List<Control> outsideControls = new();

    private SizeF dpi;

    /// <summary>
    /// The current DPI of the window.
    /// </summary>
    protected SizeF GetDpi()
    {
        if (dpi.IsEmpty)
            using (Graphics g = CreateGraphics())
                dpi = new SizeF(g.DpiX, g.DpiY);
        return dpi;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_DPICHANGED)
        {
            SizeF newDpi = new((int)m.WParam & 0xFFFF, (int)m.WParam >> 16 & 0xFFFF);
            float factor = newDpi.Width / GetDpi().Width;
            dpi = newDpi;
            if (scaleOutsideControls)
                foreach (Control control in outsideControls)
                    control.Font = new Font(control.Font.FontFamily, control.Font.Size * factor, control.Font.Style);
            if (followDpiBounds && (this as IViewerHost)?.IsPlainLayout() != false)
            {
                int[] rect = new int[4];
                Marshal.Copy(m.LParam, rect, 0, 4);
                Bounds = Rectangle.FromLTRB(rect[0], rect[1], rect[2], rect[3]);
            }
        }
        base.WndProc(ref m);
    }
}
