using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Hashing.Tests;

public class ViewTests : BitmapFolder
{
    [Fact]
    public void ZoomsAndFitsWindowByKeysAndMenu() =>
        Viewer.Run(new[] { "-fitonload+", "-fitonzoom+", Write(40, 24, width: 400, height: 240) }, viewer =>
        {
            ImagePanel panel = viewer.Get<ImagePanel>("imagePanel");
            Size Shown() => new(panel.GetShownWidth(), panel.GetShownHeight());
            void AssertFitted()
            {
                // The view counts as fitted when the shown size matches the client area to within
                // one pixel of rounding.
                Size gap = Shown() - panel.ClientSize;
                Assert.True(Math.Abs(gap.Width) <= 1 && Math.Abs(gap.Height) <= 1, $"{Shown()} shown in {panel.ClientSize}");
            }
            AssertFitted();
            // Fitting on load shows no zoom percentage.
            Assert.DoesNotContain("%]", viewer.Form.Text);
            // The shown width is 400 pixels times the zoom. With fit on zoom, the window follows
            // each step.
            foreach (var (key, zoom, size) in new[] { (Keys.D1, "100", 400), (Keys.Up, "125", 500), (Keys.Down, "100", 400), (Keys.Down, "80", 320) })
            {
                viewer.Key(key);
                Assert.Contains($" [{zoom}%] ", viewer.Form.Text);
                Assert.Equal(size, panel.GetShownWidth());
                AssertFitted();
            }
            viewer.Get<ToolStripMenuItem>("actualSizeMenuItem").PerformClick();
            Assert.Contains(" [100%] ", viewer.Form.Text);
            // 0 returns to fitting, which drops the percentage from the title.
            viewer.Key(Keys.D0);
            Assert.DoesNotContain("%]", viewer.Form.Text);
            // Widening the window breaks the fit until Fit window is chosen.
            viewer.Form.Width += 50;
            viewer.Idle();
            Assert.NotEqual(Shown(), panel.ClientSize);
            viewer.Get<ToolStripMenuItem>("fitWindowMenuItem").PerformClick();
            AssertFitted();
            viewer.Form.Height += 50;
            viewer.Key(Keys.Alt | Keys.D0);
            AssertFitted();
            AssertQuadrants(viewer, 24);
        });

    // Full screen and back (Esc leaves it rather than closing); toolbar and info panel show only with the controls.
    [Fact]
    public void FullScreenTopMostAndControlsFollowTheirKeys() => Viewer.Run(new string[0], viewer =>
    {
        Form form = viewer.Form;
        Rectangle bounds = form.Bounds;
        foreach (var (key, style) in new[] { (Keys.F11, FormBorderStyle.None), (Keys.Escape, FormBorderStyle.Sizable), (Keys.Alt | Keys.Enter, FormBorderStyle.None), (Keys.F11, FormBorderStyle.Sizable) })
        {
            viewer.Key(key);
            Assert.Equal(style, form.FormBorderStyle);
        }
        // Leaving full screen restores the bounds the window had before.
        Assert.Equal(bounds, form.Bounds);
        Assert.True(form.Visible);
        bool topMost = form.TopMost;
        viewer.Key(Keys.Control | Keys.T);
        Assert.Equal(!topMost, form.TopMost);
        Control toolbar = viewer.Get<FlowLayoutPanel>("toolbarPanel");
        SplitContainer split = viewer.Get<SplitContainer>("splitContainer");
        // T shows nothing while the controls are hidden; the toolbar follows the T setting once U
        // brings the controls back.
        foreach (var (key, toolbarShown, infoShown) in new[] { (Keys.I, true, true), (Keys.U, false, false), (Keys.T, false, false), (Keys.U, false, true), (Keys.T, true, true), (Keys.I, true, false) })
        {
            viewer.Key(key);
            Assert.Equal((toolbarShown, infoShown), (toolbar.Visible, !split.Panel2Collapsed));
        }
    });

    // Ctrl+Alt+T steps through the drawing modes; 1-pixel stripes shrunk below half show each mode's rule.
    [Fact]
    public void DrawingModeStepsThroughStretchModes()
    {
        string path = Write(40, 1, width: 1600, height: 100);
        File.WriteAllBytes(path, File.ReadAllBytes(path).Select((b, i) => i < 62 ? b : (byte)0x55).ToArray()); // red and white columns
        Viewer.Run(new[] { path }, viewer =>
        {
            ImagePanel panel = viewer.Get<ImagePanel>("imagePanel");
            int Green()
            {
                using Bitmap shot = viewer.Shot();
                return shot.GetPixel(panel.ClientSize.Width / 2, panel.ClientSize.Height / 2).G;
            }
            // Shrunk by the default mode, the stripes blend into a middle green.
            Assert.InRange(Green(), 64, 192);
            // Auto comes last, so the steps wrap round to the start.
            foreach (var (mode, low, high) in new[] { (ImagePanel.DrawingMode.BlackOnWhite, 0, 0), (ImagePanel.DrawingMode.WhiteOnBlack, 255, 255), (ImagePanel.DrawingMode.ColorOnColor, 0, 255), (ImagePanel.DrawingMode.Halftone, 64, 192), (ImagePanel.DrawingMode.Auto, 64, 192) })
            {
                viewer.Key(Keys.Control | Keys.Alt | Keys.T);
                Assert.Equal(mode, panel.GetDrawingMode());
                int seen = Green();
                Assert.InRange(seen, low, high);
                // Every mode except Halftone and Auto keeps whole columns, so green is exactly 0
                // or 255.
                Assert.True(low > 0 || seen % 255 == 0);
            }
        });
    }

    [Fact]
    public void LogHeadsMessagesByKindClearsAndWraps()
    {
        // Nothing listens on the freed port, so the download fails.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Viewer.Run(new[] { $"http://127.0.0.1:{port}/a.bmp" }, viewer =>
        {
            Assert.True(viewer.Until(() => viewer.Log.Contains("Download failed")));
            const string time = @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d";
            // Entry heads carry a timestamp followed by 45 dashes or 51 asterisks; a blank line
            // separates entries.
            Assert.Matches($@"^-- Information {time} -{{45}}\r\nColour system: .+\r\n\r\n(?s:.*)\r\n\r\n\*\* Error {time} \*{{51}}\r\nDownload failed: ", viewer.Log);
            TextBox log = viewer.Get<TextBox>("logTextBox");
            viewer.Key(Keys.Control | Keys.K);
            Assert.Equal("", log.Text);
            viewer.Key(Keys.Control | Keys.Shift | Keys.Alt | Keys.E);
            Assert.Matches(@"^-- Information .+\r\nSupported formats: .+\r\n$", log.Text);
            bool wrap = log.WordWrap;
            viewer.Key(Keys.Control | Keys.Shift | Keys.R);
            Assert.Equal(!wrap, log.WordWrap);
        });
    }
}
