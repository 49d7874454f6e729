using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Shell;
using Microsoft.Win32;
using Xunit;

namespace Hashing.Tests;

/// <summary>
/// Command-line options and their round trip through the settings string, saved settings, reload,
/// the jump list and a second window.
/// </summary>
public class SettingsTests
{
    // A line a setting, its values apart: the option BuildSettingsString gives for the value (none for dark mode off), then the others that set it.
    private const string Options = @"-colormanagement+,-colormanagement,-ColorManagement+ -colormanagement-,-nocolormanagement
-alternatecmm+,-alternatecmm -alternatecmm-
-bestquality+,-bestquality -bestquality-
-fasttranslate+,-fasttranslate -fasttranslate-
-multithreaded+,-multithreaded -multithreaded-
-customprinterprofile+,-customprinterprofile -customprinterprofile-
-printunmanaged+,-printunmanaged -printunmanaged-,-printsystemmanagedonly+
-printsystemmanagedonly+,-printsystemmanagedonly -printsystemmanagedonly-,-printunmanaged+
-controls+,-controls,-showcontrols -controls-,-hidecontrols
-toolbar+,-toolbar,-showtoolbar -toolbar-,-hidetoolbar
-infopanel+,-infopanel,-showinfopanel -infopanel-,-hideinfopanel
-slider+,-slider,-showslider -slider-,-hideslider
-sliderforfolders+ -sliderforfolders-
-fullscreen+ -fullscreen-
-actualsize+,-actualsize -actualsize-
-fitonload+,-fitonload -fitonload-
-fitonzoom+,-fitonzoom -fitonzoom-
-readasstream+ -readasstream-
-filtersupported+ -filtersupported-
-reversenavigation+ -reversenavigation-
-topmost+ -topmost-
-darkmode+,-darkmode -darkmodesystem,-darkmodeauto ,-darkmode-,-lightmode
-backdropauto,-backdropdefault -backdropnone,-backdrop-,-nobackdrop -backdropmica,-mica -backdroptabbed,-tabbedmica";

    [Fact]
    public void CommandLineSetsEveryOptionAndTheCaptionAndOpensTheRest()
    {
        string folder = Folder(), settings = null;
        Viewer.Run(new[] { "-caption", "Cap", "-HIDEINFOPANEL", "-nosuchoption", Picture(folder, "a.bmp"), Picture(folder, "b.bmp") }, viewer =>
        {
            Assert.True(viewer.Loaded());
            // The caption leads the title and the first of the two files is shown. An unknown
            // option stops neither.
            Assert.StartsWith("Cap - a.bmp (1/2)", viewer.Form.Text);
            // Options match regardless of case, so -HIDEINFOPANEL still collapses the info panel.
            Assert.True(viewer.Get<SplitContainer>("splitContainer").Panel2Collapsed);
            // With false as the second argument, -caption and -paste leave the caption and the
            // paste-on-start flag as they were.
            viewer.Call("ApplyOptions", new[] { "-caption", "Saved", "-paste" }, false);
            Assert.False(viewer.Form.PasteOnStart || viewer.Form.Caption != "Cap");
            // Each line is split at spaces into values, and each value at commas into its
            // spellings.
            foreach (string[] values in Options.Split('\n').Select(line => line.Trim().Split(' ')))
                foreach (string value in values)
                    foreach (string option in value.Split(',').Where(option => option != ""))
                    {
                        // The first spelling of the next value on the line, wrapping round, is
                        // applied first, so every spelling has to change the state. For
                        // -showtoolbar that spelling is -toolbar-.
                        string other = values[(Array.IndexOf(values, value) + 1) % values.Length].Split(',').First(o => o != "");
                        Assert.Empty((string[])viewer.Call("ApplyOptions", new[] { other, option }, true));
                        settings = (string)viewer.Call("BuildSettingsString");
                        // Only this value's first spelling may appear, followed by a space or the
                        // end. Values that start with a comma have no spelling and are skipped.
                        // After -toolbar- and then -showtoolbar, -toolbar+ is present and
                        // -toolbar- is not.
                        Assert.True(values.All(each => each[0] == ',' || $"{settings} ".Contains(each.Split(',')[0] + " ") == (each == value)), option);
                    }
        });
        // The last settings string, read back as a command line, must build the same string again.
        Viewer.Run(MainForm.CommandLineToArgs(settings), viewer => Assert.Equal(settings, viewer.Call("BuildSettingsString")));
    }

    [Fact]
    public void SaveAndClearSettingsKeepThemInTheUserEnvironment() => Viewer.Run(new[] { "-darkmode+" }, viewer =>
    {
        object before = Saved(null);
        viewer.Get<ToolStripMenuItem>("saveSettingsMenuItem").PerformClick();
        Assert.Equal(viewer.Call("BuildSettingsString"), Saved(null));
        // A second clear, with nothing saved, must also leave no value.
        for (int i = 0; i < 2; i++)
        {
            viewer.Get<ToolStripMenuItem>("clearSettingsMenuItem").PerformClick();
            Assert.Null(Saved(null));
        }
        // When nothing was saved before, this call only reads, so the value stays cleared.
        Saved(before);
    });

    [Fact]
    public void PasteOptionOpensTheClipboardInsteadOfTheFiles()
    {
        string folder = Folder();
        Viewer.OnUiThread(() => Clipboard.SetDataObject(new DataObject("PNG", new MemoryStream(File.ReadAllBytes(Picture(folder, "c.png", ImageFormat.Png)))), true));
        // With -paste the clipboard picture is opened and the file argument is not.
        Viewer.Run(new[] { "-paste", Picture(folder, "a.bmp") }, viewer => Assert.True(viewer.Loaded() && viewer.Form.Text.StartsWith("Binary (1/1)")));
    }

