using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App.Widgets;
using Xunit;

namespace Hashing.Tests;

// Remote and inline sources, the clipboard and drag and drop, saving.
public class SourceTests
{
    /// <summary>
    /// The halves of the test picture meet at x = 20.
    /// </summary>
    private const int Width = 40, Height = 30;
    private const string DibV5 = "Format17"; // CF_DIBV5 (format 17) as .NET names it
    /// <summary>
    /// The same picture, encoded once each as PNG and as BMP.
    /// </summary>
    private static readonly byte[] Png = Picture(ImageFormat.Png), Bmp = Picture(ImageFormat.Bmp);

    [Fact]
    public void DownloadsUrlWithProgressInTheTitleAndShowsIt() => Serve(url => Viewer.Run(new[] { url + "a.png" }, viewer =>
    {
        Assert.StartsWith("a.png (1/1)", viewer.Form.Text);
        AssertHalves(viewer);
        List<string> titles = new();
        // Titles are recorded from here on, so the passing progress of the b.bmp download is
        // caught.
        viewer.Form.TextChanged += (_, _) => titles.Add(viewer.Form.Text);
        Clipboard.SetText(url + "b.bmp");
        viewer.Key(Keys.V | Keys.Control);
        Assert.True(viewer.Loaded());
        Assert.Contains("Downloading b.bmp... 100%", titles);
        Assert.StartsWith("b.bmp (1/1)", viewer.Form.Text);
        AssertHalves(viewer);
    }));

    [Fact]
    public void FailedDownloadIsLoggedWithItsStatus() => Serve(url => Viewer.Run(new[] { url + "gone.png" }, viewer =>
    {
        // The message is followed by WebException's status name and its number.
        Assert.Contains("Download failed: The remote server returned an error: (404) Not Found. (ProtocolError, 7)", viewer.Log);
        Assert.Null(viewer.Get<DibImage>("currentImage"));
    }));

    // Also as the one line of a .url file.
    [Theory]
    [InlineData("png", false)]
    [InlineData("bmp", false)]
    [InlineData("png", true)]
    public void DataUriIsShownUnderItsName(string type, bool inUrlFile) => InTemp(folder =>
    {
        // The URI is also written as the only line of one.url, which is opened when inUrlFile is
        // set.
        string uri = $"data:image/{type};base64," + Convert.ToBase64String(type == "png" ? Png : Bmp), list = Path.Combine(folder, "one.url");
        File.WriteAllText(list, uri);
        Viewer.Run(new[] { inUrlFile ? list : uri }, viewer =>
        {
            Assert.StartsWith("URILocation (1/1)", viewer.Form.Text);
            Assert.Equal("URILocation." + type, viewer.Get<MediaItem>("currentMedia").GetSafeFileName());
            AssertHalves(viewer);
        });
    });

    [Fact]
    public void PasteOpensEachFormatTheClipboardCarries() => InTemp(folder => Viewer.Run(new string[0], viewer =>
    {
        string a = Path.Combine(folder, "a.png"), b = Path.Combine(folder, "b.png");
        (string format, object data, string title)[] contents = {
            ("PNG", new MemoryStream(Png), "Binary (1/1) - N/A"),
            (DataFormats.UnicodeText, b + "\r\n" + a, "b.png (1/2)"),
            (DibV5, new MemoryStream(Dib(24)), "Binary (1/1) - No embedded profile"),
            (DataFormats.FileDrop, new[] { a, b }, "a.png (1/2)"),
            ("Shell IDList Array", new MemoryStream(IdList(folder, "b.png", "a.png")), "b.png (1/2)") };
        foreach (var (format, data, title) in contents)
        {
            Clipboard.SetDataObject(new DataObject(format, data), true);
            viewer.Key(Keys.V | Keys.Control);
            Assert.True(viewer.Loaded());
            Assert.StartsWith(title, viewer.Form.Text);
            AssertHalves(viewer);
        }
    }));

    [Fact]
    public void CopyPutsTheShownPictureOnTheClipboardAsDib() => InTemp(folder =>
        Viewer.Run(new[] { Path.Combine(folder, "a.png") }, viewer =>
        {
            ToolStripMenuItem copy = viewer.Get<ToolStripMenuItem>("copyMenuItem"), paste = viewer.Get<ToolStripMenuItem>("pasteMenuItem");
            foreach (Action copyAndPaste in new Action[] {
                () => { copy.PerformClick(); paste.PerformClick(); },
                () => { viewer.Key(Keys.C | Keys.Control | Keys.Alt); viewer.Key(Keys.V | Keys.Control); } })
            {
                // The file is reopened each round, so the copy is of the file and not of the
                // picture pasted before.
                viewer.Call("OpenFiles", (object)new[] { Path.Combine(folder, "a.png") });
                Assert.True(viewer.Loaded());
                Assert.False(viewer.Get<ToolStripMenuItem>("saveAsMenuItem").Enabled);
                copyAndPaste();
                Assert.True(viewer.Loaded());
                Assert.StartsWith("Binary (1/1)", viewer.Form.Text);
                Assert.Equal("BITMAPV5HEADER", viewer.Get<TextBox>("headerTypeTextBox").Text);
                AssertHalves(viewer);
            }
        }));

