using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Hashing.Tests;

// A temporary folder for each test, and BMP files in four quadrants written into it by hand.
public abstract class BitmapFolder : IDisposable
{
    protected readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // Quadrant q: 0 top left, 1 top right, 2 bottom left, 3 bottom right; 1-bit pictures are red and white.
    protected static Color Quadrant(int bits, int q) => bits == 1 ? (q == 3 ? Color.White : Color.Red) : new[] { Color.Red, Color.Lime, Color.Blue, Color.White }[q];

    // Masks make it BI_BITFIELDS (following a 40-byte header); the palette holds the colours used; the profile follows the pixels.
    protected string Write(int size, int bits, uint[] masks = null, bool topDown = false, int width = 33, int height = 20, byte[] profile = null)
    {
        int stride = (width * bits + 31) / 32 * 4, colours = bits > 8 ? 0 : Math.Min(4, 1 << bits);
        int offset = 14 + size + (size == 40 ? masks?.Length * 4 ?? 0 : 0) + colours * 4, length = offset + stride * height + (profile?.Length ?? 0);
        byte[] file = new byte[length];
        void Put(int at, long value) => BitConverter.GetBytes((uint)value).CopyTo(file, at);
        long[] header = new long[] { length, 0, offset, size, width, topDown ? -height : height, 1 | bits << 16, masks == null ? 0 : 3, stride * height, 2835, 2835, colours, 0 }
            .Concat(masks?.Select(mask => (long)mask) ?? new long[0]).ToArray();
        Put(0, 0x4D42);
        for (int i = 0; i < header.Length; i++)
            Put(2 + i * 4, header[i]);
        if (size >= 108)
            Put(70, profile == null ? 0x73524742 : 0x4D424544);
        if (profile != null)
        {
            Put(126, offset - 14 + stride * height);
            Put(130, profile.Length);
            profile.CopyTo(file, length - profile.Length);
        }
        for (int q = 0; q < colours; q++)
            Put(offset - colours * 4 + q * 4, Quadrant(bits, bits == 1 ? 3 - q * 3 : q).ToArgb() & 0xFFFFFF);
        uint[] channels = masks ?? (bits == 16 ? new uint[] { 0x7C00, 0x3E0, 0x1F } : new uint[] { 0xFF0000, 0xFF00, 0xFF, 0xFF000000 });
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int q = (x < width / 2 ? 0 : 1) + (y < height / 2 ? 0 : 2), at = offset + (topDown ? y : height - 1 - y) * stride;
                Color c = Quadrant(bits, q);
                if (bits <= 8)
                    file[at + x * bits / 8] |= (byte)((bits == 1 ? q / 3 ^ 1 : q) << 8 - bits - x * bits % 8);
                else
                    BitConverter.GetBytes((uint)new[] { c.R, c.G, c.B, c.A }.Zip(channels, (v, mask) => v > 0 ? (long)mask : 0).Sum())
                        .Take(bits / 8).ToArray().CopyTo(file, at + x * bits / 8);
            }
        string path = Path.Combine(folder, $"{size}-{bits}-{masks?.Length}-{topDown}.bmp");
        File.WriteAllBytes(path, file);
        return path;
    }

    protected static void AssertQuadrants(Viewer viewer, int bits)
    {
        ImagePanel panel = viewer.Get<ImagePanel>("imagePanel");
        int w = panel.GetShownWidth(), h = panel.GetShownHeight(), x = (panel.ClientSize.Width - w) / 2, y = (panel.ClientSize.Height - h) / 2;
        using Bitmap shot = viewer.Shot();
        Assert.Equal(Enumerable.Range(0, 4).Select(q => Quadrant(bits, q).ToArgb()),
            Enumerable.Range(0, 4).Select(q => shot.GetPixel(x + w * (1 + q % 2 * 2) / 4, y + h * (1 + q / 2 * 2) / 4).ToArgb()));
    }
}

public class BitmapTests : BitmapFolder
{
    private static readonly string[] fields = { "headerType", "width", "height", "planes", "bitCount", "compression", "imageSize", "colorSpace", "profileOffset", "profileSize" };

    [Fact]
    public void OpensV5BitmapWithProfileFromCommandLine()
    {
        byte[] profile = File.ReadAllBytes(App.Widgets.ColorProfile.GetSrgbProfileName());
        string path = Write(124, 24, profile: profile);
        Viewer.Run(new[] { path }, viewer =>
        {
            viewer.Key(Keys.I);
            Assert.False(viewer.Get<SplitContainer>("splitContainer").Panel2Collapsed);
            Assert.Equal(new[] { "BITMAPV5HEADER", "33", "20", "1", "24", "BI_RGB", "2000", "PROFILE_EMBEDDED", "2124", profile.Length.ToString() },
                fields.Select(field => viewer.Get<TextBox>(field + "TextBox").Text));
            Assert.Matches(@"\r\n-- Information \d{4}-\d\d-\d\d \d\d:\d\d:\d\d -+\r\n124-24--False\.bmp loaded by the built-in loader in \d+ ms\r\n", viewer.Log);
            Assert.StartsWith("124-24--False.bmp (1/1) - sRGB", viewer.Form.Text);
            AssertQuadrants(viewer, 24);
        });
    }

