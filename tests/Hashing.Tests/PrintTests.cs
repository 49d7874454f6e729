using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Hashing.Tests;

public class PrintTests
{
    // A 64 x 48 picture at 3780 pixels a metre (96.01 dpi) on a 4 x 6 inch page at 96 dpi; the printer profile is sRGB.
    [Theory]
    [InlineData("actualScaleMenuItem", false, "-printunmanaged-", null, true, 160, 264, 63, 47)]
    [InlineData("fitScaleMenuItem", false, "-printsystemmanagedonly+", "printUnmanagedMenuItem", false, 0, 144, 384, 288)]
    [InlineData("fillScaleMenuItem", false, "-printunmanaged+", "printSystemManagedOnlyMenuItem", false, 0, 0, 576, 576)]
    [InlineData("fitScaleMenuItem", true, "-printunmanaged-", "colorManagementMenuItem", false, 32, 0, 512, 384)]
    public void PrintPageDrawsThePictureAtTheChosenScale(string scale, bool landscape, string option, string click, bool managed, int x, int y, int width, int height)
    {
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "red.bmp");
        using (Bitmap picture = new(64, 48))
        {
            using (Graphics g = Graphics.FromImage(picture))
                g.Clear(Color.Red);
            picture.Save(path, ImageFormat.Bmp);
        }
        Viewer.Run(new[] { "-customprinterprofile+", option, path }, viewer =>
        {
            Assert.True(viewer.Loaded() && viewer.Until(() => viewer.Get<string>("monitorProfile") != null));
            Assert.False(viewer.Get<ToolStripMenuItem>("printMenuItem").Enabled || viewer.Get<ToolStripMenuItem>("pageSetupMenuItem").Enabled);
            viewer.Set("printerProfile", viewer.Get<string>("monitorProfile"));
            viewer.Get<ToolStripMenuItem>(scale).PerformClick();
            Assert.Equal(scale, new[] { "actualScaleMenuItem", "fitScaleMenuItem", "fillScaleMenuItem" }.Single(item => viewer.Get<ToolStripMenuItem>(item).Checked));
            if (click != null)
                viewer.Get<ToolStripMenuItem>(click).PerformClick();
            Assert.False(viewer.Get<ToolStripMenuItem>("printUnmanagedMenuItem").Checked && viewer.Get<ToolStripMenuItem>("printSystemManagedOnlyMenuItem").Checked);
            using Bitmap page = PrintPage(viewer, landscape);
            Assert.Equal($"Printing with{(managed ? "" : "out")} colour management.", viewer.Log.TrimEnd().Split('\n').Last().Trim());
            var red = (from py in Enumerable.Range(0, 800) from px in Enumerable.Range(0, 800) where page.GetPixel(px, py).G < 128 select new Point(px, py)).ToList();
            Assert.Equal(new Rectangle(x, y, width, height), Rectangle.FromLTRB(red.Min(p => p.X), red.Min(p => p.Y), red.Max(p => p.X) + 1, red.Max(p => p.Y) + 1));
        });
    }

    // The print page handler on an 800 x 800 bitmap with a 4 x 6 inch printable area. Mono's PageSettings wants a valid
    // printer for Landscape and never fills PrintableArea: while it runs, Mono's CUPS service takes "test" as installed.
    private static Bitmap PrintPage(Viewer viewer, bool landscape)
    {
        const BindingFlags all = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        PageSettings settings = new() { Landscape = landscape };
        typeof(PageSettings).GetField("printableArea", all).SetValue(settings, new RectangleF(0, 0, 400, 600));
        typeof(PrinterSettings).GetField("printer_name", all).SetValue(settings.PrinterSettings, "test");
        Type cups = typeof(PrinterSettings).GetField("printing_services", all).GetValue(settings.PrinterSettings).GetType();
        Hashtable printers = (Hashtable)cups.GetField("installed_printers", all).GetValue(null);
        FieldInfo installed = cups.GetField("cups_installed", all);
        object was = installed.GetValue(null);
        Bitmap page = new(800, 800);
        using Graphics g = Graphics.FromImage(page);
        g.Clear(Color.White);
        printers["test"] = null;
        installed.SetValue(null, true);
        try
        {
            viewer.Call("PrintDocument_PrintPage", viewer.Get<PrintDialogDocument>("printDocument"), new PrintPageEventArgs(g, Rectangle.Empty, Rectangle.Empty, settings));
        }
        finally
        {
            printers.Remove("test");
            installed.SetValue(null, was);
        }
        return page;
    }
}
