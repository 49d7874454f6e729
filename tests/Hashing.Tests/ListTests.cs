using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Widgets;
using Xunit;

namespace Hashing.Tests;

/// <summary>
/// Lists and folders, walked forwards and backwards.
/// </summary>
public class ListTests : IDisposable
{
    private static readonly Color[] colors = { Color.Red, Color.Lime, Color.Blue };
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public ListTests()
    {
        for (int i = 0; i < 3; i++)
        {
            using Bitmap bitmap = new(40, 30, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
                graphics.Clear(colors[i]);
            bitmap.Save(In(Name(i)), ImageFormat.Png);
        }
        File.WriteAllText(In("notes.txt"), "not a picture");
    }

    public void Dispose() => Directory.Delete(folder, true);

    private string In(string name) => Path.Combine(folder, name);

    private static string Name(int i) => (char)('a' + i) + ".png";

    private static void Mouse(Control control, string handler, MouseButtons buttons, int x = 5, int delta = 0) =>
        typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { new MouseEventArgs(buttons, 1, x, 5, delta) });

    /// <summary>
    /// The viewer shows item <paramref name="i"/> of the three, at that position.
    /// </summary>
    private static void Shows(Viewer viewer, int i)
    {
        Assert.True(viewer.Loaded());
        Assert.StartsWith($"{Name(i)} ({i + 1}/3) - ", viewer.Form.Text);
        using Bitmap shot = viewer.Shot();
        Assert.Equal(colors[i].ToArgb(), shot.GetPixel(shot.Width / 2, shot.Height / 2).ToArgb());
    }

    [Fact]
    public void WalksAFolderWithKeysButtonsMenuPanelAndSlider() => Viewer.Run(new[] { folder }, viewer =>
    {
        ValueSlider slider = viewer.Get<ValueSlider>("positionSlider");
        Assert.True(slider.Visible);
        Shows(viewer, 0);
        (Action step, int shown)[] steps = {
            (() => viewer.Key(Keys.Right), 1),
            (() => viewer.Get<Button>("nextButton").PerformClick(), 2),
            (() => viewer.Key(Keys.Right), 0),
            (() => viewer.Key(Keys.Left), 2),
            (() => viewer.Get<ToolStripMenuItem>("previousMenuItem").PerformClick(), 1),
            (() => Mouse(viewer.Get<ImagePanel>("imagePanel"), "OnMouseClick", MouseButtons.XButton2), 2),
            (() => { viewer.Key(Keys.Control | Keys.F); viewer.Key(Keys.Right); }, 1),
            (() => viewer.Get<Button>("previousButton").PerformClick(), 2),
        };
        foreach (var (step, shown) in steps)
        {
            step();
            Shows(viewer, shown);
        }
        Mouse(slider, "OnMouseDown", MouseButtons.Left, slider.Width);
        Assert.Equal("a.png (1/3)", viewer.Form.Text);
        Assert.Equal("a.png (1/3)", viewer.Get<ToolTip>("toolTip").GetToolTip(slider));
        Mouse(slider, "OnMouseUp", MouseButtons.Left, slider.Width);
        Shows(viewer, 0);
    });

    [Theory]
    [InlineData("a.png|c.png", "a.png (1/2)", "c.png (2/2)", true)]
    [InlineData("sources.url", "a.png (1/2)", "c.png (2/2)", true)]
    [InlineData("b.png", "b.png (2/3)", "a.png (1/3)", false)]
    public void OpensListsUrlFilesAndAFileThenItsFolder(string sources, string first, string previous, bool slider)
    {
        File.WriteAllLines(In("sources.url"), new[] { In("a.png"), $"\"{In("c.png")}\"" });
        Viewer.Run(sources.Split('|').Select(In).ToArray(), viewer =>
        {
            Assert.True(viewer.Until(() => viewer.Form.Text.StartsWith(first + " - ")));
            Assert.Equal(slider, viewer.Get<ValueSlider>("positionSlider").Visible);
            viewer.Key(Keys.B);
            Assert.True(viewer.Get<ValueSlider>("positionSlider").Visible);
            viewer.Key(Keys.Left);
            Assert.True(viewer.Loaded());
            Assert.StartsWith(previous + " - ", viewer.Form.Text);
        });
    }

    [Fact]
    public void TogglingFilterSupportedRelistsTheFolder() => Viewer.Run(new[] { In("b.png") }, viewer =>
    {
        ToolStripMenuItem filter = viewer.Get<ToolStripMenuItem>("filterSupportedMenuItem");
        Assert.True(viewer.Until(() => viewer.Form.Text.StartsWith("b.png (2/3) - ")));
        filter.PerformClick();
        Assert.True(viewer.Until(() => viewer.Form.Text.StartsWith("b.png (2/4) - ")));
        filter.PerformClick();
        Assert.True(viewer.Until(() => viewer.Form.Text.StartsWith("b.png (2/3) - ")));
    });

    [Fact]
    public void DropsAndLogsAnItemGoneWhenItsTurnComes() => Viewer.Run(new[] { folder }, viewer =>
    {
        File.Delete(In("b.png"));
        viewer.Key(Keys.Right);
        Assert.True(viewer.Loaded());
        Assert.Contains("b.png is not a supported image.", viewer.Log);
        Assert.StartsWith("c.png (2/2) - ", viewer.Form.Text);
    });

    // A second cancellable listing cancels the first; each reports its end, and the second lists the folder.
    [Fact]
    public void SecondListingOfAFolderCancelsTheFirstAndCompletes()
    {
        // Enough items that the first listing is still running when the second one starts.
        for (int i = 0; i < 2000; i++)
            File.WriteAllText(In($"n{i}.png"), "");
        using MediaItem media = new(In("b.png"));
        System.Collections.Concurrent.ConcurrentQueue<bool> ends = new();
        media.AddChangedHandler(new EventHandler<MediaItem.LoadCompletedEventArgs>((_, e) => ends.Enqueue(e.GetSucceeded())));
        media.LoadAsync();
        media.LoadAsync();
        Assert.True(SpinWait.SpinUntil(() => ends.Count == 2 && !media.IsLoading(), 10000));
        Assert.Equal(new[] { false, true }, ends.OrderBy(end => end));
        Assert.Equal(2004, media.GetCount());
    }

    [Theory]
    [InlineData("", "", "", "A.PNG b.png c.bmp noext notes.txt x.tar.png")]
    [InlineData("", "*.png", "", "A.PNG b.png x.tar.png")]
    [InlineData("", "*.png", ".tar.png", "A.PNG b.png")]
    [InlineData("", "", ".txt;.bmp", "A.PNG b.png noext x.tar.png")]
    [InlineData("c.bmp", "*.png", ".bmp", "A.PNG b.png c.bmp x.tar.png")]
    public void ListsAFolderByTheIncludedMasksAndExcludedSuffixes(string source, string includes, string excludes, string expected)
    {
        string other = Directory.CreateDirectory(In("other")).FullName;
        foreach (string name in new[] { "A.PNG", "b.png", "c.bmp", "noext", "notes.txt", "x.tar.png" })
            File.WriteAllText(Path.Combine(other, name), "");
        string[] List(string masks) => masks == "" ? null : masks.Split(';');
        using MediaItem media = new(Path.Combine(other, source));
        media.LoadAsync(List(includes), List(excludes), false);
        Assert.Equal(Math.Max(0, Array.IndexOf(expected.Split(' '), source)), media.GetIndex());
        Assert.Equal(expected, string.Join(" ", Enumerable.Range(0, media.GetCount()).Select(i => { media.GoTo(i); return media.GetDisplayName(); })));
    }
}
