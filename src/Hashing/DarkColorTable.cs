using System.Drawing;
using System.Windows.Forms;

namespace Hashing;

/// <summary>
/// Colours of the menus in dark mode; the light colours otherwise.
/// </summary>
public class DarkColorTable : ProfessionalColorTable
{
    /// <summary>
    /// Background of dark windows and menus.
    /// </summary>
    public static readonly Color Background = Color.FromArgb(43, 43, 43);

    /// <summary>
    /// border also serves separators and checked-and-hovered backgrounds; selected serves hovered
    /// items and checks.
    /// </summary>
    private static readonly Color border = Color.FromArgb(80, 80, 80);
    private static readonly Color selected = Color.FromArgb(65, 65, 65);

    /// <summary>
    /// Whether the dark colours are in use.
    /// </summary>
    public static bool DarkMode { get; set; }

    /// <summary>
    /// Every override reads the static DarkMode at paint time. Flipping the flag therefore takes
    /// effect on the next repaint of every menu, without building a new table.
    /// </summary>
    public override Color ToolStripDropDownBackground => DarkMode ? Background : base.ToolStripDropDownBackground;
    public override Color ImageMarginGradientBegin => DarkMode ? Background : base.ImageMarginGradientBegin;
    public override Color ImageMarginGradientMiddle => DarkMode ? Background : base.ImageMarginGradientMiddle;
    public override Color ImageMarginGradientEnd => DarkMode ? Background : base.ImageMarginGradientEnd;
    public override Color MenuBorder => DarkMode ? border : base.MenuBorder;
    public override Color MenuItemBorder => DarkMode ? border : base.MenuItemBorder;
    public override Color MenuItemSelected => DarkMode ? selected : base.MenuItemSelected;
    public override Color SeparatorDark => DarkMode ? border : base.SeparatorDark;
    public override Color CheckBackground => DarkMode ? selected : base.CheckBackground;
    public override Color CheckSelectedBackground => DarkMode ? border : base.CheckSelectedBackground;
}

/// <summary>
/// Draws menus with <see cref="DarkColorTable"/> and light text in dark mode.
/// </summary>
public class DarkToolStripRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// The table is passed through so that the base renderer draws backgrounds and borders from it.
    /// </summary>
    public DarkToolStripRenderer(ProfessionalColorTable table) : base(table)
    {
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // The colour is set before calling the base, which paints with e.TextColor. Disabled items
        // get gray so they stay distinguishable from enabled ones on the dark background.
        if (DarkColorTable.DarkMode)
            e.TextColor = e.Item.Enabled ? Color.White : Color.Gray;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // Set before the base call for the same reason as the item text.
        if (DarkColorTable.DarkMode)
            e.ArrowColor = Color.White;
        base.OnRenderArrow(e);
    }
}