    [Fact]
    public void DroppedFilesUrlAndIdListAreOpened() => InTemp(folder => Serve(url => Viewer.Run(new string[0], viewer =>
    {
        DataObject link = new(DataFormats.Text, url + "b.bmp");
        // Only the presence of this format marks the text as a URL; its stream is empty.
        link.SetData("UniformResourceLocatorW", new MemoryStream());
        (DataObject data, string title)[] drops = {
            (new DataObject(DataFormats.FileDrop, new[] { Path.Combine(folder, "a.png"), Path.Combine(folder, "b.png") }), "a.png (1/2)"),
            (link, "b.bmp (1/1)"),
            (new DataObject("Shell IDList Array", new MemoryStream(IdList(folder, "b.png", "a.png"))), "b.png (1/2)") };
        foreach (var (data, title) in drops)
        {
            viewer.Call("Form_DragDrop", viewer.Form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Assert.True(viewer.Loaded());
            Assert.StartsWith(title, viewer.Form.Text);
            AssertHalves(viewer);
        }
    })));

    [Fact]
    public void SaveAsWritesTheDownloadedBytesUnchanged() => InTemp(folder => Serve(url => Viewer.Run(new[] { url + "a.png" }, viewer =>
    {
        Assert.True(viewer.Get<ToolStripMenuItem>("saveAsMenuItem").Enabled);
        viewer.Call("SaveRawData", Path.Combine(folder, "saved.png"), false);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(folder, "saved.png")));
    })));

    [Theory]
    [InlineData(24)]
    [InlineData(8)]
    public void PastedDibIsSavedAsBitmapFileThatOpensAgain(int bits) => InTemp(folder => Viewer.Run(new string[0], viewer =>
    {
        Clipboard.SetDataObject(new DataObject(DibV5, new MemoryStream(Dib(bits))), true);
        viewer.Key(Keys.V | Keys.Control);
        Assert.True(viewer.Loaded());
        string path = Path.Combine(folder, "pasted.bmp");
        viewer.Call("SaveRawData", path, true);
        byte[] file = File.ReadAllBytes(path);
        // A bitmap file begins with "BM" and holds its own length as a 32-bit integer at offset 2.
        Assert.Equal(new[] { (byte)'B', (byte)'M' }, file.Take(2));
        Assert.Equal(file.Length, BitConverter.ToInt32(file, 2));
        viewer.Call("OpenFiles", (object)new[] { path });
        Assert.True(viewer.Loaded());
        Assert.StartsWith("pasted.bmp (", viewer.Form.Text);
        AssertHalves(viewer);
    }));

    [Fact]
    public void FailedWriteShowsTheMessageAndLogsIt() => InTemp(folder =>
        Viewer.Run(new[] { "data:image/png;base64," + Convert.ToBase64String(Png) }, viewer =>
        {
            // The folder does not exist, so the write fails.
            string path = Path.Combine(folder, "missing", "x.png"), message = null;
            using System.Windows.Forms.Timer timer = new() { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // The modal box: read its text (Mono's MessageBoxForm.msgbox_text) and close it.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != viewer.Form);
                message = (string)box?.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                box?.Close();
            };
            timer.Start();
            viewer.Call("SaveRawData", path, false);
            Assert.Equal("Could not save x.png.\nThe file may be in use or read-only.", message);
            Assert.Contains($"Could not write {path}: ", viewer.Log);
        }));

    // A picture of Width x Height, its left half blue and its right half red.
    private static byte[] Picture(ImageFormat format)
    {
        using Bitmap bitmap = new(Width, Height);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Red);
            graphics.FillRectangle(Brushes.Blue, 0, 0, Width / 2, Height);
        }
        MemoryStream stream = new();
        bitmap.Save(stream, format);
        return stream.ToArray();
    }

    // The picture as CF_DIBV5 holds it (V5 header, sRGB): 24-bit, or 8-bit with the 256 colours biClrUsed 0 implies.
    private static byte[] Dib(int bits)
    {
        // Rows are padded to whole 4-byte words. 40 pixels take 120 bytes at 24 bits and 40 bytes
        // at 8 bits; 41 pixels at 24 bits would take 124.
        int stride = (Width * bits / 8 + 3) & ~3;
        MemoryStream stream = new();
        BinaryWriter writer = new(stream);
        // 15 integers, then 64 zero bytes, make up the 124-byte header. Planes and bit count share
        // one integer as its two 16-bit halves. The positive height makes the rows bottom-up,
        // there is no compression, and the resolution is 2835 pixels per metre.
        foreach (int field in new[] { 124, Width, Height, 1 | bits << 16, 0, stride * Height, 2835, 2835, 0, 0, 0, 0, 0, 0, 0x73524742 })
            writer.Write(field);
        writer.Write(new byte[64]);
        // Each entry is a little-endian integer with its blue byte first, so entry 1 is blue and
        // every other entry is red.
        for (int entry = 0; bits == 8 && entry < 256; entry++)
            writer.Write(entry == 1 ? 0x0000FF : 0xFF0000);
        byte[] row = new byte[stride];
        for (int x = 0; x < Width; x++)
            if (bits == 8)
                row[x] = (byte)(x < Width / 2 ? 1 : 2);
            else
                row[3 * x + (x < Width / 2 ? 0 : 2)] = 255; // blue, else red (BGR)
        // All rows are identical, so the bottom-up order does not matter.
        for (int y = 0; y < Height; y++)
            writer.Write(row);
        return stream.ToArray();
    }

    // A CIDA ("Shell IDList Array"): count, offsets, the folder's ID list, the items'; ID lists as the shell stand-in's.
    private static byte[] IdList(string folder, params string[] names)
    {
        // Each item is a 2-byte size, then the UTF-8 name, then a zero; two zero bytes end a list.
        // The size counts itself and the trailing zero (name length + 3) and only its low byte is
        // used, so names must stay under 253 bytes.
        static byte[] List(params string[] parts) => parts.SelectMany(part =>
        {
            byte[] name = Encoding.UTF8.GetBytes(part);
            return new[] { (byte)(name.Length + 3), (byte)0 }.Concat(name).Append((byte)0);
        }).Concat(new byte[2]).ToArray();
        // The folder's list, with one item per path part, comes first, then one list per name.
        byte[][] lists = names.Select(name => List(name)).Prepend(List(folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))).ToArray();
        MemoryStream stream = new();
        BinaryWriter writer = new(stream);
        // The count leaves out the folder's list.
        writer.Write(names.Length);
        // Offsets start after the count and the offsets themselves. With two names there are three
        // lists, so the first offset is 16.
        for (int i = 0, offset = 4 * (lists.Length + 1); i < lists.Length; offset += lists[i++].Length)
            writer.Write(offset);
        Array.ForEach(lists, writer.Write);
        return stream.ToArray();
    }

    private static void AssertHalves(Viewer viewer)
    {
        using Bitmap shot = viewer.Shot();
        // Samples an eighth of the width on either side of the centre, clear of the edge between
        // the halves; the picture must cover both points.
        Assert.Equal(Color.Blue.ToArgb(), shot.GetPixel(shot.Width * 3 / 8, shot.Height / 2).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(shot.Width * 5 / 8, shot.Height / 2).ToArgb());
    }

    // Runs body with a new temporary folder holding a.png and b.png.
    private static void InTemp(Action<string> body)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        File.WriteAllBytes(Path.Combine(folder, "a.png"), Png);
        File.WriteAllBytes(Path.Combine(folder, "b.png"), Png);
        try { body(folder); }
        finally { Directory.Delete(folder, true); }
    }

    // Runs body with the URL of a server on a free port of 127.0.0.1 serving a.png and b.bmp, 404 for the rest.
    private static void Serve(Action<string> body)
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 gives a free port; the probe is stopped so that HttpListener can bind it.
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        HttpListener server = new() { Prefixes = { url } };
        server.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // Requests are served one at a time until Close makes GetContext throw.
                    HttpListenerContext context = server.GetContext();
                    string name = context.Request.Url.AbsolutePath;
                    byte[] content = name == "/a.png" ? Png : name == "/b.bmp" ? Bmp : null;
                    context.Response.StatusCode = content == null ? 404 : 200;
                    // The type is taken from the last three letters of the path, even on a 404.
                    context.Response.ContentType = "image/" + name.Substring(name.Length - 3);
                    context.Response.Close(content ?? new byte[0], false);
                }
            }
            catch (Exception) { } // stopped
        }) { IsBackground = true }.Start();
        try { body(url); }
        finally { server.Close(); }
    }
}