    [Fact]
    public void ReloadReadsThePictureAgain()
    {
        string folder = Folder();
        Viewer.Run(new[] { Picture(folder, "r.bmp") }, viewer =>
        {
            foreach (var (key, color) in new[] { (Keys.F5, Color.Lime), (Keys.Control | Keys.R, Color.Blue) })
            {
                // The file is rewritten in a new colour before each key, so the centre pixel shows
                // that it was read again.
                Picture(folder, "r.bmp", ImageFormat.Bmp, color);
                viewer.Key(key);
                Assert.True(viewer.Loaded());
                using Bitmap shot = viewer.Shot();
                Assert.Equal(color.ToArgb(), shot.GetPixel(shot.Width / 2, shot.Height / 2).ToArgb());
            }
        });
    }

    [Fact]
    public void RecentSourcesAndTheLastImageReachTheJumpList()
    {
        string folder = Folder(), file = Picture(folder, "j.png", ImageFormat.Png);
        // Port 0 lets the system pick a free port; the listener is stopped so that HttpListener
        // can take it.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        using HttpListener server = new() { Prefixes = { url } };
        server.Start();
        // Only one request is answered, since only the URL source downloads.
        server.BeginGetContext(request =>
        {
            using HttpListenerResponse response = server.EndGetContext(request).Response;
            response.ContentType = "image/png";
            response.OutputStream.Write(File.ReadAllBytes(file), 0, (int)new FileInfo(file).Length);
        }, null);
        Viewer.Run(new string[0], viewer =>
        {
            // A URL, a folder and a file. Each title is the last part of the source, and each
            // argument is the quoted source.
            foreach (var (source, title) in new[] { (url + "w.png", "w.png"), (folder, Path.GetFileName(folder)), (file, "j.png") })
            {
                viewer.Call("OpenFiles", (object)new[] { source });
                Assert.True(viewer.Loaded());
                JumpTask task = (JumpTask)JumpItems("recent").Last();
                Assert.Equal((title, $"\"{source}\""), (task.Title, task.Arguments));
            }
        });
        // These are read after the viewer has closed. The first task reopens the last image shown;
        // the second passes -paste.
        var applied = JumpItems("applied").Cast<JumpTask>().ToArray();
        Assert.Equal(("Last image", $"\"{file}\"", "-paste"), (applied[0].Title, applied[0].Arguments, applied[1].Arguments));
    }

    // HASHING_OPTIONS in HKCU\Environment, opened anew (Mono's registry reads a key's values when it opens it); a value given is put back.
    // The program started as README says, under the test's X display: Ctrl+N starts a second viewer with the settings.
    [Fact]
    public void NewWindowStartsAViewerWithTheCurrentSettings()
    {
        string exe = typeof(MainForm).Assembly.Location;
        // These are the command lines of processes started from the program's assembly. A process
        // that is gone before its cmdline is read gives an empty string.
        Func<string[]> viewers = () => Directory.GetDirectories("/proc").Select(d => { try { return File.ReadAllText(d + "/cmdline"); } catch { return ""; } })
            .Where(c => c.Contains(exe)).ToArray();
        using Process first = Process.Start("mono", $"\"{exe}\" -toolbar- -topmost- \"{Picture(Folder(), "a.png", ImageFormat.Png)}\"");
        try
        {
            string window = Run("xdotool", "search --sync --name \"a.png\"").Split('\n')[0];
            Run("xdotool", $"key --window {window} ctrl+n");
            Stopwatch watch = Stopwatch.StartNew();
            while (viewers().Length < 2 && watch.ElapsedMilliseconds < 15000)
                System.Threading.Thread.Sleep(100);
            // The new window gets the options but not the file. Single also requires that exactly
            // one such process started.
            string second = viewers().Single(c => !c.Contains("a.png"));
            // cmdline separates arguments with NUL bytes, so each option is matched as a whole
            // argument.
            Assert.Contains("\0-toolbar-\0", second);
            Assert.Contains("\0-topmost-\0", second);
        }
        finally
        {
            // Ends both viewers; disposing first does not stop the one that Ctrl+N started.
            Run("pkill", $"-f \"{exe}\"");
        }
    }

    private static string Run(string file, string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
        // Output is read to the end before waiting, so a full pipe cannot block the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(15000);
        return output;
    }

    private static object Saved(object value)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey("Environment", true);
        if (value != null)
            key.SetValue("HASHING_OPTIONS", value);
        return key.GetValue("HASHING_OPTIONS");
    }

    private static List<JumpItem> JumpItems(string list) => (List<JumpItem>)typeof(JumpList).GetField(list, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    private static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>
    /// A 32 x 24 picture of one colour, red and BMP unless given otherwise. Writing a name again
    /// replaces the file, which the reload test relies on.
    /// </summary>
    private static string Picture(string folder, string name, ImageFormat format = null, Color? color = null)
    {
        using Bitmap bitmap = new(32, 24);
        using (Graphics g = Graphics.FromImage(bitmap))
            g.Clear(color ?? Color.Red);
        bitmap.Save(Path.Combine(folder, name), format ?? ImageFormat.Bmp);
        return Path.Combine(folder, name);
    }
}