    // Each DIB layout right side up in its colours (without colour management: the loader and SetDIBits alone).
    [Theory]
    [InlineData(40, 1, null, false)]
    [InlineData(40, 4, null, false)]
    [InlineData(40, 8, null, true)]
    [InlineData(40, 16, null, false)]
    [InlineData(40, 16, new uint[] { 0xF800, 0x7E0, 0x1F }, false)]
    [InlineData(40, 24, null, true)]
    [InlineData(40, 32, null, false)]
    [InlineData(40, 32, new uint[] { 0xFF, 0xFF00, 0xFF0000 }, true)]
    [InlineData(108, 16, new uint[] { 0xF800, 0x7E0, 0x1F }, false)]
    [InlineData(124, 32, new uint[] { 0xFF0000, 0xFF00, 0xFF, 0xFF000000 }, false)]
    public void DrawsEachLayout(int size, int bits, uint[] masks, bool topDown) =>
        Viewer.Run(new[] { "-colormanagement-", Write(size, bits, masks, topDown) }, viewer => AssertQuadrants(viewer, bits));

    // RLE8 or RLE4 written by hand: each line an absolute run of 5 (padded to 16 bits) and encoded runs; on the
    // bottom line a delta skips 5 pixels of the right half, which stay black; end of bitmap last.
    [Theory]
    [InlineData(8, true)]
    [InlineData(4, false)]
    public void DrawsRunLengthEncodedBitmap(int bits, bool colorManagement)
    {
        const int width = 33, height = 20;
        var data = new System.Collections.Generic.List<byte>();
        for (int y = height - 1; y >= 0; y--)
        {
            int q = y < height / 2 ? 0 : 2;
            byte Index(int i) => (byte)(bits == 8 ? i : i * 17);
            data.AddRange(new byte[] { 0, 5 }.Concat(bits == 8 ? Enumerable.Repeat((byte)q, 5) : new[] { Index(q), Index(q), (byte)(q << 4) }).Concat(new byte[] { 0, 11, Index(q) }));
            data.AddRange(y == height - 1 ? new byte[] { 0, 2, 5, 0, 12, Index(q + 1), 0, 0 } : new byte[] { 17, Index(q + 1), 0, 0 });
        }
        data[data.Count - 1] = 1;
        string path = Path.Combine(folder, $"rle{bits}.bmp");
        using (BinaryWriter writer = new(File.Create(path)))
        {
            writer.Write((ushort)0x4D42);
            foreach (int value in new[] { 70 + data.Count, 0, 70, 40, width, height, 1 | bits << 16, bits == 8 ? 1 : 2, data.Count, 2835, 2835, 4, 0 }
                .Concat(Enumerable.Range(0, 4).Select(q => Quadrant(bits, q).ToArgb() & 0xFFFFFF)))
                writer.Write(value);
            writer.Write(data.ToArray());
        }
        Viewer.Run(new[] { colorManagement ? "-colormanagement+" : "-colormanagement-", path }, viewer =>
        {
            Assert.Equal(bits == 8 ? "BI_RLE8" : "BI_RLE4", viewer.Get<TextBox>("compressionTextBox").Text);
            AssertQuadrants(viewer, bits);
            ImagePanel panel = viewer.Get<ImagePanel>("imagePanel");
            int w = panel.GetShownWidth(), h = panel.GetShownHeight();
            using Bitmap shot = viewer.Shot();
            Assert.Equal(new[] { Color.Black.ToArgb(), Quadrant(bits, 3).ToArgb() }, new[] { 37, 45 }.Select(x =>
                shot.GetPixel((panel.ClientSize.Width - w) / 2 + w * x / 66, (panel.ClientSize.Height - h) / 2 + h * 39 / 40).ToArgb()));
        });
    }

    // A header that places the bits, the colour table or the embedded profile past the end of the file is refused.
    [Theory]
    [InlineData(10, 124)] // bfOffBits: 124 bytes before the end
    [InlineData(46, 256)] // biClrUsed: 256 colours
    [InlineData(130, 0)] // bV5ProfileSize: the file's length
    public void RefusesBitmapWhosePartsLiePastItsEnd(int at, int value)
    {
        string path = Write(at == 46 ? 40 : 124, at == 46 ? 8 : 24, profile: at == 130 ? File.ReadAllBytes(App.Widgets.ColorProfile.GetSrgbProfileName()) : null);
        byte[] file = File.ReadAllBytes(path);
        BitConverter.GetBytes(at == 46 ? value : file.Length - value).CopyTo(file, at);
        File.WriteAllBytes(path, file);
        Viewer.Run(new[] { path }, viewer =>
        {
            Assert.Contains(Path.GetFileName(path) + " is not a supported image.", viewer.Log);
            Assert.Null(viewer.Get<App.Widgets.DibImage>("currentImage"));
        });
    }

    [Fact]
    public void FileThatIsNotAnImageLeavesViewerRunning()
    {
        string text = Path.Combine(folder, "text.bmp");
        File.WriteAllText(text, "not a picture\n");
        Viewer.Run(new[] { text }, viewer =>
        {
            Assert.True(viewer.Form.Visible);
            Assert.StartsWith("Hashing ", viewer.Form.Text);
            viewer.Call("OpenFiles", new object[] { new[] { Write(40, 24) } });
            Assert.True(viewer.Until(() => viewer.Log.Contains("40-24--False.bmp loaded by")));
            AssertQuadrants(viewer, 24);
        });
    }
}
