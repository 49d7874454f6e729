using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Hashing.Tests;

/// <summary>
/// Other formats through the Susie plug-in (the PNG stand-in).
/// </summary>
public class PluginTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Png(string name, Color color, PixelFormat format)
    {
        string path = Path.Combine(folder, name);
        using Bitmap bitmap = new(40, 30, format);
        using (Graphics graphics = Graphics.FromImage(bitmap))
            graphics.Clear(color);
        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    private static Color Centre(Viewer viewer)
    {
        using Bitmap shot = viewer.Shot();
        return shot.GetPixel(shot.Width / 2, shot.Height / 2);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OpensOpaqueAndTranslucentPngsFromFilesAndFromBytes(bool readAsStream)
    {
        string opaque = Png("opaque.png", Color.Red, PixelFormat.Format24bppRgb);
        Png("translucent.png", Color.FromArgb(128, 0, 0, 255), PixelFormat.Format32bppArgb);
        Viewer.Run(readAsStream ? new[] { "-readasstream+", opaque } : new[] { opaque }, viewer =>
        {
            Assert.Contains("opaque.png loaded by \"ifpng.spi\" in ", viewer.Log);
            Assert.Contains(" ms (ifpng stand-in 1.0 (libpng ", viewer.Log);
            Assert.Equal(Color.Red.ToArgb(), Centre(viewer).ToArgb());
            Assert.True(viewer.Until(() => viewer.Form.Text.StartsWith("opaque.png (1/2)")));
            List<string> titles = new();
            viewer.Form.TextChanged += (sender, e) => titles.Add(viewer.Form.Text);
            viewer.Key(Keys.Right);
            Assert.True(viewer.Loaded());
            Assert.Contains("Decoding translucent.png... 100%", titles);
            Assert.Equal(readAsStream, titles.Contains("Reading translucent.png..."));
            Assert.StartsWith("translucent.png (2/2) - ", viewer.Form.Text);
            Color back = viewer.Get<ImagePanel>("imagePanel").BackColor, shown = Centre(viewer);
            Assert.InRange(shown.R, back.R / 2 - 3, back.R / 2 + 3);
            Assert.InRange(shown.B, (back.B + 255) / 2 - 3, (back.B + 255) / 2 + 3);
        });
    }

    [Fact]
    public void LogsFilesNoPlugInDecodesAndTheSupportedFormats()
    {
        string text = Path.Combine(folder, "notes.txt"), broken = Path.Combine(folder, "broken.png");
        File.WriteAllText(text, "not a picture");
        File.WriteAllBytes(broken, File.ReadAllBytes(Png("whole.png", Color.Red, PixelFormat.Format24bppRgb)).Take(60).ToArray());
        Viewer.Run(new[] { text, broken }, viewer =>
        {
            Assert.Contains("notes.txt is not a supported image.", viewer.Log);
            Assert.Contains("broken.png is not a supported image.", viewer.Log);
            Assert.StartsWith("Hashing ", viewer.Form.Text);
            viewer.Key(Keys.E | Keys.Shift | Keys.Control | Keys.Alt);
            Assert.Contains("Supported formats: *.png", viewer.Log);
        });
    }
}
