/*
 * A Windows Forms image viewer window that loads bitmaps from files, folders, web addresses, drag
 * and drop or the clipboard, decodes them on a background task and shows them with optional ICC
 * color management and soft proofing. LoadImage walks a MediaItem list until one entry decodes,
 * then on the UI thread stores the DibImage, fills the header table and calls RenderBitmaps, which
 * keeps two cached GDI bitmaps: slot 0 with plain pixels and slot 1 converted by ConvertBitmap
 * into the monitor profile. UpdatePanelBitmap picks one of the two slots for the ImagePanel, and
 * the OnImageChanged handler then swaps in the new MediaItem and refreshes the title, slider and
 * jump list. Options come first from a saved string and then from the command line through
 * ApplyOptions, and BuildSettingsString turns the current state back into tokens for the registry
 * or a new process. Printing reuses ConvertBitmap with the printer profile and falls back to the
 * slot 0 bitmap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Shell;
using Microsoft.Win32;
using App.Widgets;

namespace Hashing;

/// <summary>
/// Main form of the program that provides feature to view image.
/// </summary>
public class MainForm : ViewerFormBase, IViewerHost
{
    /// <summary>
    /// Window message ids tested in WndProc: WM_MOVE and WM_SIZE trigger a check of the monitor's
    /// display profile, WM_DPICHANGED rescales the splitter, and WM_SETTINGCHANGE can reapply the
    /// theme.
    /// </summary>
    private const uint WM_MOVE = 3u;
    private const uint WM_SIZE = 5u;
    private const uint WM_DPICHANGED = 736u;
    private const uint WM_SETTINGCHANGE = 26u;
    /// <summary>
    /// Bit flags for ColorMatchSetup.Flags in ColorSetup_Click. Each is a distinct power of two, so
    /// they are combined with OR before the dialog opens and tested with AND after it closes.
    /// </summary>
    private const uint CMS_DISABLEICM = 1u;
    private const uint CMS_ENABLEPROOFING = 2u;
    private const uint CMS_SETRENDERINTENT = 4u;
    private const uint CMS_SETPROOFINTENT = 8u;
    private const uint CMS_SETMONITORPROFILE = 16u;
    private const uint CMS_SETPRINTERPROFILE = 32u;
    private const uint CMS_SETTARGETPROFILE = 64u;
    private const uint CMS_USEHOOK = 128u;
    private const uint CMS_USEAPPLYCALLBACK = 256u;
    private const uint CMS_USEDESCRIPTION = 512u;
    private const uint CMS_DISABLEINTENT = 1024u;
    private const uint CMS_DISABLERENDERINTENT = 2048u;
    /// <summary>
    /// Index passed to GetDeviceCaps in QueryPrinterColorManagement; any nonzero result counts
    /// there as the printer supporting color management.
    /// </summary>
    private const int COLORMGMTCAPS = 121;

    /// <summary>
    /// Splits pasted Unicode text into one path per line in PasteFromClipboard. The split uses
    /// StringSplitOptions.None, so blank lines become empty entries that are passed on with the
    /// others.
    /// </summary>
    private static readonly string[] lineSeparators = new string[] { a.Literals.bju(), a.Literals.bjt(), a.Literals.bpe() };

    /// <summary>
    /// Jump list entry added after the per-image task in Form_Closed. Its Arguments literal is one
    /// of the two tokens ApplyOptions maps to PasteOnStart, so starting the program from this entry
    /// opens the clipboard content.
    /// </summary>
    public static readonly JumpTask jumpTaskTemplate = new()
    {
        Title = a.Literals.bpf(), Description = a.Literals.bpg(),
        Arguments = a.Literals.bea()
    };

    /// <summary>
    /// Mode last applied by ApplyDarkMode. It is null until the first call, so that call always
    /// runs the full switch, even when light mode is requested.
    /// </summary>
    private bool? appliedDarkMode;
    /// <summary>
    /// Lower-cased extensions read from a user environment variable and split on ';', with empty
    /// entries dropped. They are passed to every MediaItem.LoadAsync call and stay null when the
    /// variable is unset.
    /// </summary>
    private string[] deniedExtensions;
    private bool pasteOnStart;
    /// <summary>
    /// Requested theme: false for light, true for dark, null to follow the system. It is set by
    /// options and the theme menu, and ApplyDarkMode resolves null through the registry.
    /// </summary>
    private bool? darkMode = false;
    /// <summary>
    /// -1 is not one of the backdrop values this form sets, so it marks "never set". ApplyOptions
    /// turns it into None on the first run, and because None differs from -1 the setter is then
    /// called once.
    /// </summary>
    private DwmHelper.BackdropType backdrop = (DwmHelper.BackdropType)(-1);
    /// <summary>
    /// Extensions the decoder plugins support, read once here. ReloadPlaylist reads them again
    /// whenever the list is reloaded with filtering on.
    /// </summary>
    private string[] supportedFormats = DibImage.GetSupportedFormats(DibImage.GetPluginDirectory());
    private DibImage currentImage;
    private MediaItem currentMedia;
    /// <summary>
    /// Undecoded bytes of the current image. LoadImage keeps them only for memory or remote
    /// sources; SaveRawData writes them, and the Save As item is enabled only while this field is
    /// non-null.
    /// </summary>
    private byte[] rawData;
    /// <summary>
    /// Unmanaged buffer of width*height*4 bytes that ConvertBitmap fills with converted 32-bit
    /// pixels. LoadImage allocates it only for images of 16 bits per pixel or more. Each release
    /// pairs FreeCoTaskMem with RemoveMemoryPressure, using the size read back with LocalSize.
    /// </summary>
    private IntPtr convertBuffer = IntPtr.Zero;
    /// <summary>
    /// Whether the slot 0 bitmap was built from premultiplied alpha. RenderBitmaps can clear it
    /// when the image's transparency is negligible, and UpdatePanelBitmap passes it on to the
    /// panel.
    /// </summary>
    private bool hasAlpha;
    private PrintDialogDocument printDocument = new();
    /// <summary>
    /// Set by QueryPrinterColorManagement. The first flag makes the soft-proof box available; the
    /// second is required by the print path when the "system managed only" option is on.
    /// </summary>
    private bool printerIcmEnabled, printerIcmBySystem;
    /// <summary>
    /// True after the color setup dialog returns with proofing enabled. targetProfilePath is then
    /// the proof profile and proofIntent its intent; otherwise the printer profile is used for
    /// proofing.
    /// </summary>
    private bool proofingEnabled;
    private string targetProfilePath = a.Literals.bbe();
    private string proofProfileDescription;
    private string printerProfile;
    private RenderIntent displayIntent = RenderIntent.RelativeColorimetric;
    private RenderIntent proofIntent;
    private RenderIntent printerIntent = RenderIntent.RelativeColorimetric;
    /// <summary>
    /// Profile name of the monitor the window was last found on, updated in WndProc. ConvertBitmap
    /// uses it as the target profile for screen output.
    /// </summary>
    private string monitorProfile;
    /// <summary>
    /// These three values are saved when full screen starts and restored when it ends, in
    /// FullScreen_CheckedChanged.
    /// </summary>
    private FormWindowState savedWindowState;
    private DwmHelper.BackdropType savedBackdrop;
    private Rectangle savedBounds;
    /// <summary>
    /// Jump task built by PrepareRecentTask right after a load starts. OnImageChanged adds it to
    /// the recent category and clears it, so only loads that reach a decoded image are recorded.
    /// </summary>
    private JumpTask recentTask;
    /// <summary>
    /// Sized to the processor count in the constructor. It bounds the parallel loops in
    /// PremultiplyAlpha and ConvertBitmap and sets the number of row bands.
    /// </summary>
    private ParallelOptions parallelOptions = new();
    private bool busy;
    private string caption;
    /// <summary>
    /// These two delegates are kept in fields so the same instances can be removed from the old
    /// MediaItem when it is replaced or the form closes.
    /// </summary>
    private EventHandler<MediaItem.PositionChangedEventArgs> positionChangedHandler;
    private EventHandler<MediaItem.LoadCompletedEventArgs> loadCompletedHandler;
    /// <summary>
    /// Two GDI bitmap handles: index 0 holds the unconverted display bitmap, index 1 the
    /// color-managed one. bitmapSizes records the size each was created at, so RenderBitmaps can
    /// reuse a handle whose size still matches.
    /// </summary>
    private IntPtr[] bitmaps = new IntPtr[] { IntPtr.Zero, IntPtr.Zero };
    private Size[] bitmapSizes = new Size[] { Size.Empty, Size.Empty };
    private bool colorManaged;
    /// <summary>
    /// Three switches from the conversion submenu and options. In ConvertBitmap, [0] and [1] choose
    /// bits of the transform flags, and [2] allows splitting the conversion of tall images across
    /// threads.
    /// </summary>
    private bool[] conversionOptions = new bool[] { true, false, true };
    /// <summary>
    /// Used in Log to normalise line endings of each message before it is inserted into the log
    /// box.
    /// </summary>
    private Regex lineEndingRegex = new(a.Literals.bih(), RegexOptions.Compiled | RegexOptions.Singleline);

    private System.ComponentModel.IContainer components;
    private ContextMenuStrip contextMenu;
    private ToolStripMenuItem previousMenuItem;
    private ToolStripMenuItem nextMenuItem;
    private ToolStripMenuItem reverseNavigationMenuItem;
    private ToolStripSeparator separator1;
    private ToolStripMenuItem fullScreenMenuItem;
    private ToolStripMenuItem topMostMenuItem;
    private ToolStripMenuItem colorManagementMenuItem;
    private ToolStripMenuItem showControlsMenuItem;
    private ToolStripMenuItem toolbarMenuItem;
    private ToolStripMenuItem infoPanelMenuItem;
    private ToolStripMenuItem readAsStreamMenuItem;
    private ToolStripMenuItem filterSupportedMenuItem;
    private ToolStripSeparator separator4;
    private ToolStripMenuItem exitMenuItem;
    private ToolStripSeparator separator2;
    private ToolStripMenuItem saveAsMenuItem;
    private ToolStripMenuItem pageSetupMenuItem;
    private ToolStripMenuItem printMenuItem;
    private ToolStripMenuItem actualScaleMenuItem;
    private ToolStripMenuItem fitScaleMenuItem;
    private ToolStripMenuItem fillScaleMenuItem;
    private ToolStripMenuItem colorSetupMenuItem;
    private FlowLayoutPanel toolbarPanel;
    private Button previousButton;
    private Button nextButton;
    private CheckBox colorManagementCheckBox;
    private CheckBox alternateCmmCheckBox;
    private CheckBox softProofCheckBox;
    private TableLayoutPanel infoTable;
    private Label profileSizeLabel;
    private Label profileOffsetLabel;
    private Label colorSpaceLabel;
    private Label headerTypeLabel;
    private Label widthLabel;
    private TextBox headerTypeTextBox;
    private TextBox widthTextBox;
    private Label heightLabel;
    private Label planesLabel;
    private Label bitCountLabel;
    private Label compressionLabel;
    private Label imageSizeLabel;
    private TextBox heightTextBox;
    private TextBox planesTextBox;
    private TextBox bitCountTextBox;
    private TextBox compressionTextBox;
    private TextBox imageSizeTextBox;
    private TextBox colorSpaceTextBox;
    private TextBox profileOffsetTextBox;
    private TextBox profileSizeTextBox;
    private TextBox logTextBox;
    private ImagePanel imagePanel;
    private SplitContainer splitContainer;
    private ErrorProvider errorProvider;
    private ValueSlider positionSlider;
    private ToolTip toolTip;
    private ToolStripMenuItem showSliderMenuItem;
    private ToolStripMenuItem sliderForFoldersMenuItem;
    private ToolStripMenuItem settingsMenuItem;
    private ToolStripMenuItem saveSettingsMenuItem;
    private ToolStripMenuItem clearSettingsMenuItem;
    private ToolStripSeparator separator3;
    private ToolStripMenuItem copyMenuItem;
    private ToolStripMenuItem pasteMenuItem;
    private ToolStripMenuItem newWindowMenuItem;
    private ToolStripSeparator separator0;
    private ToolStripMenuItem printerProfileMenuItem;
    private ToolStripMenuItem customPrinterProfileMenuItem;
    private ToolStripMenuItem printUnmanagedMenuItem;
    private ToolStripMenuItem printSystemManagedOnlyMenuItem;
    private ToolStripSeparator separator5;
    private ToolStripMenuItem actualSizeMenuItem;
    private ToolStripMenuItem fitWindowMenuItem;
    private ToolStripMenuItem fitWindowOnLoadMenuItem;
    private ToolStripMenuItem fitWindowOnZoomMenuItem;

    /// <summary>
    /// Raised after a new image has been decoded and shown.
    /// </summary>
    public event EventHandler<ImageChangedEventArgs> ImageChanged;

    /// <summary>
    /// Returns one memory block holding the argument pointers and strings. CommandLineToArgs
    /// releases it, and SetLastError lets a failure surface as a Win32Exception.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string args, out int argc);

    /// <summary>
    /// <c>MonitorFromWindow</c> function of Windows APIs.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow([In] IntPtr hWnd,
                                                   [In] MonitorFlags dwFlags);
    /// <summary>
    /// Queried with COLORMGMTCAPS on a printer information context in QueryPrinterColorManagement.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

    /// <summary>
    /// Whether the window is in its plain layout: normal state, no slider, no info panel.
    /// </summary>
    public bool IsPlainLayout() => WindowState == FormWindowState.Normal &&
                                  !positionSlider.Visible && splitContainer.Panel2Collapsed;

    /// <summary>
    /// True only when the key exists and the value is 0. A missing value reads as the default 1,
    /// which means light, and a missing key also gives false.
    /// </summary>
    private static bool IsSystemDarkMode()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(a.Literals.bpt()))
            return key != null && (int)key.GetValue(a.Literals.bpu(), 1) == 0;
    }

    /// <summary>
    /// Switches the window to dark or light mode; null follows the system.
    /// </summary>
    private void ApplyDarkMode(bool? dark)
    {
        // Resolves "follow system" to a concrete bool, so the comparison with appliedDarkMode
        // below works for all three requested values.
        var setMode = dark ?? IsSystemDarkMode();
        // Returns early when the mode is already in effect, so repeated WM_SETTINGCHANGE messages
        // don't recolour every control again.
        if (appliedDarkMode != setMode)
        {
            // The window is made fully transparent while controls are recoloured, so no
            // half-themed state is painted; the old opacity is restored once recolouring is done.
            var oldOpacity = Opacity;
            Opacity = 0;
            // Light mode goes through AllowDark and a colour-policy refresh before ForceLight,
            // while dark mode sets ForceDark directly.
            if (!setMode)
            {
                VisualStyleHelper.ApplyPreferredAppMode(VisualStyleHelper.PreferredAppMode.AllowDark);
                VisualStyleHelper.RefreshColorPolicy();
                VisualStyleHelper.ApplyPreferredAppMode(VisualStyleHelper.PreferredAppMode.ForceLight);
            }
            else
                VisualStyleHelper.ApplyPreferredAppMode(VisualStyleHelper.PreferredAppMode.ForceDark);
            // Window-level switch, then a policy refresh, then the DWM attribute that colours the
            // title bar; all three take the same setMode value.
            VisualStyleHelper.EnableDarkModeForWindow(Handle, setMode);
            VisualStyleHelper.RefreshColorPolicy();
            DwmHelper.SetImmersiveDarkMode(Handle, setMode);
            // The lambda is first declared as null so it can call itself through the captured
            // variable when it recurses into child controls.
            Action<bool, Control> setRecursively = null;
            setRecursively = (useDark, control) =>
            {
                // Each control handle gets a theme name chosen by the mode before its
                // type-specific colours are set.
                VisualStyleHelper.ApplyWindowTheme(control.Handle, useDark ? a.Literals.bps()
                        : a.Literals.bpr(),
                        null);
                if (useDark)
                    switch (control)
                    {
                        case Button button:
                            button.FlatStyle = FlatStyle.Flat;
                            // The border width follows DPI with a floor of 1: 96 DPI gives 1, 144
                            // DPI gives (int)1.5 = 1, and 192 DPI gives 2.
                            button.FlatAppearance.BorderSize = Math.Max((int)(GetDpi().Width / 96f), 1);
                            button.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 80);
                            button.BackColor = Color.FromArgb(58, 58, 58);
                            break;
                        case TextBox:
                            control.BackColor = Color.FromArgb(32, 32, 32);
                            control.ForeColor = Color.White;
                            break;
                        case ImagePanel: control.BackColor = Color.FromArgb(32, 32, 32); break;
                        // Matches the form itself, because the recursion starts at this.
                        case MainForm: control.BackColor = DarkColorTable.Background; control.ForeColor = Color.White; break;
                    }
                else
                    switch (control)
                    {
                        case Button button:
                            button.FlatStyle = FlatStyle.Standard;
                            button.UseVisualStyleBackColor = true;
                            break;
                        case TextBox:
                            control.BackColor = SystemColors.Window;
                            control.ForeColor = SystemColors.WindowText;
                            break;
                        case ImagePanel: control.BackColor = SystemColors.AppWorkspace; break;
                        case MainForm: control.BackColor = SystemColors.Control; control.ForeColor = SystemColors.ControlText; break;
                    }
                // Only children in Controls are reached. The context menu is drawn by the renderer
                // installed in InitializeDarkModeMenu, and that renderer's colour table reads the
                // static flag set next.
                foreach (Control c in control.Controls)
                    setRecursively(useDark, c);
            };
            setRecursively(setMode, this);
            DarkColorTable.DarkMode = setMode;
            Refresh();
            Opacity = oldOpacity;
            // Recorded only after every step has run, so a later call with the same mode is
            // skipped.
            appliedDarkMode = setMode;
        }
    }

    /// <summary>
    /// Builds the theme submenu only on Windows 10 RS5 or later. On older systems it returns before
    /// ApplyDarkMode, so a dark option parsed from arguments has no visible effect there.
    /// </summary>
    private void InitializeDarkModeMenu()
    {
        if (!VisualStyleHelper.IsWindows10Rs5OrLater)
            return;
        // Runs after ParseArguments in the constructor, so the theme applied here is the one
        // chosen by options.
        ApplyDarkMode(darkMode);
        // Determine the mode of ToolStripMenuItem should have
        ToolStripManager.Renderer = new DarkToolStripRenderer(new DarkColorTable());
        // Each item's Tag holds the bool? it stands for, and Checked reflects the current
        // darkMode, so exactly one item starts checked.
        ToolStripMenuItem[] modeItems = new ToolStripMenuItem[3] {
            new(a.Literals.bdk()) { Checked = darkMode == false, Tag = false },
            new(a.Literals.bdl()) { Checked = darkMode == true, Tag = true },
            new(a.Literals.bdm()) { Checked = null == darkMode, Tag = null }
        };
        foreach (ToolStripMenuItem item in modeItems)
            item.Click += (sender, e) =>
            {
                var clicked = sender as ToolStripMenuItem;
                // The items aren't CheckOnClick, so Checked changes only through the loop below.
                // They act as a radio group, and clicking the checked item does nothing.
                if (!clicked.Checked)
                {
                    // A boxed bool unboxes to true or false; a null Tag gives null, which means
                    // follow the system.
                    var modeTag = clicked.Tag as bool?;
                    foreach (var modeItem in modeItems)
                        modeItem.Checked = modeItem == clicked;
                    ApplyDarkMode(modeTag);
                    // Stored after applying, so BuildSettingsString saves the mode now on screen.
                    darkMode = modeTag;
                }
            };
        ToolStripMenuItem darkModeMenuItem = new(a.Literals.bdn(), null, modeItems);
        // Backdrop choices are added only on Windows 11 or later, after a separator, in the same
        // submenu.
        if (VisualStyleHelper.IsWindows11OrLater)
        {
            ToolStripMenuItem[] backdropItems = new ToolStripMenuItem[4] {
                new(a.Literals.bdo()) { Checked = backdrop == DwmHelper.BackdropType.Auto,    Tag = DwmHelper.BackdropType.Auto },
                new(a.Literals.bdp()) { Checked = backdrop == DwmHelper.BackdropType.None,       Tag = DwmHelper.BackdropType.None },
                new(a.Literals.bdq()) { Checked = backdrop == DwmHelper.BackdropType.Main,       Tag = DwmHelper.BackdropType.Main },
                new(a.Literals.bdr()) { Checked = backdrop == DwmHelper.BackdropType.Tabbed, Tag = DwmHelper.BackdropType.Tabbed }
            };
            foreach (ToolStripMenuItem item in backdropItems)
                item.Click += (sender, e) =>
                {
                    var clicked = sender as ToolStripMenuItem;
                    if (!clicked.Checked)
                    {
                        foreach (var menuItem in backdropItems)
                            menuItem.Checked = menuItem == clicked;
                        // The Backdrop setter both stores the value and calls DWM on the window
                        // handle.
                        Backdrop = (DwmHelper.BackdropType)clicked.Tag;
                    }
                };
            darkModeMenuItem.DropDownItems.Add(new ToolStripSeparator());
            darkModeMenuItem.DropDownItems.AddRange(backdropItems);
        }
        // Modify ToolStripMenuItems
        var anchor = contextMenu.Items.IndexOf(settingsMenuItem);
        // Inserted directly after the settings item. InitializeConversionMenu later inserts at
        // settings+2, which lands after this menu when it exists and one item further down when it
        // doesn't.
        contextMenu.Items.Insert(anchor + 1, darkModeMenuItem);
    }

    /// <summary>
    /// Drop effect is Copy for the three sources Form_DragDrop handles (file drops and the two
    /// named formats) and None for anything else.
    /// </summary>
    private void InitializeDragDropAndClipboard()
    {
        DragEnter += (sender, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ||
                                               e.Data.GetDataPresent(a.Literals.bph())      ||
                                               e.Data.GetFormats().Contains(a.Literals.bdt())
                                                   ? DragDropEffects.Copy
                                                   : DragDropEffects.None;
        DragDrop += Form_DragDrop;
        copyMenuItem.Click += Form_Copy;
        pasteMenuItem.Click += Form_Paste;
    }

    /// <summary>
    /// Tries three sources in priority order. The first two each have their own swallowing try, so
    /// a failure in one falls through to the next source instead of ending the drop.
    /// </summary>
    private void Form_DragDrop(object sender, DragEventArgs e)
    {
        try
        {
            if (e.Data.GetDataPresent(a.Literals.bph()))
            {
                // For the first format the text payload is read as DataFormats.Text and opened as
                // a single path.
                OpenFiles(new[] { e.Data.GetData(DataFormats.Text).ToString() });
                Activate();
                return;
            }
        }
        catch { }
        try
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                OpenFiles((string[])e.Data.GetData(DataFormats.FileDrop, false));
                Activate();
                return;
            }
        }
        catch { }
        // Last fallback: a packed bitmap delivered as a MemoryStream under the bdt format name.
        object dibstream;
        if ((dibstream = e.Data.GetData(a.Literals.bdt())) != null)
        {
            LoadFromDibStream(dibstream as MemoryStream);
            Activate();
        }
    }

    /// <summary>
    /// Opens an image from a stream holding a packed device independent bitmap.
    /// </summary>
    private void LoadFromDibStream(MemoryStream bitmap)
    {
        // The array is sized by the stream's Capacity and filled from the current position. The
        // stream is closed once its bytes are copied.
        byte[] binary = new byte[bitmap.Capacity];
        bitmap.Read(binary, 0, bitmap.Capacity);
        bitmap.Close();
        // Pinned so OpenDib receives a fixed address. The pointer stops being valid at handle.Free
        // in finally, and decode errors are logged rather than thrown.
        var handle = GCHandle.Alloc(binary, GCHandleType.Pinned);
        var ptr = handle.AddrOfPinnedObject();
        try { OpenDib(ptr); }
        catch (Exception e) { Log(e.Message, MessageKind.Error); }
        finally { handle.Free(); }
    }

    private void Form_Copy(object sender, EventArgs e) => CopyImage(true);
    /// <summary>
    /// Copies the current image's data block to the clipboard under clipboard format 17, the format
    /// the paste path treats as DIB V5. Ctrl+Alt+C passes false so the clipboard doesn't offer
    /// converted formats.
    /// </summary>
    private void CopyImage(bool autoConvert = true)
    {
        if (currentImage != null)
        {
            MemoryStream ms = new();
            try
            {
                DataObject data = new();
                byte[] bitmap = new byte[currentImage.GetDataSize()];
                Marshal.Copy(currentImage.GetDataPointer(), bitmap, 0, currentImage.GetDataSize());
                data.SetData(DataFormats.GetFormat(17).Name, autoConvert, ms);
                ms.Write(bitmap, 0, currentImage.GetDataSize());
                ms.Position = 0;
                // copy = true asks the clipboard to keep the data after this process exits.
                Clipboard.SetDataObject(data, true);
            }
            catch (Exception e) { Log(e.Message, MessageKind.Error); }
        }
    }

    private void Form_Paste(object sender, EventArgs e) => PasteFromClipboard();
    /// <summary>
    /// Checks the clipboard in a fixed order: the bds format or format 17 as raw bytes, then
    /// Unicode text as paths, then a file drop, then a bdt stream. Any exception is logged with the
    /// bdu message format.
    /// </summary>
    private void PasteFromClipboard()
    {
        try
        {
            IDataObject content = Clipboard.GetDataObject();
            content.GetFormats();
            string dataFormat;
            bool isDibV5 = false;
            // Because of short-circuit evaluation, isDibV5 becomes true only when the bds format
            // is absent and format 17 is present; dataFormat then names the format actually found.
            if (content.GetDataPresent(dataFormat = a.Literals.bds()) || (isDibV5 = content.GetDataPresent(dataFormat = DataFormats.GetFormat(17).Name, true)))
            {
                // The stream's bytes are copied into an array sized by its Capacity, and OpenBytes
                // is told whether they came from format 17.
                MemoryStream ms = content.GetData(dataFormat) as MemoryStream;
                byte[] data = new byte[ms.Capacity];
                ms.Read(data, 0, ms.Capacity);
                ms.Close();
                OpenBytes(data, isDibV5);
            }
            else if (content.GetDataPresent(dataFormat = DataFormats.UnicodeText, true))
                OpenFiles(((string)content.GetData(DataFormats.UnicodeText, true)).Split(lineSeparators, StringSplitOptions.None));
            else if (content.GetDataPresent(DataFormats.FileDrop))
                OpenFiles((string[])content.GetData(DataFormats.FileDrop, false));
            else if (content.GetDataPresent(dataFormat = a.Literals.bdt()))
                LoadFromDibStream(content.GetData(dataFormat) as MemoryStream);
        }
        catch (Exception e) { Log(string.Format(a.Literals.bdu(), e.Message), MessageKind.Error); }
    }

    /// <summary>
    /// Gets whether the clipboard content is opened at start-up.
    /// </summary>
    public bool PasteOnStart
    {
        get { return pasteOnStart; }
        private set { pasteOnStart = value; }
    }

    /// <summary>
    /// The setter calls DWM on every assignment, even with an unchanged value; ApplyOptions and the
    /// backdrop menu compare before assigning.
    /// </summary>
    private DwmHelper.BackdropType Backdrop
    {
        get { return backdrop; }
        set
        {
            backdrop = value;
            DwmHelper.SetSystemBackdropType(Handle, value);
        }
    }

    /// <summary>
    /// Splits a command line into its arguments.
    /// </summary>
    public static string[] CommandLineToArgs(string args)
    {
        // Null or empty input gives null rather than an empty array; ParseArguments checks for
        // that null before applying saved settings.
        if (string.IsNullOrEmpty(args))
            return null;
        // A zero return means failure, and the Win32Exception picks up the last error saved
        // through SetLastError.
        var argv = CommandLineToArgvW(args, out var argc);
        if (argv == IntPtr.Zero)
            throw new System.ComponentModel.Win32Exception();
        try
        {
            var result = new string[argc];
            // argv points to argc consecutive pointers, so entry i is read at byte offset
            // i*IntPtr.Size and converted from UTF-16.
            for (var i = 0; i < result.Length; ++i)
            {
                var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                result[i] = Marshal.PtrToStringUni(p);
            }
            return result;
        }
        finally
        {
            // Freed in finally, so the block is released even when reading a string throws.
            Marshal.FreeHGlobal(argv);
        }
    }

    /// <summary>
    /// Saved settings come from a user environment variable with the same name that SaveSettings
    /// writes. They are applied first with fromCommandLine false, and then the real arguments are
    /// applied on top. The returned array holds what remains after the leading options.
    /// </summary>
    private string[] ParseArguments(string[] args)
    {
        string[] settings = CommandLineToArgs(Environment.GetEnvironmentVariable(a.Literals.bdv(), EnvironmentVariableTarget.User));
        deniedExtensions = Environment.GetEnvironmentVariable(a.Literals.bdw(), EnvironmentVariableTarget.User)?.ToLower().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (settings != null)
            ApplyOptions(settings, false);
        return ApplyOptions(args, true);
    }

    /// <summary>
    /// Scans from the first argument and stops at the first one that matches neither pattern; that
    /// argument and everything after it are returned as paths. For example, with args [opt1, opt2,
    /// file, opt3], where only opt1 and opt2 match, the result is [file, opt3]. Matching tokens
    /// that aren't recognised are skipped silently.
    /// </summary>
    private string[] ApplyOptions(string[] args, bool fromCommandLine = false)
    {
        int i = 0;
        Regex optionRegex = new(a.Literals.bdx(), RegexOptions.Compiled);
        Regex caseInsensitiveRegex = new(a.Literals.bdy(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        try
        {
            DwmHelper.BackdropType newBackdrop = Backdrop != (DwmHelper.BackdropType)(-1) ? Backdrop : DwmHelper.BackdropType.None;
            bool handled = false;
            for (; i < args.Length; i++)
            {
                string arg = args[i];
                // An argument that fails the case-sensitive pattern but matches the
                // case-insensitive one is lower-cased before the token comparisons.
                if (!optionRegex.IsMatch(arg))
                {
                    if (!caseInsensitiveRegex.IsMatch(arg))
                        break;
                    arg = arg.ToLower();
                }
                // The first group handles tokens that matter only on the real command line. When
                // one of them matches, the long chain below is skipped.
                handled = true;
                if (arg == a.Literals.bdz())
                {
                    // The caption token takes the next argument as its value and skips it. If the
                    // token is last, i passes the end and Skip returns an empty array.
                    i++;
                    if (fromCommandLine && i < args.Length)
                        Caption = args[i];
                }
                else if (arg == a.Literals.bea() || arg == a.Literals.beb())
                    PasteOnStart = fromCommandLine;
                else
                    handled = false;
                if (handled)
                    continue;

                // Each pair of branches below sets or clears one setting. Most of them assign a
                // menu item's Checked, whose CheckedChanged handler, wired earlier in the
                // constructor, applies the change to the form.
                if (arg == a.Literals.bec() || arg == a.Literals.bed())
                    colorManagementMenuItem.Checked = true;
                else if (arg == a.Literals.bee() || arg == a.Literals.bef())
                    colorManagementMenuItem.Checked = false;
                else if (arg == a.Literals.beg() || arg == a.Literals.beh())
                    alternateCmmCheckBox.Checked = true;
                else if (arg == a.Literals.bei())
                    alternateCmmCheckBox.Checked = false;
                else if (arg == a.Literals.bej() || arg == a.Literals.bek())
                    conversionOptions[0] = true;
                else if (arg == a.Literals.bel())
                    conversionOptions[0] = false;
                else if (arg == a.Literals.bem() || arg == a.Literals.ben())
                    conversionOptions[1] = true;
                else if (arg == a.Literals.beo())
                    conversionOptions[1] = false;
                else if (arg == a.Literals.bep() || arg == a.Literals.beq())
                    conversionOptions[2] = true;
                else if (arg == a.Literals.ber())
                    conversionOptions[2] = false;
                else if (arg == a.Literals.bes() || arg == a.Literals.bet())
                    customPrinterProfileMenuItem.Checked = true;
                else if (arg == a.Literals.beu())
                    customPrinterProfileMenuItem.Checked = false;
                else if (arg == a.Literals.bev() || arg == a.Literals.bew())
                {
                    // The two print options exclude each other: turning one on here clears the
                    // other directly, matching what their CheckedChanged handlers do.
                    printUnmanagedMenuItem.Checked = true;
                    printSystemManagedOnlyMenuItem.Checked = false;
                }
                else if (arg == a.Literals.bex())
                    printUnmanagedMenuItem.Checked = false;
                else if (arg == a.Literals.bey() || arg == a.Literals.bez())
                {
                    printSystemManagedOnlyMenuItem.Checked = true;
                    printUnmanagedMenuItem.Checked = false;
                }
                else if (arg == a.Literals.bfa())
                    printSystemManagedOnlyMenuItem.Checked = false;
                else if (arg == a.Literals.bfb() || arg == a.Literals.bfc() || arg == a.Literals.bfd())
                    showControlsMenuItem.Checked = true;
                else if (arg == a.Literals.bfe() || arg == a.Literals.bff())
                    showControlsMenuItem.Checked = false;
                else if (arg == a.Literals.bfg() || arg == a.Literals.bfh() || arg == a.Literals.bfi())
                    toolbarMenuItem.Checked = true;
                else if (arg == a.Literals.bfj() || arg == a.Literals.bfk())
                    toolbarMenuItem.Checked = false;
                else if (arg == a.Literals.bfl() || arg == a.Literals.bfm() || arg == a.Literals.bfn())
                    infoPanelMenuItem.Checked = true;
                else if (arg == a.Literals.bfo() || arg == a.Literals.bfp())
                    infoPanelMenuItem.Checked = false;
                else if (arg == a.Literals.bfq() || arg == a.Literals.bfr() || arg == a.Literals.bfs())
                    showSliderMenuItem.Checked = true;
                else if (arg == a.Literals.bft() || arg == a.Literals.bfu())
                    showSliderMenuItem.Checked = false;
                else if (arg == a.Literals.bfv())
                    sliderForFoldersMenuItem.Checked = true;
                else if (arg == a.Literals.bfw())
                    sliderForFoldersMenuItem.Checked = false;
                else if (arg == a.Literals.bfx())
                    fullScreenMenuItem.Checked = true;
                else if (arg == a.Literals.bfy())
                    fullScreenMenuItem.Checked = false;
                else if (arg == a.Literals.bfz() || arg == a.Literals.bga())
                {
                    // The panel is set directly as well as through the menu item, so the panel
                    // state holds even if the item's Checked doesn't change.
                    imagePanel.SetActualSize(true);
                    actualSizeMenuItem.Checked = true;
                }
                else if (arg == a.Literals.bgb())
                {
                    imagePanel.SetActualSize(false);
                    actualSizeMenuItem.Checked = false;
                }
                else if (arg == a.Literals.bgc() || arg == a.Literals.bgd())
                    fitWindowOnLoadMenuItem.Checked = true;
                else if (arg == a.Literals.bge())
                    fitWindowOnLoadMenuItem.Checked = false;
                else if (arg == a.Literals.bgf() || arg == a.Literals.bgg())
                    fitWindowOnZoomMenuItem.Checked = true;
                else if (arg == a.Literals.bgh())
                    fitWindowOnZoomMenuItem.Checked = false;
                else if (arg == a.Literals.bgi())
                    readAsStreamMenuItem.Checked = true;
                else if (arg == a.Literals.bgj())
                    readAsStreamMenuItem.Checked = false;
                else if (arg == a.Literals.bgk())
                    filterSupportedMenuItem.Checked = true;
                else if (arg == a.Literals.bgl())
                    filterSupportedMenuItem.Checked = false;
                else if (arg == a.Literals.bgm())
                    reverseNavigationMenuItem.Checked = true;
                else if (arg == a.Literals.bgn())
                    reverseNavigationMenuItem.Checked = false;
                else if (arg == a.Literals.bgo())
                    topMostMenuItem.Checked = true;
                else if (arg == a.Literals.bgp())
                    topMostMenuItem.Checked = false;
                else if (arg == a.Literals.bgq() || arg == a.Literals.bgr())
                    darkMode = true;
                else if (arg == a.Literals.bgs() || arg == a.Literals.bgt())
                    darkMode = null;
                else if (arg == a.Literals.bgu() || arg == a.Literals.bgv())
                    darkMode = false;
                else if (arg == a.Literals.bgw() || arg == a.Literals.bgx())
                    newBackdrop = DwmHelper.BackdropType.Auto;
                else if (arg == a.Literals.bgy() || arg == a.Literals.bgz() || arg == a.Literals.bha())
                    newBackdrop = DwmHelper.BackdropType.None;
                else if (arg == a.Literals.bhb() || arg == a.Literals.bhc())
                    newBackdrop = DwmHelper.BackdropType.Main;
                else if (arg == a.Literals.bhd() || arg == a.Literals.bhe())
                    newBackdrop = DwmHelper.BackdropType.Tabbed;
            }
            // The backdrop is applied once, after all tokens, and only when it changed, so the
            // last backdrop token wins.
            if (Backdrop != newBackdrop)
                Backdrop = newBackdrop;
        }
        catch
        {
        }
        // Also reached after the empty catch: i is still the index where scanning stopped, so the
        // arguments left from there on are returned as paths.
        return args.Skip(i).ToArray();
    }

    /// <summary>
    /// Produces one token per option in the same order every time, each chosen from a pair of
    /// literals by the option's state, and trims the result. It is saved by SaveSettings and passed
    /// as the command line by OpenNewWindow.
    /// </summary>
    private string BuildSettingsString()
    {
        string settings = string.Format(a.Literals.bhf(), colorManagementMenuItem.Checked ? a.Literals.bhh() : a.Literals.bhg());
        settings += string.Format(a.Literals.bhi(), alternateCmmCheckBox.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhl(), conversionOptions[0] ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhm(), conversionOptions[1] ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhn(), conversionOptions[2] ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bho(), customPrinterProfileMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhp(), printUnmanagedMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhq(), printSystemManagedOnlyMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhr(), showControlsMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhs(), toolbarMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bht(), infoPanelMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhu(), showSliderMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhv(), sliderForFoldersMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhw(), fullScreenMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhx(), imagePanel.IsActualSize() ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhy(), fitWindowOnLoadMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bhz(), fitWindowOnZoomMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bia(), readAsStreamMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bib(), filterSupportedMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bic(), reverseNavigationMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        settings += string.Format(a.Literals.bid(), topMostMenuItem.Checked ? a.Literals.bhk() : a.Literals.bhj());
        // darkMode is written with one literal for true and another for null; for false, both
        // lines append the bbe literal.
        settings += darkMode == true ? a.Literals.bie() : a.Literals.bbe();
        settings += !darkMode.HasValue ? a.Literals.bif() : a.Literals.bbe();
        // The backdrop is written with the first token of the matching ApplyOptions branch, so the
        // value round-trips. The -1 "unset" value matches no case and writes nothing.
        switch (Backdrop)
        {
            case DwmHelper.BackdropType.Auto:
                settings += a.Literals.bgw();
                break;
            case DwmHelper.BackdropType.None:
                settings += a.Literals.bgy();
                break;
            case DwmHelper.BackdropType.Main:
                settings += a.Literals.bhb();
                break;
            case DwmHelper.BackdropType.Tabbed:
                settings += a.Literals.bhd();
                break;
        }
        return settings.Trim();
    }

    /// <summary>
    /// Opens the key for writing. Clearing deletes the value only when it exists; saving overwrites
    /// it with the current settings string.
    /// </summary>
    private void SaveSettings(bool clear = false)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(a.Literals.big(), true))
        {
            if (clear)
            {
                if (key.GetValue(a.Literals.bdv()) != null)
                    key.DeleteValue(a.Literals.bdv());
            }
            else
                key.SetValue(a.Literals.bdv(), BuildSettingsString(), RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Gets whether an image is being loaded.
    /// </summary>
    public bool IsBusy
    {
        // Every assignment also refreshes the navigation controls and recomputes whether printing
        // is allowed.
        get { return busy; }
        protected set
        {
            busy = value;
            UpdateNavigationButtons();
            // Printing needs an idle form, a media list with at least one item, and at least one
            // installed printer; the print and page setup items follow the result.
            bool canPrint = !value && currentMedia != null && currentMedia.GetCount() > 0;
            pageSetupMenuItem.Enabled = printMenuItem.Enabled = canPrint && PrintDialogDocument.GetHasPrinters();
        }
    }

    /// <summary>
    /// Gets the caption shown in front of the window title.
    /// </summary>
    public string Caption
    {
        get { return caption; }
        private set { caption = value; }
    }

    /// <summary>
    /// Order matters: controls are created first, then handlers are wired, then ParseArguments
    /// runs, so option-driven Checked changes fire their handlers. The theme and conversion menus
    /// come after parsing so they reflect the options, and files open last.
    /// </summary>
    public MainForm(string[] args)
    {
        parallelOptions.MaxDegreeOfParallelism = Environment.ProcessorCount;
        InitializeComponent();
        // The context menu is not among Controls, so it is passed to the base class separately.
        base.outsideControls = new List<Control> { contextMenu };
        Font = SystemFonts.MessageBoxFont;
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        foreach (Control textBox in infoTable.Controls.OfType<TextBox>().ToArray())
            textBox.Font = new Font(a.Literals.bii(), Font.Size * 0.9f);
        // The info panel's minimum width is 240 px at 96 DPI, scaled by the current DPI: 144 DPI
        // gives floor(240*1.5) = 360.
        splitContainer.Panel2MinSize = (int)Math.Floor(240f * (GetDpi().Width / 96f));
        // The splitter is placed at the full width before the info panel is collapsed.
        splitContainer.SplitterDistance = Width;
        splitContainer.Panel2Collapsed = true;
        // The colour setup, page setup and print items start enabled only when a printer is
        // installed.
        colorSetupMenuItem.Enabled = pageSetupMenuItem.Enabled = printMenuItem.Enabled = PrintDialogDocument.GetHasPrinters();
        colorManagementCheckBox.Focus();
        // One delegate shared by the soft-proof box and the custom printer profile item; both only
        // need the managed bitmap rebuilt.
        EventHandler reconvert = Reconvert_Handler;
        colorManagementCheckBox.CheckedChanged += ColorManagement_CheckedChanged;
        alternateCmmCheckBox.CheckedChanged += AlternateCmm_CheckedChanged;
        softProofCheckBox.CheckedChanged += reconvert;
        // Gives focus to the image panel or slider as soon as the pointer enters it.
        EventHandler focusOnEnter = (sender, e) => ((Control)sender).Focus();
        imagePanel.MouseEnter += focusOnEnter;
        positionSlider.MouseEnter += focusOnEnter;
        newWindowMenuItem.Click += NewWindow_Click;
        exitMenuItem.Click += Quit_Click;
        // MediaItem raises this with a count and index; Invoke runs UpdatePosition on the UI
        // thread. Notifications are ignored until an image is shown.
        positionChangedHandler = (sender, e) =>
        {
            if (currentImage != null)
                Invoke(new Action<int, int>(UpdatePosition), e.GetCount(), e.GetIndex());
        };
        loadCompletedHandler = (sender, e) => Invoke(new Action<bool>(OnLoadCompleted), e.GetSucceeded());
        ImageChanged += OnImageChanged;
        EventHandler previous = Previous_Click;
        EventHandler next = Next_Click;
        // Assigned once early so the setter sets the first enabled state of the navigation and
        // print controls.
        IsBusy = false;
        previousButton.Click += previous;
        nextButton.Click += next;
        imagePanel.AddPreviousRequested(previous);
        imagePanel.AddNextRequested(next);
        previousMenuItem.Click += previous;
        nextMenuItem.Click += next;
        reverseNavigationMenuItem.CheckedChanged += ReverseNavigation_CheckedChanged;
        showSliderMenuItem.CheckedChanged += ShowSlider_CheckedChanged;
        sliderForFoldersMenuItem.CheckedChanged += SliderForFolders_CheckedChanged;
        positionSlider.Wrap = true;
        positionSlider.MouseDown += Slider_MouseDown;
        positionSlider.MouseUp += Slider_MouseUp;
        positionSlider.UserChanged += Slider_UserChanged;
        imagePanel.AddFitRequested(ImagePanel_FitRequested);
        actualSizeMenuItem.CheckedChanged += ActualSize_CheckedChanged;
        fitWindowMenuItem.Click += FitWindow_Click;
        actualSizeMenuItem.CheckedChanged += ActualSize_CheckedChanged;
        colorManagementMenuItem.CheckedChanged += ColorManagementMenuItem_CheckedChanged;
        colorManagementCheckBox.CheckedChanged += ColorManagementCheckBox_CheckedChanged;
        imagePanel.AddColorManagementToggled(ImagePanel_ToggleColorManagement);
        fullScreenMenuItem.CheckedChanged += FullScreen_CheckedChanged;
        topMostMenuItem.CheckedChanged += TopMost_CheckedChanged;
        showControlsMenuItem.CheckedChanged += ShowControls_CheckedChanged;
        imagePanel.AddControlsToggled(ImagePanel_ToggleControls);
        toolbarMenuItem.CheckedChanged += Toolbar_CheckedChanged;
        infoPanelMenuItem.CheckedChanged += InfoPanel_CheckedChanged;
        imagePanel.AddInfoPanelToggled(ImagePanel_ToggleInfoPanel);
        colorSetupMenuItem.Click += ColorSetup_Click;
        imagePanel.AddZoomChanged(ImagePanel_ZoomChanged);
        filterSupportedMenuItem.CheckedChanged += FilterSupported_CheckedChanged;
        InitializeDragDropAndClipboard();
        saveAsMenuItem.Click += SaveAs_Click;
        saveSettingsMenuItem.Click += SaveSettings_Click;
        clearSettingsMenuItem.Click += ClearSettings_Click;
        EventHandler scaleHandler = Scale_Click;
        actualScaleMenuItem.Click += scaleHandler;
        fitScaleMenuItem.Click += scaleHandler;
        fillScaleMenuItem.Click += scaleHandler;
        printDocument.AddScaleChanged(PrintDocument_ScaleChanged);
        // The initial print scale of 1 raises ScaleChanged, which checks the matching scale item.
        printDocument.SetScale(1f);
        QueryPrinterColorManagement();
        UpdateCheckBoxStates();
        // The default printer profile is the print document's driver name until the colour setup
        // dialog or a printer change replaces it.
        printerProfile = printDocument.GetDriverName();
        pageSetupMenuItem.Click += PageSetup_Click;
        printMenuItem.Click += Print_Click;
        printDocument.PrintPage += PrintDocument_PrintPage;
        customPrinterProfileMenuItem.CheckedChanged += reconvert;
        printUnmanagedMenuItem.CheckedChanged += PrintUnmanaged_CheckedChanged;
        printSystemManagedOnlyMenuItem.CheckedChanged += PrintSystemManagedOnly_CheckedChanged;
        Closed += Form_Closed;
        // args now holds only the arguments left after the leading options.
        args = ParseArguments(args);
        InitializeDarkModeMenu();
        InitializeConversionMenu();
        // Pasting runs right away in the constructor. File opening waits for the Load event, and
        // trailing quotes are fixed in each path first.
        if (PasteOnStart)
            PasteFromClipboard();
        else if (args.Length != 0)
            Load += (sender, e) => OpenFiles(args.Select(StringExtensions.ReplaceTrailingQuote).ToArray());
        // Logs at startup which of two literals applies, based on whether WCS is enabled.
        Log(string.Format(a.Literals.bij(), ColorProfileHelper.IsWcsEnabled ? a.Literals.bil() : a.Literals.bik()), MessageKind.Information);
        UpdateTitle();
        UpdateSliderVisibility();
    }

    /// <summary>
    /// Reloads only an active list. The filter item stays disabled until OnLoadCompleted turns it
    /// back on, and the supported-format list is read again when filtering is enabled.
    /// </summary>
    private void ReloadPlaylist()
    {
        if (currentMedia.IsActive())
        {
            filterSupportedMenuItem.Enabled = false;
            currentMedia.LoadAsync(filterSupportedMenuItem.Checked ? (supportedFormats = DibImage.GetSupportedFormats(DibImage.GetPluginDirectory())) : null, deniedExtensions, true);
        }
    }

    /// <summary>
    /// Last-chance release of the conversion buffer, with the same size-based memory-pressure
    /// bookkeeping used elsewhere.
    /// </summary>
    ~MainForm()
    {
        if (convertBuffer != IntPtr.Zero)
        {
            int size = MemoryNative.LocalSize(convertBuffer);
            Marshal.FreeCoTaskMem(convertBuffer);
            GC.RemoveMemoryPressure(size);
        }
    }

    protected override void WndProc(ref Message m)
    {
        // On move or resize of a window that isn't minimised, looks up the profile of the nearest
        // monitor. The managed bitmap is rebuilt only when that profile name changes and an image
        // is loaded; the display bitmap is left as is.
        if ((m.Msg == WM_MOVE || m.Msg == WM_SIZE) && WindowState != FormWindowState.Minimized)
        {
            string profile = ColorProfileHelper.GetDisplayProfileName(MonitorFromWindow(Handle, MonitorFlags.MONITOR_DEFAULTTONEAREST));
            if (!string.IsNullOrEmpty(profile) && monitorProfile != profile)
            {
                using (ColorProfile displayProfile = new ColorProfile(profile))
                    Log(a.Literals.bim() + displayProfile.GetDescription(), MessageKind.Information);
                monitorProfile = profile;
                if (currentImage != null)
                {
                    RenderBitmaps(currentImage.GetWidth(), currentImage.GetHeight(), currentImage.GetBufferStart(), currentImage.GetPixelDataPointer(), false, ref bitmaps[0], true, ref bitmaps[1], ref hasAlpha);
                    UpdatePanelBitmap();
                }
            }
        }
        else if (m.Msg == WM_DPICHANGED)
        {
            int splitterDistance = splitContainer.SplitterDistance;
            int panelMinSize = splitContainer.Panel2MinSize;
            // WM_DPICHANGED carries the DPI in WParam. The factor compares the new DPI with the
            // current one before base handling rescales the form: going from 96 to 144 gives 1.5,
            // so a splitter at 400 moves to 600.
            SizeF newDpi = new SizeF((int)m.WParam >> 16 & 65535, (int)m.WParam & 4095);
            float factor = newDpi.Width / GetDpi().Width;
            // The base call runs between saving and restoring the splitter values because it
            // resizes the form. The method returns right after, so base.WndProc is not called a
            // second time.
            base.WndProc(ref m);
            splitContainer.Panel2MinSize = (int)(panelMinSize * factor);
            splitContainer.SplitterDistance = (int)(splitterDistance * factor);
            return;
        }
        else if (m.Msg == WM_SETTINGCHANGE && Marshal.PtrToStringAuto(m.LParam) == a.Literals.bin())
            ApplyDarkMode(darkMode);
        base.WndProc(ref m);
    }

    /// <summary>
    /// Keyboard map for the window. Each handled key does its action and returns true; anything
    /// else goes to the base class.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F5:
            case Keys.R | Keys.Control:
                // A null media reloads the current list entry without stepping.
                LoadImage(null, false, false, null);
                break;
            case Keys.Right:
            case Keys.BrowserForward:
            case Keys.Right | Keys.Alt:
                // Passing true makes the reverse navigation option apply to keys, as it does to
                // the buttons.
                ShowNext(true);
                break;
            case Keys.Left:
            case Keys.BrowserBack:
            case Keys.Left | Keys.Alt:
                ShowPrevious(true);
                break;
            case Keys.D0:
            case Keys.NumPad0:
                imagePanel.SetActualSize(!imagePanel.IsActualSize());
                break;
            case Keys.Up:
            case Keys.Up | Keys.Alt:
                imagePanel.ZoomIn();
                break;
            case Keys.Down:
            case Keys.Down | Keys.Alt:
                imagePanel.ZoomOut();
                break;
            // Zooms to exactly 1, while 0 toggles actual size.
            case Keys.D1:
            case Keys.NumPad1:
                imagePanel.ZoomTo(1);
                break;
            case Keys.D0 | Keys.Alt:
            case Keys.NumPad0 | Keys.Alt:
                FitWindowToImage();
                break;
            case Keys.F11:
            case Keys.Enter | Keys.Alt:
                fullScreenMenuItem.PerformClick();
                break;
            case Keys.Escape:
                // Escape leaves full screen when the window is borderless, which
                // FullScreen_CheckedChanged sets, and otherwise closes the window.
                if (FormBorderStyle == FormBorderStyle.None)
                    fullScreenMenuItem.PerformClick();
                else
                    Close();
                break;
            case Keys.Q | Keys.Control:
            case Keys.W | Keys.Control:
                Close();
                break;
            case Keys.N | Keys.Control:
                OpenNewWindow();
                break;
            case Keys.F | Keys.Control:
                reverseNavigationMenuItem.PerformClick();
                break;
            case Keys.T | Keys.Control:
                topMostMenuItem.PerformClick();
                break;
            case Keys.T:
                toolbarMenuItem.PerformClick();
                break;
            case Keys.I:
                infoPanelMenuItem.PerformClick();
                break;
            case Keys.B:
                // Sets Checked directly instead of PerformClick; ShowSlider_CheckedChanged still
                // runs.
                showSliderMenuItem.Checked = !showSliderMenuItem.Checked;
                break;
            case Keys.U:
                showControlsMenuItem.PerformClick();
                break;
            case Keys.Y:
                colorManagementMenuItem.PerformClick();
                break;
            case Keys.Y | Keys.Control:
                // The soft-proof box can only be toggled from the keyboard while it is enabled.
                if (softProofCheckBox.Enabled)
                    softProofCheckBox.Checked = !softProofCheckBox.Checked;
                break;
            case Keys.C | Keys.Control | Keys.Alt:
                CopyImage(false);
                break;
            case Keys.V | Keys.Control:
            case Keys.V | Keys.Control | Keys.Alt:
                PasteFromClipboard();
                break;
            case Keys.K | Keys.Control:
                logTextBox.Clear();
                break;
            case Keys.R | Keys.Shift | Keys.Control:
                logTextBox.WordWrap = !logTextBox.WordWrap;
                break;
            case Keys.S | Keys.Shift | Keys.Control:
                saveAsMenuItem.PerformClick();
                break;
            case Keys.S | Keys.Control | Keys.Alt:
            {
                // Saves the current image's profile bytes, or plays the asterisk sound when there
                // is no image or profile.
                byte[] profile = currentImage?.GetProfileBytes();
                if (profile == null)
                    System.Media.SystemSounds.Asterisk.Play();
                else
                {
                    System.Windows.Forms.SaveFileDialog outFile = new();
                    // The default name is built from GetErrorMessage() or the bio literal plus
                    // bip. Characters invalid in file names are then replaced through a pattern
                    // built from their escaped set.
                    string fileName = (currentImage.GetErrorMessage() ?? a.Literals.bio()) + a.Literals.bip();
                    fileName = Regex.Replace(fileName, string.Format(a.Literals.biq(), Regex.Escape(new string(Path.GetInvalidFileNameChars()))), a.Literals.bir());
                    outFile.FileName = fileName;
                    outFile.RestoreDirectory = false;
                    outFile.Filter = a.Literals.bis();
                    outFile.ValidateNames = true;
                    outFile.OverwritePrompt = true;
                    if (outFile.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            // A write failure shows a message box and also logs the path and the
                            // exception text.
                            File.WriteAllBytes(outFile.FileName, profile);
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(this, string.Format(a.Literals.bit(), Path.GetFileName(outFile.FileName)), a.Literals.bdg(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            Log(string.Format(a.Literals.biu(), outFile.FileName, e.Message), MessageKind.Error);
                        }
                    }
                }
                break;
            }
            case Keys.E | Keys.Shift | Keys.Control | Keys.Alt:
                Log(string.Format(a.Literals.biv(), string.Join(a.Literals.biw(), DibImage.GetSupportedFormats(DibImage.GetPluginDirectory()))), MessageKind.Information);
                break;
            case Keys.T | Keys.Control | Keys.Alt:
                // Steps through five drawing modes and wraps from 4 back to 0.
                imagePanel.SetDrawingMode((ImagePanel.DrawingMode)(((int)imagePanel.GetDrawingMode() + 1) % 5));
                imagePanel.Refresh();
                break;
            default:
                return base.ProcessDialogKey(keyData);
        }
        return true;
    }

    /// <summary>
    /// Without a list or with an empty one, the title shows only the caption prefix and version.
    /// Otherwise it adds name, zoom, a 1-based position, status parts and version; index 0 of 12
    /// shows as 1 and 12.
    /// </summary>
    private void UpdateTitle()
    {
        string prefix = string.IsNullOrEmpty(Caption) ? a.Literals.bbe() : string.Format(a.Literals.bix(), Caption);
        Version version = Assembly.GetExecutingAssembly().GetName().Version;
        if (currentMedia == null || currentMedia.GetCount() <= 0)
        {
            Text = string.Format(a.Literals.biy(), prefix, version.Major, version.Minor);
            return;
        }
        // Zoom text is left out when the panel reports zoom 0.
        string zoom = imagePanel.GetZoom() == 0d ? a.Literals.bbe() : string.Format(a.Literals.biz(), imagePanel.GetZoom());
        // The status parts are: the bjb marker when the last conversion failed, the image's
        // GetErrorMessage() text, and the proof profile name when both checkboxes are on and a
        // proof was used.
        Text = string.Format(a.Literals.bja(), new object[] {
            prefix, currentMedia.GetDisplayName(), zoom, currentMedia.GetIndex() + 1, currentMedia.GetCount(),
            !colorManaged ? a.Literals.bjb() : a.Literals.bbe(),
            currentImage.GetErrorMessage(),
            colorManagementCheckBox.Checked && softProofCheckBox.Checked && proofProfileDescription != null ? a.Literals.bjc() + proofProfileDescription : a.Literals.bbe(),
            version.Major, version.Minor });
    }

    private void UpdateSliderVisibility()
    {
        // The slider shows only while controls are shown, and then either always or, with the
        // folder option, only when the current source is a folder or a list.
        positionSlider.Visible = showControlsMenuItem.Checked && (showSliderMenuItem.Checked || sliderForFoldersMenuItem.Checked && currentMedia != null && (currentMedia.GetKind() & (MediaItem.SourceState.Folder | MediaItem.SourceState.List)) != 0);
    }

    private void UpdateNavigationButtons()
    {
        object[] items = new object[] { previousButton, nextButton, previousMenuItem, nextMenuItem };
        // Navigation needs an idle form and a fully loaded list with more than one item; otherwise
        // there is nowhere to step.
        bool enabled = !IsBusy && currentMedia != null && !currentMedia.IsLoading() && currentMedia.GetCount() > 1;
        foreach (object item in items)
        {
            // The array mixes Controls and ToolStripMenuItems, so each type is matched to set
            // Enabled.
            if (item is Control control)
                control.Enabled = enabled;
            else if (item is ToolStripMenuItem menuItem)
                menuItem.Enabled = enabled;
        }
    }

    /// <summary>
    /// Resizes the window by the difference between the image's shown size and the panel size, then
    /// clamps it to the minimum size and to the screen. It keeps the window centred on its old
    /// centre; for example, a 435x404 panel showing 800x600 grows the window by 365x196 and moves X
    /// left by 182. Nothing happens in actual-size mode or without an image.
    /// </summary>
    private void FitWindowToImage()
    {
        if (currentImage != null && !imagePanel.IsActualSize())
        {
            Rectangle screen = Screen.FromControl(this).Bounds;
            Rectangle bounds = Bounds;
            Size delta = new Size(imagePanel.GetShownWidth(), imagePanel.GetShownHeight());
            delta -= imagePanel.Size;
            bounds.Size += delta;
            bounds.Width = Math.Max(bounds.Width, MinimumSize.Width);
            bounds.Height = Math.Max(bounds.Height, MinimumSize.Height);
            if (bounds.Width > screen.Width)
            {
                bounds.Width = screen.Width;
                // A window wider than the screen is set to the screen width and aligned to its
                // left edge.
                bounds.X = screen.X;
            }
            else
            {
                bounds.X -= (bounds.Width - Width) / 2;
                bounds.X = Math.Max(bounds.X, screen.X);
                // bounds.Right - bounds.Width equals bounds.X, so this keeps X unless the right
                // edge would leave the screen.
                bounds.X = Math.Min(bounds.Right - bounds.Width, screen.Right - bounds.Width);
            }
            if (bounds.Height > screen.Height)
            {
                bounds.Height = screen.Height;
                bounds.Y = screen.Y;
            }
            else
            {
                bounds.Y -= (bounds.Height - Height) / 2;
                bounds.Y = Math.Max(bounds.Y, screen.Y);
                bounds.Y = Math.Min(bounds.Bottom - bounds.Height, screen.Bottom - bounds.Height);
            }
            Bounds = bounds;
        }
    }

    private void UpdatePanelBitmap()
    {
        imagePanel.SetHasAlpha(hasAlpha);
        // Slot 1 is used only while colour management is on and the last conversion succeeded;
        // otherwise slot 0 is used.
        imagePanel.SetBitmap(bitmaps[!colorManagementCheckBox.Checked || !colorManaged ? 0 : 1]);
    }

    private void PrepareRecentTask(MediaItem media)
    {
        // Web sources get a task that reopens their URI. Local files and files inside a folder get
        // their own task kinds, and every other kind leaves recentTask null.
        if (media.GetKind() == MediaItem.SourceState.WebFile)
        {
            recentTask = new JumpTask { Title = media.GetDisplayName(), Description = media.GetUriString(), Arguments = a.Literals.bjd() + media.GetUriString() + a.Literals.bjd(), IconResourcePath = a.Literals.bje(), IconResourceIndex = 142 };
            return;
        }
        recentTask = null;
        if (media.GetLocalPath() != null)
        {
            switch (media.GetKind())
            {
                case MediaItem.SourceState.LocalFile:
                    recentTask = new JumpTask { Title = media.GetDisplayName(), Description = media.GetLocalPath(), Arguments = a.Literals.bjd() + media.GetLocalPath() + a.Literals.bjd(), IconResourcePath = a.Literals.bjf(), IconResourceIndex = 67 };
                    // On systems with a major version below 6, local file tasks use a different
                    // icon path and index.
                    if (Environment.OSVersion.Version.Major < 6)
                    {
                        recentTask.IconResourcePath = a.Literals.bje();
                        recentTask.IconResourceIndex = 302;
                    }
                    break;
                case MediaItem.SourceState.FolderFile:
                    // For a file inside a folder, the task reopens the containing directory rather
                    // than the file.
                    DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(media.GetLocalPath()));
                    recentTask = new JumpTask { Title = directory.Name, Description = directory.FullName, Arguments = a.Literals.bjd() + directory.FullName + a.Literals.bjd(), IconResourcePath = a.Literals.bje(), IconResourceIndex = 4 };
                    break;
            }
        }
    }

    /// <summary>
    /// Paths are unquoted first. An active list that has no items yet starts listing, and the load
    /// passes state false. In every other case the load passes state true, which OnImageChanged
    /// turns into a ReloadPlaylist.
    /// </summary>
    private void OpenFiles(string[] paths)
    {
        MediaItem media = new MediaItem(paths.Select(StringExtensions.UnquoteString).ToArray());
        if (media.GetCount() == 0 && media.IsActive())
        {
            string title = Text;
            // The temporary title covers only the synchronous part of LoadAsync and is restored
            // right after it returns.
            Text = a.Literals.bjg();
            media.LoadAsync(filterSupportedMenuItem.Checked ? supportedFormats : null, deniedExtensions, false);
            Text = title;
            LoadImage(media, false, false, false);
        }
        else
            LoadImage(media, false, false, true);
        // Runs after LoadImage has queued its work. The continuation uses the UI synchronization
        // context, so OnImageChanged can't consume recentTask before this method returns.
        PrepareRecentTask(media);
    }

    /// <summary>
    /// Same flow as OpenFiles, but the list is built from a pointer to a packed DIB.
    /// </summary>
    private void OpenDib(IntPtr dib)
    {
        MediaItem media = new MediaItem(dib);
        if (media.GetCount() == 0 && media.IsActive())
        {
            string title = Text;
            Text = a.Literals.bjg();
            media.LoadAsync(filterSupportedMenuItem.Checked ? supportedFormats : null, deniedExtensions, false);
            Text = title;
            LoadImage(media, false, false, false);
        }
        else
            LoadImage(media, false, false, true);
        PrepareRecentTask(media);
    }

    private void OpenBytes(byte[] data, bool isDibV5 = false)
    {
        // Byte sources are never listed asynchronously; state false means no reload.
        MediaItem media = new MediaItem(data, isDibV5);
        LoadImage(media, false, false, false);
        PrepareRecentTask(media);
    }

    /// <summary>
    /// From the user, next goes backward when reverse navigation is checked. Otherwise it always
    /// goes forward, and ShowPrevious mirrors this.
    /// </summary>
    private void ShowNext(bool fromUser = false) => LoadImage(null, fromUser ? reverseNavigationMenuItem.Checked : false, true, null);

    private void ShowPrevious(bool fromUser = false) => LoadImage(null, fromUser ? !reverseNavigationMenuItem.Checked : true, true, null);

    /// <summary>
    /// Returns at once when busy or when there is nothing to load; otherwise it sets IsBusy and may
    /// step the list. A background task then tries entries, removing each one that fails, until an
    /// image decodes or the list is empty. A continuation on the UI thread installs the result,
    /// fires ImageChanged and clears IsBusy on every path.
    /// </summary>
    private void LoadImage(MediaItem media, bool backward = false, bool step = false, object state = null)
    {
        MediaItem target = media == null ? currentMedia : media;
        if (target == null || IsBusy)
            return;
        // == binds tighter than ^, so holding Alt flips the fit-on-load option for this load.
        bool fitWindow = (ModifierKeys & Keys.Alt) == Keys.Alt ^ fitWindowOnLoadMenuItem.Checked;
        IsBusy = true;
        // These delegates let the worker update the title and log through Invoke on the UI thread.
        Action<string> setText = SetTitleText;
        Action<string> logError = LogError;
        string fileName = a.Literals.bbe();
        string previousTitle = Text;
        byte[] rawBytes = null;
        if (step)
        {
            // Stepping needs at least two entries; busy is cleared again before returning.
            if (target.GetCount() <= 1)
            {
                IsBusy = false;
                return;
            }
            if (backward)
                target.Previous();
            else
                target.Next();
        }
        // Shows a percentage when the download size is known, otherwise the bytes received so far,
        // and no figure while nothing has arrived.
        EventHandler<MediaItem.DownloadProgressEventArgs> downloadProgress = (sender, e) =>
        {
            string text = string.Format(a.Literals.bqb(), fileName, e.GetBytesReceived() == 0 ? a.Literals.bbe() : e.GetPercent() > 0d ? string.Format(a.Literals.bqd(), e.GetPercent()) : string.Format(a.Literals.bqc(), e.GetBytesReceived()));
            Invoke(setText, text);
        };
        Task.Factory.StartNew(() =>
        {
            DibImage image = null;
            Stopwatch stopwatch = new Stopwatch();
            // Throttles decoder progress: the title is updated on completion, on the first call
            // (stopwatch not running), or after at least 143 ms. For example, calls at 0, 50 and
            // 200 ms update at 0 and 200. It always returns 0.
            Func<int, int, int, int> progress = (done, total, reserved) =>
            {
                if (done == total || !stopwatch.IsRunning || stopwatch.ElapsedMilliseconds >= 143L)
                {
                    Invoke(setText, string.Format(a.Literals.bpv(), fileName, (double)done / total * 100d));
                    stopwatch.Restart();
                }
                return 0;
            };
            // Loops while the list has entries; a decoded image breaks out, and each failure
            // removes the entry before trying again.
            while (target.GetCount() > 0)
            {
                try
                {
                    string path;
                    // Unless read-as-stream is checked, local paths are decoded straight from
                    // disk. A missing or unloadable file is swallowed here, so the stream path
                    // below gets a chance.
                    if (!readAsStreamMenuItem.Checked)
                    {
                        if ((path = target.GetLocalPath()) != null)
                        {
                            fileName = Path.GetFileName(path);
                            try
                            {
                                Invoke(setText, string.Format(a.Literals.bpw(), fileName));
                                image = new DibImage(path, null, DibImage.GetPluginDirectory(), progress);
                                rawBytes = null;
                            }
                            catch (IOException e) when (e is FileLoadException || e is FileNotFoundException)
                            {
                            }
                            // Reset so the next file's first progress call updates the title at
                            // once.
                            stopwatch.Reset();
                        }
                    }
                    if (image == null)
                    {
                        // Fallback that reads the entry's bytes through MediaItem. Download
                        // progress is shown only while reading, and the handler is removed in
                        // finally.
                        EventHandler<MediaItem.DownloadProgressEventArgs> handler = null;
                        fileName = target.GetDisplayName();
                        try
                        {
                            try
                            {
                                Invoke(setText, string.Format(a.Literals.bpx(), fileName));
                                handler = downloadProgress;
                                target.AddChangedHandler(handler);
                                rawBytes = target.ReadBytes();
                                Invoke(setText, string.Format(a.Literals.bpw(), fileName));
                                // Clipboard DIB bytes go to the constructor that takes only bytes;
                                // other bytes are decoded through the plugin directory with
                                // progress reporting.
                                image = target.GetKind() == MediaItem.SourceState.ClipboardDib ? new DibImage(rawBytes) : new DibImage(null, rawBytes, DibImage.GetPluginDirectory(), progress);
                                // Raw bytes are kept only when the source kind has the Memory or
                                // Remote flag; for other sources they are dropped, which keeps
                                // Save As disabled.
                                if ((target.GetKind() & (MediaItem.SourceState.Memory | MediaItem.SourceState.Remote)) == 0)
                                    rawBytes = null;
                            }
                            catch (WebException e)
                            {
                                // Web failures are logged with the message, the status name and
                                // its numeric value.
                                Invoke(logError, string.Format(a.Literals.bpy(), e.Message, e.Status, (uint)e.Status));
                            }
                            catch (IOException e) when (e is FileLoadException || e is FileNotFoundException)
                            {
                            }
                        }
                        finally
                        {
                            target.RemoveChangedHandler(handler);
                        }
                        stopwatch.Reset();
                    }
                }
                catch (OutOfMemoryException)
                {
                    // Out-of-memory and argument errors are logged per file. The loop then removes
                    // the entry and moves on.
                    Invoke(logError, string.Format(a.Literals.bpz(), fileName));
                }
                catch (ArgumentException)
                {
                    Invoke(logError, string.Format(a.Literals.bqa(), fileName));
                }
                if (image != null)
                    break;
                // The failed entry is removed. When moving backward the list also steps back, so
                // the search continues in the direction of travel.
                target.Remove();
                if (backward)
                    target.Previous();
            }
            return image;
        }).ContinueWith(task =>
        {
            try
            {
                // A null result means every entry failed and the list is now empty.
                if (task.Result != null)
                {
                    // The old image is disposed only once a new one has been decoded, so a failed
                    // load leaves the old one shown.
                    currentImage?.Dispose();
                    currentImage = task.Result;
                    rawData = rawBytes;
                    headerTypeTextBox.Text = currentImage.GetHeaderType();
                    widthTextBox.Text = currentImage.GetWidth().ToString();
                    heightTextBox.Text = currentImage.GetHeight().ToString();
                    planesTextBox.Text = currentImage.GetPlanes().ToString();
                    bitCountTextBox.Text = currentImage.GetBitCount().ToString();
                    compressionTextBox.Text = currentImage.GetCompression().ToString();
                    imageSizeTextBox.Text = currentImage.GetRawImageSize().ToString();
                    // Colour space and embedded profile fields exist only in V5 headers; other
                    // headers show the bda literal in all three boxes.
                    if (currentImage.GetHeaderType() == HeaderKind.BITMAPV5HEADER.ToString())
                    {
                        colorSpaceTextBox.Text = currentImage.GetColorSpace();
                        profileOffsetTextBox.Text = currentImage.GetSourceProfileOffset().ToString();
                        profileSizeTextBox.Text = currentImage.GetProfileSize().ToString();
                    }
                    else
                        colorSpaceTextBox.Text = profileOffsetTextBox.Text = profileSizeTextBox.Text = a.Literals.bda();
                    Log(string.Format(a.Literals.bqe(), new object[] {
                        fileName,
                        currentImage.GetLibraryPath() == null ? a.Literals.bqf() : a.Literals.bjd() + Path.GetFileName(currentImage.GetLibraryPath()) + a.Literals.bjd(),
                        currentImage.GetElapsedMilliseconds(),
                        string.IsNullOrEmpty(currentImage.GetLibraryVersion()) ? a.Literals.bbe() : a.Literals.bqg() + currentImage.GetLibraryVersion() + a.Literals.bqh(),
                        string.IsNullOrEmpty(currentImage.GetImageDescription()) ? a.Literals.bbe() : a.Literals.bqi() + currentImage.GetImageDescription() + a.Literals.bqj() }), MessageKind.Information);
                    // The previous conversion buffer is freed on every successful load, before any
                    // new one is sized for this image.
                    if (convertBuffer != IntPtr.Zero)
                    {
                        int oldSize = MemoryNative.LocalSize(convertBuffer);
                        Marshal.FreeCoTaskMem(convertBuffer);
                        GC.RemoveMemoryPressure(oldSize);
                        convertBuffer = IntPtr.Zero;
                    }
                    // Images of 16 bits per pixel or more get a 32-bit output buffer; 1920x1080
                    // needs 1920*1080*4 = 8,294,400 bytes. When allocation runs out of memory, a
                    // full blocking collection is forced and allocation is tried once more; a
                    // second failure reaches the catch below.
                    if (currentImage.GetBitCount() >= 16)
                    {
                        int size = currentImage.GetWidth() * currentImage.GetHeight() * 4;
                        try
                        {
                            convertBuffer = Marshal.AllocCoTaskMem(size);
                        }
                        catch (OutOfMemoryException)
                        {
                            GC.Collect(2, GCCollectionMode.Forced);
                            GC.WaitForFullGCComplete(-1);
                            convertBuffer = Marshal.AllocCoTaskMem(size);
                        }
                        GC.AddMemoryPressure(size);
                        // With the alternate CMM and an alpha channel, the buffer starts out as a
                        // copy of the source pixels before conversion writes into it.
                        if (alternateCmmCheckBox.Checked && currentImage.HasAlphaChannel())
                            MemoryNative.CopyMemory(convertBuffer, currentImage.GetPixelDataPointer(), size);
                    }
                    // Passed by reference because RenderBitmaps clears it when the transparency
                    // turns out negligible; the final value is kept in hasAlpha.
                    bool alpha = currentImage.HasAlphaChannel();
                    RenderBitmaps(currentImage.GetWidth(), currentImage.GetHeight(), currentImage.GetBufferStart(), currentImage.GetPixelDataPointer(), true, ref bitmaps[0], true, ref bitmaps[1], ref alpha);
                    hasAlpha = alpha;
                    UpdatePanelBitmap();
                    // Raised after currentImage and rawData are set, because the handler swaps in
                    // the list and then reads both through UpdateTitle and the Save As state.
                    ImageChanged?.Invoke(this, new ImageChangedEventArgs(target, currentImage, state));
                    if (fitWindow)
                        FitWindowToImage();
                    IsBusy = false;
                }
                else
                {
                    // On failure the title from before the load is restored.
                    Text = previousTitle;
                    IsBusy = false;
                }
                // The slider is refreshed in both branches, since failed entries may have been
                // removed. Its bounds and value are set between BeginInit and EndInit, and it is
                // enabled only when there are at least two positions.
                positionSlider.BeginInit();
                positionSlider.Maximum = Math.Max(target.GetCount() - 1, 0);
                positionSlider.Minimum = 0;
                positionSlider.Value = target.GetIndex();
                positionSlider.Enabled = positionSlider.Maximum > 0;
                positionSlider.EndInit();
            }
            catch (Exception e)
            {
                // Out of memory while installing the image drops the image and the conversion
                // buffer and forces a full collection, so the next load starts from free memory.
                if (e is OutOfMemoryException)
                {
                    Log(string.Format(a.Literals.bqk(), fileName), MessageKind.Error);
                    currentImage?.Dispose();
                    currentImage = null;
                    if (convertBuffer != IntPtr.Zero)
                    {
                        int size = MemoryNative.LocalSize(convertBuffer);
                        Marshal.FreeCoTaskMem(convertBuffer);
                        GC.RemoveMemoryPressure(size);
                        convertBuffer = IntPtr.Zero;
                    }
                    GC.Collect(2, GCCollectionMode.Forced);
                    GC.WaitForFullGCComplete(-1);
                }
                else
                    Log(e.GetBaseException().Message, MessageKind.Error);
                Text = previousTitle;
                IsBusy = false;
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Gets the window DC with ICM off and a compatible memory DC. Cached bitmaps are reused when
    /// their recorded size matches; otherwise they are deleted and their size set to 0. It then
    /// builds the requested variants. flattenAlpha goes in as "try premultiplying" and comes back
    /// as whether that was kept.
    /// </summary>
    private void RenderBitmaps(int width, int height, IntPtr header, IntPtr bits, bool renderDisplay, ref IntPtr displayBitmap, bool renderManaged, ref IntPtr managedBitmap, ref bool flattenAlpha)
    {
        if (!renderDisplay && !renderManaged)
            return;
        IntPtr screenDc = DisplayNative.GetDC(Handle);
        DisplayNative.SetICMMode(screenDc, DisplayNative.IcmMode.IcmOff);
        IntPtr memoryDc = DisplayNative.CreateCompatibleDC(screenDc);
        IntPtr display = IntPtr.Zero;
        IntPtr managed = IntPtr.Zero;
        // A handle is reused only when its recorded width and height both match the new image.
        if (bitmapSizes[0].Width == width && bitmapSizes[0].Height == height)
            display = displayBitmap;
        else
        {
            DisplayNative.DeleteObject(displayBitmap);
            displayBitmap = IntPtr.Zero;
            bitmapSizes[0].Width = bitmapSizes[0].Height = 0;
        }
        if (bitmapSizes[1].Width == width && bitmapSizes[1].Height == height)
            managed = managedBitmap;
        else
        {
            DisplayNative.DeleteObject(managedBitmap);
            managedBitmap = IntPtr.Zero;
            bitmapSizes[1].Width = bitmapSizes[1].Height = 0;
        }
        if (renderDisplay)
        {
            // Reuses the cached handle or creates a new bitmap compatible with the screen; if
            // creation fails, an error is logged and slot 0 stays empty.
            if (display != IntPtr.Zero || (display = DisplayNative.CreateCompatibleBitmap(screenDc, width, height)) != IntPtr.Zero)
            {
                DisplayNative.SetICMMode(memoryDc, DisplayNative.IcmMode.IcmOff);
                IntPtr flattened = IntPtr.Zero;
                IntPtr source = bits;
                if (flattenAlpha)
                {
                    // Premultiplies into a new buffer. If PremultiplyAlpha reports negligible
                    // transparency, flattenAlpha turns false and the original bits are used. That
                    // same false reaches ConvertBitmap and the caller.
                    if (flattenAlpha = PremultiplyAlpha(bits, ref flattened, width, height, true))
                        source = flattened;
                }
                // SetDIBits returns the number of scan lines copied, so only a positive count
                // records the bitmap and its size.
                if (DisplayNative.SetDIBits(memoryDc, display, 0u, (uint)height, source, header, DisplayNative.ColorUsage.RgbColors) > 0)
                {
                    displayBitmap = display;
                    bitmapSizes[0].Width = width;
                    bitmapSizes[0].Height = height;
                }
                else
                    Log(a.Literals.bjh(), MessageKind.Error);
                // The temporary premultiplied copy is freed with the same size-based pressure
                // bookkeeping.
                if (flattened != IntPtr.Zero)
                {
                    int size = MemoryNative.LocalSize(flattened);
                    Marshal.FreeCoTaskMem(flattened);
                    GC.RemoveMemoryPressure(size);
                }
            }
            else
                Log(a.Literals.bji(), MessageKind.Error);
        }
        if (renderManaged)
        {
            // colorManaged records the outcome and decides which slot UpdatePanelBitmap shows. On
            // failure, slot 1's recorded size stays 0.
            if (colorManaged = ConvertBitmap(memoryDc, ref managed, bits, header, width, height, false, flattenAlpha))
            {
                managedBitmap = managed;
                bitmapSizes[1].Width = width;
                bitmapSizes[1].Height = height;
            }
        }
        DisplayNative.DeleteDC(memoryDc);
        DisplayNative.ReleaseDC(Handle, screenDc);
    }

    /// <summary>
    /// Opens a source profile from the image's embedded profile, else from a path in a user
    /// environment variable, else sRGB. The target is the printer or monitor profile, plus an
    /// optional proof profile. It builds a 2- or 3-profile transform and converts either the
    /// palette (under 16 bpp) or the pixels into convertBuffer, then writes the result into bitmap.
    /// It returns false after logging on any failure.
    /// </summary>
    private bool ConvertBitmap(IntPtr dc, ref IntPtr bitmap, IntPtr bits, IntPtr header, int width, int height, bool forPrinter, bool flattenAlpha = false)
    {
        // The header is copied into a local struct; the changes made to it further down never
        // touch the image's memory.
        BitmapV5Header info = (BitmapV5Header)Marshal.PtrToStructure(header, typeof(BitmapV5Header));
        // A custom printer profile replaces the driver name only while its menu item is checked.
        string printerProfileName = customPrinterProfileMenuItem.Checked ? printerProfile : printDocument.GetDriverName();
        ColorProfile sourceProfile = null;
        ColorProfile proofProfile = null;
        ColorProfile targetProfile = null;
        ColorTransform.ProfileList profiles = new ColorTransform.ProfileList();
        ColorTransform.IntentList intents = new ColorTransform.IntentList();
        uint profileCount = 2u;
        // Conversion options [0] and [1] each choose part of the transform flags; more bits are
        // added below for the three-profile Windows path.
        uint flags = (uint)((conversionOptions[0] ? 3 : 1) | (conversionOptions[1] ? 262144 : 0));
        IntPtr transform = IntPtr.Zero;
        try
        {
            try
            {
                // The embedded profile is read from the start of the image buffer plus the profile
                // offset, using the profile size; any failure moves on to the fallbacks.
                sourceProfile = new ColorProfile(currentImage.GetBufferStart() + (int)currentImage.GetProfileOffset(), currentImage.GetProfileSize());
            }
            catch
            {
                try
                {
                    sourceProfile = new ColorProfile(Environment.GetEnvironmentVariable(a.Literals.bjj(), EnvironmentVariableTarget.User));
                }
                catch
                {
                    sourceProfile = ColorProfile.CreateSrgbProfile();
                }
            }
            targetProfile = new ColorProfile(forPrinter ? printerProfileName : monitorProfile);
            // Proofing needs the soft-proof box enabled and checked. With dialog proofing, the
            // dialog's target profile is the proof profile. Otherwise the printer profile serves
            // as proof, and only for screen output, so printing never proofs against itself.
            if (softProofCheckBox.Enabled && softProofCheckBox.Checked)
            {
                if (proofingEnabled)
                    proofProfile = new ColorProfile(targetProfilePath);
                else if (!forPrinter)
                    proofProfile = new ColorProfile(printerProfileName);
            }
            // Profiles are chained source, then proof, then target, and profileCount tracks how
            // many were set.
            profiles.SetFirst(sourceProfile.GetHandle());
            if (proofProfile != null)
            {
                // Saved for UpdateTitle, and cleared when no proof is used so the title drops it.
                proofProfileDescription = proofProfile.GetDescription();
                profileCount = 3u;
                profiles.SetSecond(proofProfile.GetHandle());
                profiles.SetThird(targetProfile.GetHandle());
            }
            else
            {
                proofProfileDescription = null;
                profiles.SetSecond(targetProfile.GetHandle());
            }
            RenderIntent intent = forPrinter ? printerIntent : displayIntent;
            // The proof step uses the dialog's intent when dialog proofing is on, otherwise the
            // printer's preferred intent from QueryPrinterColorManagement.
            RenderIntent proofingIntent = proofingEnabled ? proofIntent : printerIntent;
            // Two profiles: the CMM follows the checkbox and both entries use the output intent.
            if (profileCount == 2u)
            {
                ColorProfileHelper.SelectCMM(alternateCmmCheckBox.Checked ? ColorProfileHelper.CmmSignature.Adobe : ColorProfileHelper.CmmSignature.Windows);
                intents.SetSecond(intent);
                intents.SetFirst(intent);
            }
            else if (alternateCmmCheckBox.Checked)
            {
                ColorProfileHelper.SelectCMM(ColorProfileHelper.CmmSignature.Adobe);
                intents.SetFirst(proofingIntent);
                intents.SetSecond(intent);
            }
            else
            {
                ColorProfileHelper.SelectCMM(ColorProfileHelper.CmmSignature.Windows);
                intents.SetSecond(proofingIntent);
                intents.SetFirst(proofingIntent);
                intents.SetThird(intent);
                if (intent != RenderIntent.AbsoluteColorimetric)
                    flags |= 131072u;
                flags |= 65536u;
            }
            transform = ColorTransform.CreateMultiProfileTransform(profiles, profileCount, intents, profileCount, flags, 0u);
            // Source stride is rounded up to 4 bytes per row: width 101 at 24 bpp gives 303,
            // padded to 304; at 16 bpp it gives 202, padded to 204. 32 bpp needs no padding, and
            // formats below 16 bpp keep the width.
            int stride = width;
            ColorTransform.BitmapFormat format;
            switch (info.BitCount)
            {
                case 24:
                    format = ColorTransform.BitmapFormat.BM_RGBTRIPLETS;
                    stride = stride * 3;
                    stride = stride + (4 - stride % 4) % 4;
                    break;
                case 16:
                    format = ColorTransform.BitmapFormat.BM_x555RGB;
                    stride = stride * 2;
                    stride = stride + (4 - stride % 4) % 4;
                    break;
                case 32:
                    format = ColorTransform.BitmapFormat.BM_xRGBQUADS;
                    stride = stride * 4;
                    break;
                default:
                    format = ColorTransform.BitmapFormat.BM_xRGBQUADS;
                    break;
            }
            // Checked only after the stride switch. Returning false still runs finally, which
            // resets the CMM and disposes the profiles.
            if (transform == IntPtr.Zero)
            {
                Log(a.Literals.bjk(), MessageKind.Error);
                return false;
            }
            // When the caller has no bitmap, a 32 bpp one of the image size is created here and
            // returned through the ref parameter.
            if (bitmap == IntPtr.Zero)
                bitmap = DisplayNative.CreateBitmap(width, height, 1u, 32u, IntPtr.Zero);
            IntPtr oldBitmap = DisplayNative.SelectObject(dc, bitmap);
            if (info.BitCount < 16)
            {
                // Palette size is ClrUsed, or 2^BitCount when ClrUsed is 0: an 8-bit image gives
                // 256 colours and 1024 bytes. The palette is taken to start right after the V5
                // structure. It is converted in a copy of header plus palette, and SetDIBits then
                // pairs the unchanged indices with the converted palette.
                int colors = info.ClrUsed == 0u ? (int)Math.Pow(2d, info.BitCount) : (int)info.ClrUsed;
                int paletteSize = colors * 4;
                int headerSize = Marshal.SizeOf(info) + paletteSize;
                IntPtr headerCopy = Marshal.AllocCoTaskMem(headerSize);
                MemoryNative.CopyMemory(headerCopy, header, headerSize);
                IntPtr palette = headerCopy + Marshal.SizeOf(info);
                ColorTransform.TranslateBitmapBits(transform, palette, format, colors, 1, paletteSize, palette, ColorTransform.BitmapFormat.BM_xRGBQUADS, paletteSize, IntPtr.Zero, 0u);
                DisplayNative.SetDIBits(dc, bitmap, 0u, (uint)height, bits, headerCopy, DisplayNative.ColorUsage.RgbColors);
                Marshal.FreeCoTaskMem(headerCopy);
            }
            else
            {
                // Images at least 500 rows tall are split into bands when option [2] is on. With
                // 1001 rows and 8 workers, 1001/8 = 125.125 rows each, so the truncated starts
                // give bands of 125 rows and the last one takes 126. Source offsets use the padded
                // stride, target offsets width*4.
                if (height >= 500 && conversionOptions[2])
                {
                    int workers = parallelOptions.MaxDegreeOfParallelism;
                    float rowsPerWorker = (float)height / workers;
                    Parallel.For(0, workers, parallelOptions, worker =>
                    {
                        float start = worker * rowsPerWorker;
                        int rows = (worker == workers - 1 ? height : (int)(start + rowsPerWorker)) - (int)start;
                        int sourceOffset = (int)start * stride;
                        int targetOffset = (int)start * width * 4;
                        ColorTransform.TranslateBitmapBits(transform, bits + sourceOffset, format, width, rows, stride, convertBuffer + targetOffset, ColorTransform.BitmapFormat.BM_xRGBQUADS, width * 4, IntPtr.Zero, 0u);
                    });
                }
                else
                    ColorTransform.TranslateBitmapBits(transform, bits, format, width, height, stride, convertBuffer, ColorTransform.BitmapFormat.BM_xRGBQUADS, width * 4, IntPtr.Zero, 0u);
                // When the display bitmap kept premultiplied alpha, the converted pixels are
                // premultiplied in place too, so both slots agree.
                if (flattenAlpha)
                {
                    IntPtr unused = IntPtr.Zero;
                    PremultiplyAlpha(convertBuffer, ref unused, width, height, false);
                }
                // The local header is rewritten as 32 bpp BI_BITFIELDS with 8-bit masks, so
                // SetDIBits reads convertBuffer in the BM_xRGBQUADS layout the transform wrote.
                info.Compression = CompressionKind.BI_BITFIELDS;
                info.RedMask = 0x00FF0000u;
                info.GreenMask = 0x0000FF00u;
                info.BlueMask = 0x000000FFu;
                info.AlphaMask = 0xFF000000u;
                info.BitCount = 32;
                // Pinning boxes a copy of the struct, so that copy's address is the header given
                // to SetDIBits.
                GCHandle handle = GCHandle.Alloc(info, GCHandleType.Pinned);
                IntPtr infoPointer = handle.AddrOfPinnedObject();
                DisplayNative.SetDIBits(dc, bitmap, 0u, (uint)height, convertBuffer, infoPointer, DisplayNative.ColorUsage.RgbColors);
                handle.Free();
            }
            DisplayNative.SelectObject(dc, oldBitmap);
            return true;
        }
        catch
        {
            // Any exception is logged and reported as false; the caller then shows the unconverted
            // bitmap.
            Log(a.Literals.bjl(), MessageKind.Error);
            return false;
        }
        finally
        {
            // The CMM selection is reset to the Windows default on every exit, so an alternate CMM
            // choice never outlasts one conversion.
            ColorProfileHelper.SelectCMM(ColorProfileHelper.CmmSignature.Windows);
            if (transform != IntPtr.Zero)
                ColorTransform.DeleteColorTransform(transform);
            if (sourceProfile != null)
                sourceProfile.Dispose();
            if (proofProfile != null)
                proofProfile.Dispose();
            if (targetProfile != null)
                targetProfile.Dispose();
        }
    }

    /// <summary>
    /// Premultiplies translucent pixels by their alpha value.
    /// </summary>
    /// <param name="width">Width of the image</param>
    /// <param name="height">Height of the image</param>
    /// <param name="copy">True to write into a newly allocated buffer instead of in place</param>
    /// <returns>True if the image has enough translucent pixels to keep the result.</returns>
    private bool PremultiplyAlpha(IntPtr bits, ref IntPtr filtered, int width, int height, bool copy = true)
    {
        // copy decides between writing into a new buffer and writing back into bits.
        IntPtr target = IntPtr.Zero;
        var pixelCount = width * height;
        var opaque = false;
        try
        {
            if (copy)
            {
                target = Marshal.AllocCoTaskMem(pixelCount * 4);
                GC.AddMemoryPressure(pixelCount * 4);
            }
            else
                target = bits;

            long transparencySum = 0;
            int transparentPixels = 0;

            // Each pixel with alpha below 255 is counted, its missing opacity summed, and its
            // colour premultiplied; opaque pixels are copied unchanged. Per-thread totals come
            // from the PixelStats seed and are merged at the end.
            Parallel.For(
                0, pixelCount, parallelOptions, () => default(PixelStats),
                (i, state, colors) =>
                {
                    // Four bytes per pixel, so pixel i starts at byte i << 2.
                    var offset = i << 2;
                    var color = Marshal.ReadInt32(bits, offset);
                    int opacity = (color >> 24) & 0xFF;
                    if (opacity < 255)
                    {
                        ++colors.TransparentPixels;
                        colors.TransparencySum += 255 - opacity;
                        // Red and green are scaled in place inside their shifted positions and
                        // masked back. Red 200 at alpha 128 gives (200<<16)/255 = 51400, times 128
                        // is 6579200, masked to 0x640000, which is 100. Blue multiplies first:
                        // 200*128/255 = 100. Alpha 0 gives black.
                        var red = ((color & 0x00FF0000) / 255 * opacity) & 0x00FF0000;
                        var green = ((color & 0x0000FF00) / 255 * opacity) & 0x0000FF00;
                        var blue = (color & 0x000000FF) * opacity / 255;
                        Marshal.WriteInt32(target, offset, (opacity << 24) | red | green | blue);
                    }
                    else
                        Marshal.WriteInt32(target, offset, color);
                    return colors;
                },
                colors =>
                {
                    // Thread-local totals are combined with Interlocked, because the finally
                    // delegate runs once per worker and may run concurrently.
                    Interlocked.Add(ref transparencySum, colors.TransparencySum);
                    Interlocked.Add(ref transparentPixels, colors.TransparentPixels);
                });

            // Above 1024 pixels, the image counts as opaque with at most 4 translucent pixels or
            // an average missing opacity under 4. For example, 2,000,000 pixels with 10 at alpha
            // 254 sum to 10, average 1, so opaque. Small images count as opaque only with no
            // translucent pixels at all.
            if (pixelCount > 1024)
                opaque = transparentPixels <= 4 || transparencySum / transparentPixels < 4L;
            else
                opaque = transparentPixels == 0;

            // An opaque result frees the copy and returns a zero pointer. In-place mode has
            // already overwritten the pixels either way.
            if (opaque && copy)
            {
                Marshal.FreeCoTaskMem(target);
                GC.RemoveMemoryPressure(pixelCount * 4);
                target = IntPtr.Zero;
            }
        }
        catch
        {
            // On any exception the result counts as opaque, and the copy, if one was allocated, is
            // freed.
            opaque = true;
            if (copy && target != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(target);
                GC.RemoveMemoryPressure(pixelCount * 4);
                target = IntPtr.Zero;
            }
        }
        filtered = target;
        return !opaque;
    }

    private void InitializeConversionMenu()
    {
        // Each item's Tag is its index in conversionOptions, CheckOnClick flips Checked, and
        // ConversionOption_Click copies the new state into the array.
        ToolStripMenuItem[] conversionItems = new ToolStripMenuItem[3] {
            new(a.Literals.bjm()) { Checked = conversionOptions[0], CheckOnClick = true, Tag = 0 },
            new(a.Literals.bjn()) { Checked = conversionOptions[1], CheckOnClick = true, Tag = 1 },
            new(a.Literals.bjo()) { Checked = conversionOptions[2], CheckOnClick = true, Tag = 2 },
        };
        foreach (ToolStripMenuItem item in conversionItems)
            item.Click += ConversionOption_Click;
        ToolStripMenuItem conversionMenuItem = new(a.Literals.bjp(), null, conversionItems);
        // Modify ToolStripMenuItems
        var anchor = contextMenu.Items.IndexOf(settingsMenuItem);
        // Inserted at settings+2, so on systems with the theme menu this item follows it.
        contextMenu.Items.Insert(anchor + 2, conversionMenuItem);
    }

    /// <summary>
    /// Both flags are reset first and stay false without a valid installed printer. Otherwise the
    /// DEVMODE's ICM method and preferred intent are read, and an information context is created
    /// for the device caps query. Color management counts as enabled when either the method or the
    /// caps value is nonzero, and as done by the system only for the SYSTEM method.
    /// </summary>
    private void QueryPrinterColorManagement()
    {
        printerIcmEnabled = printerIcmBySystem = false;
        if (PrintDialogDocument.GetHasPrinters() && PrinterSettings.InstalledPrinters.Count > 0 && printDocument.PrinterSettings.IsValid)
        {
            IntPtr devModeHandle = printDocument.PrinterSettings.GetHdevmode();
            IntPtr devModePointer = MemoryNative.GlobalLock(devModeHandle);
            DisplayNative.DevModeInfo devMode = (DisplayNative.DevModeInfo)Marshal.PtrToStructure(devModePointer, typeof(DisplayNative.DevModeInfo));
            IntPtr informationContext = DisplayNative.CreateIC(a.Literals.bde(), printDocument.PrinterSettings.PrinterName, null, devModePointer);
            int colorCaps = GetDeviceCaps(informationContext, COLORMGMTCAPS);
            DisplayNative.DeleteDC(informationContext);
            printerIcmEnabled = devMode.IcmMethod != 0 || colorCaps != 0;
            printerIcmBySystem = devMode.IcmMethod == DisplayNative.IcmMethodType.SYSTEM;
            printerIntent = devMode.PreferredIntent;
            Log(string.Format(a.Literals.bjq(), new object[] { printDocument.PrinterSettings.PrinterName, devMode.IcmMethod, (ColorManagementCaps)colorCaps, printerIntent }), MessageKind.Information);
            // GetHdevmode returns a copy owned by the caller, so it is freed here once the values
            // are read.
            MemoryNative.GlobalFree(devModeHandle);
        }
    }

    /// <summary>
    /// Both option boxes depend on colour management being on. The alternate CMM box also needs
    /// that CMM to be present, and soft proofing needs dialog proofing or printer colour
    /// management.
    /// </summary>
    private void UpdateCheckBoxStates()
    {
        bool enabled = colorManagementCheckBox.Checked;
        alternateCmmCheckBox.Enabled = enabled && ColorProfileHelper.HasAlternateCmm;
        softProofCheckBox.Enabled = enabled && (proofingEnabled || printerIcmEnabled);
    }

    private void Log(string message, MessageKind kind = MessageKind.Information)
    {
        // The marker is picked by the kind's value: Information '-', Warning '=', Error '*',
        // Critical '!', Other ':'. The heading is padded to 80 characters with that marker.
        char marker = new char[] { '-', '=', '*', '!', ':' }[(int)kind];
        string heading = string.Format(a.Literals.bjr(), marker, kind.ToString(), DateTime.Now).PadRight(80, marker);
        // The caret is moved to the end of the text and the message inserted there, which appends
        // without resetting the whole text. A leading separator is added only when the box already
        // holds text.
        int length = MessageNative.SendMessage(logTextBox.Handle, WindowMessage.WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero);
        MessageNative.SendMessage(logTextBox.Handle, WindowMessage.EM_SETSEL, (IntPtr)length, (IntPtr)length);
        message = string.Format(a.Literals.bjs(), length > 0 ? a.Literals.bjt() : a.Literals.bbe(), heading, message);
        // wParam 1 makes the replacement undoable.
        MessageNative.SendMessage(logTextBox.Handle, WindowMessage.EM_REPLACESEL, (IntPtr)1, lineEndingRegex.Replace(message + a.Literals.bjt(), a.Literals.bju()));
    }

    /// <summary>
    /// Writes rawData either as is or, for clipboard DIBs, behind a computed bitmap file header.
    /// The title shows progress while writing. Any failure shows a message box and a log entry, and
    /// the title is restored in finally.
    /// </summary>
    private void SaveRawData(string path, bool asBitmapFile)
    {
        if (currentImage != null && rawData != null)
        {
            string title = Text;
            Text = string.Format(a.Literals.bjv(), Path.GetFileName(path));
            try
            {
                if (asBitmapFile)
                {
                    GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
                    try
                    {
                        BitmapFileHeader fileHeader = default(BitmapFileHeader);
                        int fileHeaderSize = Marshal.SizeOf(fileHeader);
                        BitmapV5Header infoHeader = (BitmapV5Header)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(BitmapV5Header));
                        // The pin is released as soon as the header has been copied out; the
                        // handle variable is reused further down for the header bytes.
                        handle.Free();
                        fileHeader.SignatureB = 66;
                        fileHeader.SignatureM = 77;
                        fileHeader.FileSize = (uint)(fileHeaderSize + rawData.Length);
                        // The pixel offset starts at the info header size. For headers larger than
                        // 40 bytes it adds the palette: ClrUsed entries, or 2^BitCount when
                        // ClrUsed is 0 and BitCount is at most 8, times 4. A 124-byte header at 8
                        // bpp with ClrUsed 0 gives 124 + 1024 = 1148.
                        fileHeader.OffBits = infoHeader.Size;
                        if (infoHeader.Size > 40u)
                        {
                            fileHeader.OffBits += (infoHeader.ClrUsed == 0u && infoHeader.BitCount <= 8 ? 1u << infoHeader.BitCount : infoHeader.ClrUsed) * 4u;
                            // For a 124-byte header whose embedded profile starts before the end
                            // of the pixel data, the offset is moved past the profile.
                            if (infoHeader.Size == 124u && infoHeader.ProfileSize > 0u && infoHeader.ProfileData < fileHeader.OffBits + infoHeader.SizeImage)
                                fileHeader.OffBits = Math.Max(fileHeader.OffBits, infoHeader.ProfileData) + infoHeader.ProfileSize;
                        }
                        // The offset is clamped so the pixel data ends exactly at the end of
                        // rawData. Then the file header's own size is added, since offsets in the
                        // file count from its first byte.
                        if (fileHeader.OffBits + infoHeader.SizeImage > rawData.Length)
                            fileHeader.OffBits = (uint)(rawData.Length - (long)infoHeader.SizeImage);
                        fileHeader.OffBits += (uint)fileHeaderSize;
                        using (FileStream stream = new FileStream(path, FileMode.Create))
                        using (BinaryWriter writer = new BinaryWriter(stream))
                        {
                            byte[] headerBytes = new byte[fileHeaderSize];
                            handle = GCHandle.Alloc(headerBytes, GCHandleType.Pinned);
                            Marshal.StructureToPtr(fileHeader, handle.AddrOfPinnedObject(), false);
                            writer.Write(headerBytes, 0, headerBytes.Length);
                            writer.Write(rawData, 0, rawData.Length);
                            handle.Free();
                        }
                    }
                    catch (Exception)
                    {
                        // Releases whichever pin is still held and rethrows to the outer catch,
                        // which reports the failure.
                        if (handle.IsAllocated)
                            handle.Free();
                        throw;
                    }
                }
                else
                    File.WriteAllBytes(path, rawData);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, string.Format(a.Literals.bjw(), Path.GetFileName(path)), a.Literals.bdg(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Log(string.Format(a.Literals.biu(), path, e.Message), MessageKind.Error);
            }
            finally
            {
                Text = title;
            }
        }
    }

    private void OpenNewWindow()
    {
        // The new process gets the current settings as its command line, so ApplyOptions in that
        // process reproduces this window's options.
        Process.Start(Assembly.GetEntryAssembly().Location, BuildSettingsString());
    }

    protected override void Dispose(bool disposing)
    {
        // Frees the designer container, which owns the context menu, error provider and tool tip.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer-style layout. It builds the menu tree, toolbar, slider, split panel, info table and
    /// log box, setting initial Checked states and the Tag scale values that Scale_Click and
    /// PrintDocument_ScaleChanged read.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        contextMenu = new ContextMenuStrip(components);
        newWindowMenuItem = new ToolStripMenuItem();
        separator0 = new ToolStripSeparator();
        nextMenuItem = new ToolStripMenuItem();
        previousMenuItem = new ToolStripMenuItem();
        reverseNavigationMenuItem = new ToolStripMenuItem();
        separator1 = new ToolStripSeparator();
        colorManagementMenuItem = new ToolStripMenuItem();
        fullScreenMenuItem = new ToolStripMenuItem();
        topMostMenuItem = new ToolStripMenuItem();
        showControlsMenuItem = new ToolStripMenuItem();
        toolbarMenuItem = new ToolStripMenuItem();
        infoPanelMenuItem = new ToolStripMenuItem();
        showSliderMenuItem = new ToolStripMenuItem();
        sliderForFoldersMenuItem = new ToolStripMenuItem();
        readAsStreamMenuItem = new ToolStripMenuItem();
        filterSupportedMenuItem = new ToolStripMenuItem();
        separator2 = new ToolStripSeparator();
        saveAsMenuItem = new ToolStripMenuItem();
        settingsMenuItem = new ToolStripMenuItem();
        saveSettingsMenuItem = new ToolStripMenuItem();
        clearSettingsMenuItem = new ToolStripMenuItem();
        colorSetupMenuItem = new ToolStripMenuItem();
        pageSetupMenuItem = new ToolStripMenuItem();
        printMenuItem = new ToolStripMenuItem();
        actualScaleMenuItem = new ToolStripMenuItem();
        fitScaleMenuItem = new ToolStripMenuItem();
        fillScaleMenuItem = new ToolStripMenuItem();
        separator4 = new ToolStripSeparator();
        exitMenuItem = new ToolStripMenuItem();
        toolbarPanel = new FlowLayoutPanel();
        previousButton = new Button();
        nextButton = new Button();
        colorManagementCheckBox = new CheckBox();
        alternateCmmCheckBox = new CheckBox();
        softProofCheckBox = new CheckBox();
        imagePanel = new ImagePanel();
        positionSlider = new ValueSlider();
        splitContainer = new SplitContainer();
        infoTable = new TableLayoutPanel();
        profileSizeLabel = new Label();
        profileOffsetLabel = new Label();
        colorSpaceLabel = new Label();
        headerTypeLabel = new Label();
        widthLabel = new Label();
        headerTypeTextBox = new TextBox();
        widthTextBox = new TextBox();
        heightLabel = new Label();
        planesLabel = new Label();
        bitCountLabel = new Label();
        compressionLabel = new Label();
        imageSizeLabel = new Label();
        heightTextBox = new TextBox();
        planesTextBox = new TextBox();
        bitCountTextBox = new TextBox();
        compressionTextBox = new TextBox();
        imageSizeTextBox = new TextBox();
        colorSpaceTextBox = new TextBox();
        profileOffsetTextBox = new TextBox();
        profileSizeTextBox = new TextBox();
        logTextBox = new TextBox();
        errorProvider = new ErrorProvider(components);
        toolTip = new ToolTip(components);
        separator3 = new ToolStripSeparator();
        copyMenuItem = new ToolStripMenuItem();
        pasteMenuItem = new ToolStripMenuItem();
        printerProfileMenuItem = new ToolStripMenuItem();
        customPrinterProfileMenuItem = new ToolStripMenuItem();
        printUnmanagedMenuItem = new ToolStripMenuItem();
        printSystemManagedOnlyMenuItem = new ToolStripMenuItem();
        separator5 = new ToolStripSeparator();
        actualSizeMenuItem = new ToolStripMenuItem();
        fitWindowMenuItem = new ToolStripMenuItem();
        fitWindowOnLoadMenuItem = new ToolStripMenuItem();
        fitWindowOnZoomMenuItem = new ToolStripMenuItem();
        contextMenu.SuspendLayout();
        toolbarPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)positionSlider).BeginInit();
        splitContainer.SuspendLayout();
        imagePanel.SuspendLayout();
        infoTable.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)errorProvider).BeginInit();
        SuspendLayout();
        //
        // contextMenu
        //
        contextMenu.Items.AddRange(new ToolStripItem[] {
            newWindowMenuItem, separator0, nextMenuItem, previousMenuItem, reverseNavigationMenuItem, separator5,
            actualSizeMenuItem, fitWindowMenuItem, separator3, copyMenuItem, pasteMenuItem, separator1,
            colorManagementMenuItem, fullScreenMenuItem, topMostMenuItem, showControlsMenuItem, toolbarMenuItem,
            infoPanelMenuItem, showSliderMenuItem, readAsStreamMenuItem, filterSupportedMenuItem, separator2,
            saveAsMenuItem, settingsMenuItem, colorSetupMenuItem, printerProfileMenuItem, pageSetupMenuItem,
            printMenuItem, separator4, exitMenuItem });
        contextMenu.Name = a.Literals.bjx();
        contextMenu.Size = new Size(239, 242);
        //
        // previousMenuItem
        //
        previousMenuItem.Name = a.Literals.bjy();
        previousMenuItem.Size = new Size(238, 22);
        previousMenuItem.Text = a.Literals.bjz();
        //
        // newWindowMenuItem
        //
        newWindowMenuItem.Name = a.Literals.bka();
        newWindowMenuItem.ShortcutKeys = Keys.N | Keys.Control;
        newWindowMenuItem.Size = new Size(238, 22);
        newWindowMenuItem.Text = a.Literals.bkb();
        //
        // separator0
        //
        separator0.Name = a.Literals.bkc();
        separator0.Size = new Size(333, 6);
        //
        // nextMenuItem
        //
        nextMenuItem.Name = a.Literals.bkd();
        nextMenuItem.Size = new Size(238, 22);
        nextMenuItem.Text = a.Literals.bke();
        //
        // reverseNavigationMenuItem
        //
        reverseNavigationMenuItem.Checked = false;
        reverseNavigationMenuItem.CheckOnClick = true;
        reverseNavigationMenuItem.CheckState = CheckState.Unchecked;
        reverseNavigationMenuItem.Name = a.Literals.bkf();
        reverseNavigationMenuItem.ShortcutKeyDisplayString = a.Literals.bkg();
        reverseNavigationMenuItem.Size = new Size(238, 22);
        reverseNavigationMenuItem.Text = a.Literals.bkh();
        //
        // separator1
        //
        separator1.Name = a.Literals.bki();
        separator1.Size = new Size(235, 6);
        //
        // colorManagementMenuItem
        //
        colorManagementMenuItem.Checked = true;
        colorManagementMenuItem.CheckOnClick = true;
        colorManagementMenuItem.CheckState = CheckState.Checked;
        colorManagementMenuItem.Name = a.Literals.bkj();
        colorManagementMenuItem.ShortcutKeyDisplayString = a.Literals.bkk();
        colorManagementMenuItem.Size = new Size(238, 22);
        colorManagementMenuItem.Text = a.Literals.bkl();
        //
        // fullScreenMenuItem
        //
        fullScreenMenuItem.Checked = false;
        fullScreenMenuItem.CheckOnClick = true;
        fullScreenMenuItem.CheckState = CheckState.Unchecked;
        fullScreenMenuItem.Name = a.Literals.bkm();
        fullScreenMenuItem.ShortcutKeyDisplayString = a.Literals.bkn();
        fullScreenMenuItem.Size = new Size(238, 22);
        fullScreenMenuItem.Text = a.Literals.bko();
        //
        // topMostMenuItem
        //
        topMostMenuItem.Checked = true;
        topMostMenuItem.CheckOnClick = true;
        topMostMenuItem.CheckState = CheckState.Checked;
        topMostMenuItem.Name = a.Literals.bkp();
        topMostMenuItem.ShortcutKeyDisplayString = a.Literals.bkq();
        topMostMenuItem.Size = new Size(238, 22);
        topMostMenuItem.Text = a.Literals.bkr();
        //
        // showControlsMenuItem
        //
        showControlsMenuItem.Checked = true;
        showControlsMenuItem.CheckOnClick = true;
        showControlsMenuItem.CheckState = CheckState.Checked;
        showControlsMenuItem.Name = a.Literals.bks();
        showControlsMenuItem.ShortcutKeyDisplayString = a.Literals.bkt();
        showControlsMenuItem.Size = new Size(238, 22);
        showControlsMenuItem.Text = a.Literals.bku();
        //
        // toolbarMenuItem
        //
        toolbarMenuItem.Checked = true;
        toolbarMenuItem.CheckOnClick = true;
        toolbarMenuItem.CheckState = CheckState.Checked;
        toolbarMenuItem.Name = a.Literals.bkv();
        toolbarMenuItem.ShortcutKeyDisplayString = a.Literals.bkw();
        toolbarMenuItem.Size = new Size(238, 22);
        toolbarMenuItem.Text = a.Literals.bkx();
        //
        // infoPanelMenuItem
        //
        infoPanelMenuItem.Checked = true;
        infoPanelMenuItem.CheckOnClick = true;
        infoPanelMenuItem.CheckState = CheckState.Unchecked;
        infoPanelMenuItem.Name = a.Literals.bky();
        infoPanelMenuItem.ShortcutKeyDisplayString = a.Literals.bkz();
        infoPanelMenuItem.Size = new Size(238, 22);
        infoPanelMenuItem.Text = a.Literals.bla();
        //
        // showSliderMenuItem
        //
        showSliderMenuItem.CheckOnClick = true;
        showSliderMenuItem.DropDownItems.AddRange(new ToolStripItem[] { sliderForFoldersMenuItem });
        showSliderMenuItem.Name = a.Literals.blb();
        showSliderMenuItem.Size = new Size(218, 22);
        showSliderMenuItem.Text = a.Literals.blc();
        //
        // sliderForFoldersMenuItem
        //
        sliderForFoldersMenuItem.Checked = true;
        sliderForFoldersMenuItem.CheckOnClick = true;
        sliderForFoldersMenuItem.CheckState = CheckState.Checked;
        sliderForFoldersMenuItem.Name = a.Literals.bld();
        sliderForFoldersMenuItem.Size = new Size(182, 22);
        sliderForFoldersMenuItem.Text = a.Literals.ble();
        //
        // readAsStreamMenuItem
        //
        readAsStreamMenuItem.Checked = true;
        readAsStreamMenuItem.CheckOnClick = true;
        readAsStreamMenuItem.CheckState = CheckState.Unchecked;
        readAsStreamMenuItem.Name = a.Literals.blf();
        readAsStreamMenuItem.Size = new Size(238, 22);
        readAsStreamMenuItem.Text = a.Literals.blg();
        //
        // filterSupportedMenuItem
        //
        filterSupportedMenuItem.Checked = true;
        filterSupportedMenuItem.CheckOnClick = true;
        filterSupportedMenuItem.CheckState = CheckState.Checked;
        filterSupportedMenuItem.Name = a.Literals.blh();
        filterSupportedMenuItem.Size = new Size(238, 22);
        filterSupportedMenuItem.Text = a.Literals.bli();
        //
        // separator2
        //
        separator2.Name = a.Literals.blj();
        separator2.Size = new Size(235, 6);
        //
        // saveAsMenuItem
        //
        saveAsMenuItem.Enabled = false;
        saveAsMenuItem.Name = a.Literals.blk();
        saveAsMenuItem.ShortcutKeyDisplayString = a.Literals.bll();
        saveAsMenuItem.Size = new Size(238, 22);
        saveAsMenuItem.Text = a.Literals.blm();
        //
        // settingsMenuItem
        //
        settingsMenuItem.DropDownItems.AddRange(new ToolStripItem[] { saveSettingsMenuItem, clearSettingsMenuItem });
        settingsMenuItem.Name = a.Literals.bln();
        settingsMenuItem.Size = new Size(218, 22);
        settingsMenuItem.Text = a.Literals.blo();
        //
        // saveSettingsMenuItem
        //
        saveSettingsMenuItem.Name = a.Literals.blp();
        saveSettingsMenuItem.Size = new Size(172, 22);
        saveSettingsMenuItem.Text = a.Literals.blq();
        //
        // clearSettingsMenuItem
        //
        clearSettingsMenuItem.Name = a.Literals.blr();
        clearSettingsMenuItem.Size = new Size(172, 22);
        clearSettingsMenuItem.Text = a.Literals.bls();
        //
        // colorSetupMenuItem
        //
        colorSetupMenuItem.Name = a.Literals.blt();
        colorSetupMenuItem.Size = new Size(238, 22);
        colorSetupMenuItem.Text = a.Literals.blu();
        //
        // pageSetupMenuItem
        //
        pageSetupMenuItem.Name = a.Literals.blv();
        pageSetupMenuItem.Size = new Size(238, 22);
        pageSetupMenuItem.Text = a.Literals.blw();
        //
        // printMenuItem
        //
        printMenuItem.DropDownItems.AddRange(new ToolStripItem[] { actualScaleMenuItem, fitScaleMenuItem, fillScaleMenuItem });
        printMenuItem.Name = a.Literals.blx();
        printMenuItem.Size = new Size(238, 22);
        printMenuItem.Text = a.Literals.bly();
        //
        // actualScaleMenuItem
        //
        actualScaleMenuItem.Name = a.Literals.blz();
        actualScaleMenuItem.Size = new Size(232, 22);
        actualScaleMenuItem.Tag = 1f;
        actualScaleMenuItem.Text = a.Literals.bma();
        //
        // fitScaleMenuItem
        //
        fitScaleMenuItem.Name = a.Literals.bmb();
        fitScaleMenuItem.Size = new Size(232, 22);
        fitScaleMenuItem.Tag = 0f;
        fitScaleMenuItem.Text = a.Literals.bmc();
        //
        // fillScaleMenuItem
        //
        fillScaleMenuItem.Name = a.Literals.bmd();
        fillScaleMenuItem.Size = new Size(232, 22);
        fillScaleMenuItem.Tag = -1f;
        fillScaleMenuItem.Text = a.Literals.bme();
        //
        // separator4
        //
        separator4.Name = a.Literals.bmf();
        separator4.Size = new Size(235, 6);
        //
        // exitMenuItem
        //
        exitMenuItem.Name = a.Literals.bmg();
        exitMenuItem.ShortcutKeyDisplayString = a.Literals.bmh();
        exitMenuItem.Size = new Size(238, 22);
        exitMenuItem.Text = a.Literals.bmi();
        //
        // toolbarPanel
        //
        toolbarPanel.AutoSize = true;
        toolbarPanel.Controls.Add(previousButton);
        toolbarPanel.Controls.Add(nextButton);
        toolbarPanel.Controls.Add(colorManagementCheckBox);
        toolbarPanel.Controls.Add(alternateCmmCheckBox);
        toolbarPanel.Controls.Add(softProofCheckBox);
        toolbarPanel.Dock = DockStyle.Top;
        toolbarPanel.Location = new Point(0, 0);
        toolbarPanel.Margin = new Padding(0);
        toolbarPanel.Name = a.Literals.bmj();
        toolbarPanel.Size = new Size(639, 37);
        toolbarPanel.TabIndex = 7;
        toolbarPanel.WrapContents = false;
        //
        // previousButton
        //
        previousButton.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        previousButton.AutoSize = true;
        previousButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        previousButton.Font = new Font(a.Literals.bmk(), 12f);
        previousButton.Location = new Point(8, 4);
        previousButton.Margin = new Padding(8, 4, 0, 4);
        previousButton.Name = a.Literals.bml();
        previousButton.Size = new Size(35, 29);
        previousButton.TabIndex = 3;
        previousButton.Text = a.Literals.bmm();
        previousButton.UseVisualStyleBackColor = true;
        //
        // nextButton
        //
        nextButton.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        nextButton.AutoSize = true;
        nextButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        nextButton.Font = new Font(a.Literals.bmk(), 12f);
        nextButton.Location = new Point(51, 4);
        nextButton.Margin = new Padding(8, 4, 0, 4);
        nextButton.Name = a.Literals.bmn();
        nextButton.Size = new Size(35, 29);
        nextButton.TabIndex = 4;
        nextButton.Text = a.Literals.bmo();
        nextButton.UseVisualStyleBackColor = true;
        //
        // colorManagementCheckBox
        //
        colorManagementCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        colorManagementCheckBox.AutoSize = true;
        colorManagementCheckBox.Checked = true;
        colorManagementCheckBox.CheckState = CheckState.Checked;
        colorManagementCheckBox.Location = new Point(102, 4);
        colorManagementCheckBox.Margin = new Padding(16, 4, 0, 4);
        colorManagementCheckBox.Name = a.Literals.bmp();
        colorManagementCheckBox.Size = new Size(77, 29);
        colorManagementCheckBox.TabIndex = 1;
        colorManagementCheckBox.Text = a.Literals.bmq();
        colorManagementCheckBox.UseVisualStyleBackColor = true;
        //
        // alternateCmmCheckBox
        //
        alternateCmmCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        alternateCmmCheckBox.AutoSize = true;
        alternateCmmCheckBox.Location = new Point(187, 4);
        alternateCmmCheckBox.Margin = new Padding(8, 4, 0, 4);
        alternateCmmCheckBox.Name = a.Literals.bmr();
        alternateCmmCheckBox.Size = new Size(119, 29);
        alternateCmmCheckBox.TabIndex = 2;
        alternateCmmCheckBox.Text = a.Literals.bms();
        alternateCmmCheckBox.UseVisualStyleBackColor = true;
        //
        // softProofCheckBox
        //
        softProofCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        softProofCheckBox.AutoSize = true;
        softProofCheckBox.Location = new Point(314, 4);
        softProofCheckBox.Margin = new Padding(8, 4, 0, 4);
        softProofCheckBox.Name = a.Literals.bmt();
        softProofCheckBox.Size = new Size(136, 29);
        softProofCheckBox.TabIndex = 5;
        softProofCheckBox.Text = a.Literals.bmu();
        softProofCheckBox.UseVisualStyleBackColor = true;
        //
        // positionSlider
        //
        positionSlider.Dock = DockStyle.Bottom;
        positionSlider.Enabled = false;
        positionSlider.Location = new Point(0, 417);
        positionSlider.Margin = new Padding(0);
        positionSlider.Name = a.Literals.bmv();
        positionSlider.Padding = new Padding(6, 10, 6, 10);
        positionSlider.Size = new Size(639, 28);
        positionSlider.TabIndex = 8;
        //
        // splitContainer
        //
        splitContainer.Dock = DockStyle.Fill;
        splitContainer.FixedPanel = FixedPanel.Panel2;
        splitContainer.Name = a.Literals.bmw();
        splitContainer.Orientation = Orientation.Vertical;
        splitContainer.Panel1.Controls.Add(imagePanel);
        splitContainer.Panel2.Controls.Add(infoTable);
        splitContainer.Panel1.Padding = new Padding(0);
        splitContainer.Panel2.Padding = new Padding(0, 0, 4, 4);
        //
        // imagePanel
        //
        imagePanel.AutoScroll = true;
        imagePanel.BackColor = SystemColors.AppWorkspace;
        imagePanel.ContextMenuStrip = contextMenu;
        imagePanel.Dock = DockStyle.Fill;
        imagePanel.SetActualSize(false);
        imagePanel.Location = new Point(4, 0);
        imagePanel.Margin = new Padding(0);
        imagePanel.Name = a.Literals.bmx();
        imagePanel.Size = new Size(435, 404);
        imagePanel.TabIndex = 8;
        imagePanel.TabStop = true;
        //
        // infoTable
        //
        infoTable.AutoSize = true;
        infoTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        infoTable.ColumnCount = 2;
        infoTable.ColumnStyles.Add(new ColumnStyle());
        infoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        infoTable.Controls.Add(profileSizeLabel, 0, 9);
        infoTable.Controls.Add(profileOffsetLabel, 0, 8);
        infoTable.Controls.Add(colorSpaceLabel, 0, 7);
        infoTable.Controls.Add(headerTypeLabel, 0, 0);
        infoTable.Controls.Add(widthLabel, 0, 1);
        infoTable.Controls.Add(headerTypeTextBox, 1, 0);
        infoTable.Controls.Add(widthTextBox, 1, 1);
        infoTable.Controls.Add(heightLabel, 0, 2);
        infoTable.Controls.Add(planesLabel, 0, 3);
        infoTable.Controls.Add(bitCountLabel, 0, 4);
        infoTable.Controls.Add(compressionLabel, 0, 5);
        infoTable.Controls.Add(imageSizeLabel, 0, 6);
        infoTable.Controls.Add(heightTextBox, 1, 2);
        infoTable.Controls.Add(planesTextBox, 1, 3);
        infoTable.Controls.Add(bitCountTextBox, 1, 4);
        infoTable.Controls.Add(compressionTextBox, 1, 5);
        infoTable.Controls.Add(imageSizeTextBox, 1, 6);
        infoTable.Controls.Add(colorSpaceTextBox, 1, 7);
        infoTable.Controls.Add(profileOffsetTextBox, 1, 8);
        infoTable.Controls.Add(profileSizeTextBox, 1, 9);
        infoTable.Controls.Add(logTextBox, 0, 10);
        infoTable.Dock = DockStyle.Fill;
        infoTable.Name = a.Literals.bmy();
        infoTable.RowCount = 11;
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle());
        infoTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        infoTable.TabIndex = 2;
        //
        // profileSizeLabel
        //
        profileSizeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        profileSizeLabel.AutoSize = true;
        profileSizeLabel.Location = new Point(17, 207);
        profileSizeLabel.Margin = new Padding(0);
        profileSizeLabel.Name = a.Literals.bmz();
        profileSizeLabel.Size = new Size(59, 23);
        profileSizeLabel.TabIndex = 19;
        profileSizeLabel.Text = a.Literals.bna();
        profileSizeLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // profileOffsetLabel
        //
        profileOffsetLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        profileOffsetLabel.AutoSize = true;
        profileOffsetLabel.Location = new Point(14, 184);
        profileOffsetLabel.Margin = new Padding(0);
        profileOffsetLabel.Name = a.Literals.bnb();
        profileOffsetLabel.Size = new Size(62, 23);
        profileOffsetLabel.TabIndex = 18;
        profileOffsetLabel.Text = a.Literals.bnc();
        profileOffsetLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // colorSpaceLabel
        //
        colorSpaceLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        colorSpaceLabel.AutoSize = true;
        colorSpaceLabel.Location = new Point(31, 161);
        colorSpaceLabel.Margin = new Padding(0);
        colorSpaceLabel.Name = a.Literals.bnd();
        colorSpaceLabel.Size = new Size(45, 23);
        colorSpaceLabel.TabIndex = 17;
        colorSpaceLabel.Text = a.Literals.bne();
        colorSpaceLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // headerTypeLabel
        //
        headerTypeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        headerTypeLabel.AutoSize = true;
        headerTypeLabel.Location = new Point(35, 0);
        headerTypeLabel.Margin = new Padding(0);
        headerTypeLabel.Name = a.Literals.bnf();
        headerTypeLabel.Size = new Size(41, 23);
        headerTypeLabel.TabIndex = 0;
        headerTypeLabel.Text = a.Literals.bng();
        headerTypeLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // widthLabel
        //
        widthLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        widthLabel.AutoSize = true;
        widthLabel.Location = new Point(43, 23);
        widthLabel.Margin = new Padding(0);
        widthLabel.Name = a.Literals.bnh();
        widthLabel.Size = new Size(33, 23);
        widthLabel.TabIndex = 1;
        widthLabel.Text = a.Literals.bni();
        widthLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // headerTypeTextBox
        //
        headerTypeTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        headerTypeTextBox.Enabled = false;
        headerTypeTextBox.ImeMode = ImeMode.Off;
        headerTypeTextBox.Location = new Point(76, 2);
        headerTypeTextBox.Margin = new Padding(0, 2, 0, 2);
        headerTypeTextBox.Name = a.Literals.bnj();
        headerTypeTextBox.Size = new Size(120, 19);
        headerTypeTextBox.TabIndex = 2;
        //
        // widthTextBox
        //
        widthTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        widthTextBox.Enabled = false;
        widthTextBox.ImeMode = ImeMode.Off;
        widthTextBox.Location = new Point(76, 25);
        widthTextBox.Margin = new Padding(0, 2, 0, 2);
        widthTextBox.Name = a.Literals.bnk();
        widthTextBox.Size = new Size(120, 19);
        widthTextBox.TabIndex = 3;
        //
        // heightLabel
        //
        heightLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        heightLabel.AutoSize = true;
        heightLabel.Location = new Point(38, 46);
        heightLabel.Margin = new Padding(0);
        heightLabel.Name = a.Literals.bnl();
        heightLabel.Size = new Size(38, 23);
        heightLabel.TabIndex = 4;
        heightLabel.Text = a.Literals.bnm();
        heightLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // planesLabel
        //
        planesLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        planesLabel.AutoSize = true;
        planesLabel.Location = new Point(37, 69);
        planesLabel.Margin = new Padding(0);
        planesLabel.Name = a.Literals.bnn();
        planesLabel.Size = new Size(39, 23);
        planesLabel.TabIndex = 5;
        planesLabel.Text = a.Literals.bno();
        planesLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // bitCountLabel
        //
        bitCountLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        bitCountLabel.AutoSize = true;
        bitCountLabel.Location = new Point(26, 92);
        bitCountLabel.Margin = new Padding(0);
        bitCountLabel.Name = a.Literals.bnp();
        bitCountLabel.Size = new Size(50, 23);
        bitCountLabel.TabIndex = 6;
        bitCountLabel.Text = a.Literals.bnq();
        bitCountLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // compressionLabel
        //
        compressionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        compressionLabel.AutoSize = true;
        compressionLabel.Location = new Point(5, 115);
        compressionLabel.Margin = new Padding(0);
        compressionLabel.Name = a.Literals.bnr();
        compressionLabel.Size = new Size(71, 23);
        compressionLabel.TabIndex = 7;
        compressionLabel.Text = a.Literals.bns();
        compressionLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // imageSizeLabel
        //
        imageSizeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        imageSizeLabel.AutoSize = true;
        imageSizeLabel.Location = new Point(20, 138);
        imageSizeLabel.Margin = new Padding(0);
        imageSizeLabel.Name = a.Literals.bnt();
        imageSizeLabel.Size = new Size(56, 23);
        imageSizeLabel.TabIndex = 8;
        imageSizeLabel.Text = a.Literals.bnu();
        imageSizeLabel.TextAlign = ContentAlignment.MiddleRight;
        //
        // heightTextBox
        //
        heightTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        heightTextBox.Enabled = false;
        heightTextBox.ImeMode = ImeMode.Off;
        heightTextBox.Location = new Point(76, 48);
        heightTextBox.Margin = new Padding(0, 2, 0, 2);
        heightTextBox.Name = a.Literals.bnv();
        heightTextBox.TabIndex = 9;
        //
        // planesTextBox
        //
        planesTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        planesTextBox.Enabled = false;
        planesTextBox.ImeMode = ImeMode.Off;
        planesTextBox.Location = new Point(76, 71);
        planesTextBox.Margin = new Padding(0, 2, 0, 2);
        planesTextBox.Name = a.Literals.bnw();
        planesTextBox.TabIndex = 10;
        //
        // bitCountTextBox
        //
        bitCountTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        bitCountTextBox.Enabled = false;
        bitCountTextBox.ImeMode = ImeMode.Off;
        bitCountTextBox.Location = new Point(76, 94);
        bitCountTextBox.Margin = new Padding(0, 2, 0, 2);
        bitCountTextBox.Name = a.Literals.bnx();
        bitCountTextBox.TabIndex = 11;
        //
        // compressionTextBox
        //
        compressionTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        compressionTextBox.Enabled = false;
        compressionTextBox.ImeMode = ImeMode.Off;
        compressionTextBox.Location = new Point(76, 117);
        compressionTextBox.Margin = new Padding(0, 2, 0, 2);
        compressionTextBox.Name = a.Literals.bny();
        compressionTextBox.TabIndex = 12;
        //
        // imageSizeTextBox
        //
        imageSizeTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        imageSizeTextBox.Enabled = false;
        imageSizeTextBox.ImeMode = ImeMode.Off;
        imageSizeTextBox.Location = new Point(76, 140);
        imageSizeTextBox.Margin = new Padding(0, 2, 0, 2);
        imageSizeTextBox.Name = a.Literals.bnz();
        imageSizeTextBox.TabIndex = 13;
        //
        // colorSpaceTextBox
        //
        colorSpaceTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        colorSpaceTextBox.Enabled = false;
        colorSpaceTextBox.ImeMode = ImeMode.Off;
        colorSpaceTextBox.Location = new Point(76, 163);
        colorSpaceTextBox.Margin = new Padding(0, 2, 0, 2);
        colorSpaceTextBox.Name = a.Literals.boa();
        colorSpaceTextBox.TabIndex = 14;
        //
        // profileOffsetTextBox
        //
        profileOffsetTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        profileOffsetTextBox.Enabled = false;
        profileOffsetTextBox.ImeMode = ImeMode.Off;
        profileOffsetTextBox.Location = new Point(76, 186);
        profileOffsetTextBox.Margin = new Padding(0, 2, 0, 2);
        profileOffsetTextBox.Name = a.Literals.bob();
        profileOffsetTextBox.TabIndex = 15;
        //
        // profileSizeTextBox
        //
        profileSizeTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        profileSizeTextBox.Enabled = false;
        profileSizeTextBox.ImeMode = ImeMode.Off;
        profileSizeTextBox.Location = new Point(76, 209);
        profileSizeTextBox.Margin = new Padding(0, 2, 0, 2);
        profileSizeTextBox.Name = a.Literals.boc();
        profileSizeTextBox.TabIndex = 16;
        //
        // logTextBox
        //
        logTextBox.AcceptsReturn = true;
        logTextBox.BackColor = SystemColors.Window;
        logTextBox.CausesValidation = false;
        infoTable.SetColumnSpan(logTextBox, 2);
        logTextBox.Dock = DockStyle.Fill;
        logTextBox.Font = new Font(a.Literals.bod(), 9f);
        logTextBox.Location = new Point(4, 234);
        logTextBox.Margin = new Padding(0, 4, 0, 0);
        logTextBox.MaxLength = 0;
        logTextBox.Multiline = true;
        logTextBox.Name = a.Literals.boe();
        logTextBox.ReadOnly = true;
        logTextBox.ScrollBars = ScrollBars.Both;
        logTextBox.TabIndex = 20;
        logTextBox.TabStop = false;
        logTextBox.WordWrap = false;
        //
        // errorProvider
        //
        errorProvider.ContainerControl = this;
        //
        // separator3
        //
        separator3.Name = a.Literals.bof();
        separator3.Size = new Size(215, 6);
        //
        // copyMenuItem
        //
        copyMenuItem.Name = a.Literals.bog();
        copyMenuItem.ShortcutKeys = Keys.C | Keys.Control;
        copyMenuItem.Size = new Size(218, 22);
        copyMenuItem.Text = a.Literals.boh();
        //
        // pasteMenuItem
        //
        pasteMenuItem.Name = a.Literals.boi();
        pasteMenuItem.ShortcutKeyDisplayString = a.Literals.boj();
        pasteMenuItem.Size = new Size(218, 22);
        pasteMenuItem.Text = a.Literals.bok();
        //
        // printerProfileMenuItem
        //
        printerProfileMenuItem.DropDownItems.AddRange(new ToolStripItem[] { customPrinterProfileMenuItem, printUnmanagedMenuItem, printSystemManagedOnlyMenuItem });
        printerProfileMenuItem.Name = a.Literals.bol();
        printerProfileMenuItem.Size = new Size(218, 22);
        printerProfileMenuItem.Text = a.Literals.bom();
        //
        // customPrinterProfileMenuItem
        //
        customPrinterProfileMenuItem.CheckOnClick = true;
        customPrinterProfileMenuItem.Name = a.Literals.bon();
        customPrinterProfileMenuItem.Size = new Size(224, 22);
        customPrinterProfileMenuItem.Text = a.Literals.boo();
        //
        // printUnmanagedMenuItem
        //
        printUnmanagedMenuItem.CheckOnClick = true;
        printUnmanagedMenuItem.Name = a.Literals.bop();
        printUnmanagedMenuItem.Size = new Size(224, 22);
        printUnmanagedMenuItem.Text = a.Literals.boq();
        //
        // printSystemManagedOnlyMenuItem
        //
        printSystemManagedOnlyMenuItem.CheckOnClick = true;
        printSystemManagedOnlyMenuItem.Name = a.Literals.bor();
        printSystemManagedOnlyMenuItem.Size = new Size(224, 22);
        printSystemManagedOnlyMenuItem.Text = a.Literals.bos();
        //
        // separator5
        //
        separator5.Name = a.Literals.bot();
        //
        // actualSizeMenuItem
        //
        actualSizeMenuItem.CheckOnClick = true;
        actualSizeMenuItem.Name = a.Literals.bou();
        actualSizeMenuItem.ShortcutKeyDisplayString = a.Literals.bov();
        actualSizeMenuItem.Text = a.Literals.bow();
        //
        // fitWindowMenuItem
        //
        fitWindowMenuItem.DropDownItems.AddRange(new ToolStripItem[] { fitWindowOnLoadMenuItem, fitWindowOnZoomMenuItem });
        fitWindowMenuItem.Name = a.Literals.box();
        fitWindowMenuItem.ShortcutKeyDisplayString = a.Literals.boy();
        fitWindowMenuItem.Text = a.Literals.boz();
        //
        // fitWindowOnLoadMenuItem
        //
        fitWindowOnLoadMenuItem.CheckOnClick = true;
        fitWindowOnLoadMenuItem.Name = a.Literals.bpa();
        fitWindowOnLoadMenuItem.Text = a.Literals.bpb();
        //
        // fitWindowOnZoomMenuItem
        //
        fitWindowOnZoomMenuItem.CheckOnClick = true;
        fitWindowOnZoomMenuItem.Name = a.Literals.bpc();
        fitWindowOnZoomMenuItem.Text = a.Literals.bpd();
        //
        // MainForm
        //
        AllowDrop = true;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(639, 445);
        Controls.Add(splitContainer);
        Controls.Add(positionSlider);
        Controls.Add(toolbarPanel);
        DoubleBuffered = true;
        base.scaleOutsideControls = true;
        Margin = new Padding(52, 15, 52, 15);
        MinimumSize = new Size(320, 160);
        base.followDpiBounds = true;
        Text = a.Literals.bdg();
        TopMost = true;
        contextMenu.ResumeLayout(false);
        toolbarPanel.ResumeLayout(false);
        toolbarPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)positionSlider).EndInit();
        splitContainer.ResumeLayout(false);
        splitContainer.PerformLayout();
        imagePanel.ResumeLayout(false);
        imagePanel.PerformLayout();
        infoTable.ResumeLayout(false);
        infoTable.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)errorProvider).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    ////////////////////////////
    // EVENT HANDLERS
    private void Reconvert_Handler(object sender, EventArgs e)
    {
        // Rebuilds only the managed bitmap, with renderDisplay false, because proofing and
        // printer-profile choices don't affect the plain display bitmap.
        if (currentImage != null)
        {
            RenderBitmaps(currentImage.GetWidth(), currentImage.GetHeight(), currentImage.GetBufferStart(), currentImage.GetPixelDataPointer(), false, ref bitmaps[0], true, ref bitmaps[1], ref hasAlpha);
            UpdatePanelBitmap();
            UpdateTitle();
        }
    }

    private void ColorManagement_CheckedChanged(object sender, EventArgs e)
    {
        // Toggling colour management needs no new conversion; it only changes which slot is shown,
        // the dependent boxes and the title.
        UpdateCheckBoxStates();
        UpdatePanelBitmap();
        UpdateTitle();
    }

    private void AlternateCmm_CheckedChanged(object sender, EventArgs e)
    {
        if (currentImage != null)
        {
            // Both bitmaps are rebuilt, and hasAlpha is passed by reference so the premultiply
            // decision is made again.
            RenderBitmaps(currentImage.GetWidth(), currentImage.GetHeight(), currentImage.GetBufferStart(), currentImage.GetPixelDataPointer(), true, ref bitmaps[0], true, ref bitmaps[1], ref hasAlpha);
            UpdatePanelBitmap();
        }
    }

    private void NewWindow_Click(object sender, EventArgs e) => OpenNewWindow();
    private void Quit_Click(object sender, EventArgs e) => Close();

    /// <summary>
    /// Called through Invoke when the list reports a new count or index. Bounds and value are set
    /// between BeginInit and EndInit, and the slider is enabled only when there are at least two
    /// positions.
    /// </summary>
    private void UpdatePosition(int count, int index)
    {
        UpdateTitle();
        positionSlider.BeginInit();
        positionSlider.Maximum = Math.Max(count - 1, 0);
        positionSlider.Minimum = 0;
        positionSlider.Value = index;
        positionSlider.Enabled = positionSlider.Maximum > 0;
        positionSlider.EndInit();
        UpdateNavigationButtons();
    }

    private void OnLoadCompleted(bool succeeded)
    {
        // After a failed listing the navigation state is refreshed; the filter item is re-enabled
        // in either case.
        if (!succeeded)
            UpdateNavigationButtons();
        filterSupportedMenuItem.Enabled = true;
    }

    private void OnImageChanged(object sender, ImageChangedEventArgs e)
    {
        // State is the object LoadImage received; only a boxed true asks for the list to be
        // reloaded.
        bool? reload = e.State as bool?;
        // A new MediaItem replaces the old one, whose handlers are removed before it is disposed,
        // and the same delegate instances are then attached to the new one.
        if (currentMedia != e.Media)
        {
            if (currentMedia != null)
            {
                currentMedia.RemoveChangedHandler(positionChangedHandler);
                currentMedia.RemoveChangedHandler(loadCompletedHandler);
                currentMedia.Dispose();
            }
            currentMedia = e.Media;
            currentMedia.AddChangedHandler(positionChangedHandler);
            currentMedia.AddChangedHandler(loadCompletedHandler);
        }
        if (reload == true)
            ReloadPlaylist();
        UpdateTitle();
        UpdateSliderVisibility();
        // Save As is enabled only when the last load kept raw bytes.
        saveAsMenuItem.Enabled = rawData != null;
        if (recentTask != null)
        {
            JumpList.AddToRecentCategory(recentTask);
            recentTask = null;
        }
    }

    /// <summary>
    /// Only buttons and the image panel count as user navigation. Menu items pass false, so their
    /// direction ignores reverse navigation.
    /// </summary>
    private void Previous_Click(object sender, EventArgs e) => ShowPrevious(sender is Button || sender is ImagePanel);
    private void Next_Click(object sender, EventArgs e) => ShowNext(sender is Button || sender is ImagePanel);

    private void ReverseNavigation_CheckedChanged(object sender, EventArgs e)
    {
        // The slider's direction follows the reverse navigation option.
        positionSlider.Inverted = (sender as ToolStripMenuItem).Checked;
    }

    private void ShowSlider_CheckedChanged(object sender, EventArgs e)
    {
        // The menu is closed so the slider change shows at once.
        contextMenu.Close();
        UpdateSliderVisibility();
    }

    private void SliderForFolders_CheckedChanged(object sender, EventArgs e) => UpdateSliderVisibility();

    /// <summary>
    /// Captures the mouse and stores the current title in Tag so it can be restored after the drag
    /// previews.
    /// </summary>
    private void Slider_MouseDown(object sender, MouseEventArgs e)
    {
        (sender as ValueSlider).Capture = true;
        (sender as ValueSlider).Tag = Text;
    }

    private void Slider_MouseUp(object sender, MouseEventArgs e)
    {
        ValueSlider slider = sender as ValueSlider;
        toolTip.RemoveAll();
        slider.Capture = false;
        Text = (string)slider.Tag;
        int index = slider.Value;
        // Loads only when the released position differs from the current entry.
        if (index != currentMedia.GetIndex())
        {
            currentMedia.GoTo(index);
            LoadImage(currentMedia, false, false, null);
        }
    }

    private void Slider_UserChanged(object sender, EventArgs e)
    {
        ValueSlider slider = sender as ValueSlider;
        int index = slider.Value;
        // While dragging, the list is moved to the slider position only to read that entry's name
        // for the title and tool tip, then moved back; nothing loads until release.
        if (slider.Capture)
        {
            int current = currentMedia.GetIndex();
            currentMedia.GoTo(index);
            string text = string.Format(a.Literals.bpi(), currentMedia.GetDisplayName(), index + 1, currentMedia.GetCount());
            Text = text;
            toolTip.SetToolTip(slider, text);
            currentMedia.GoTo(current);
            return;
        }
        // A change without capture, from the keyboard or wheel, restores the stored title and
        // loads the new position at once.
        Text = (string)slider.Tag;
        if (index != currentMedia.GetIndex())
        {
            currentMedia.GoTo(index);
            LoadImage(currentMedia, false, false, null);
        }
    }

    private void ImagePanel_FitRequested(object sender, EventArgs e) => FitWindowToImage();

    private void ActualSize_CheckedChanged(object sender, EventArgs e)
    {
        // The panel's actual-size state follows the menu check.
        imagePanel.SetActualSize(((ToolStripMenuItem)sender).Checked);
    }

    private void FitWindow_Click(object sender, EventArgs e)
    {
        contextMenu.Close();
        FitWindowToImage();
    }

    private void ColorManagementMenuItem_CheckedChanged(object sender, EventArgs e)
    {
        // The menu item and the checkbox mirror each other. Each assignment raises CheckedChanged
        // only when the value changes, so the mirroring stops after one round.
        colorManagementCheckBox.Checked = ((ToolStripMenuItem)sender).Checked;
    }

    private void ColorManagementCheckBox_CheckedChanged(object sender, EventArgs e)
    {
        colorManagementMenuItem.Checked = colorManagementCheckBox.Checked;
    }

    private void ImagePanel_ToggleColorManagement(object sender, EventArgs e)
    {
        // Toggled from the panel: both controls get the inverted value at once.
        colorManagementCheckBox.Checked = colorManagementMenuItem.Checked = !colorManagementCheckBox.Checked;
    }

    private void FullScreen_CheckedChanged(object sender, EventArgs e)
    {
        SuspendLayout();
        if ((sender as ToolStripMenuItem).Checked)
        {
            // Saves the desktop bounds and window state. A maximized window is first set to Normal
            // so the borderless switch then maximizes it again. The backdrop is saved and turned
            // off while in full screen.
            savedBounds = DesktopBounds;
            if ((savedWindowState = WindowState) == FormWindowState.Maximized)
                WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            savedBackdrop = Backdrop;
            Backdrop = DwmHelper.BackdropType.None;
        }
        else
        {
            // A window that was maximized goes to Normal here and is maximized again when the
            // saved state is restored below; any other window gets its saved bounds back.
            if (savedWindowState == FormWindowState.Maximized)
                WindowState = FormWindowState.Normal;
            else
                DesktopBounds = savedBounds;
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = savedWindowState;
            Backdrop = savedBackdrop;
        }
        ResumeLayout();
    }

    private void TopMost_CheckedChanged(object sender, EventArgs e)
    {
        TopMost = ((ToolStripMenuItem)sender).Checked;
    }

    private void ShowControls_CheckedChanged(object sender, EventArgs e)
    {
        // The toolbar and info panel are shown only when both the master switch and their own
        // option are on; the slider follows its own rule.
        SuspendLayout();
        bool visible = (sender as ToolStripMenuItem).Checked;
        toolbarPanel.Visible = visible && toolbarMenuItem.Checked;
        UpdateSliderVisibility();
        splitContainer.Panel2Collapsed = !visible || !infoPanelMenuItem.Checked;
        ResumeLayout();
    }

    private void ImagePanel_ToggleControls(object sender, EventArgs e)
    {
        showControlsMenuItem.Checked = !showControlsMenuItem.Checked;
    }

    private void Toolbar_CheckedChanged(object sender, EventArgs e)
    {
        SuspendLayout();
        // Visible only while controls are shown and the toolbar option is checked.
        toolbarPanel.Visible = showControlsMenuItem.Checked && (sender as ToolStripMenuItem).Checked;
        ResumeLayout();
    }

    private void InfoPanel_CheckedChanged(object sender, EventArgs e)
    {
        SuspendLayout();
        // The info panel collapses when controls are hidden or its own option is off.
        splitContainer.Panel2Collapsed = !showControlsMenuItem.Checked || !(sender as ToolStripMenuItem).Checked;
        ResumeLayout();
    }

    private void ImagePanel_ToggleInfoPanel(object sender, EventArgs e)
    {
        infoPanelMenuItem.Checked = !infoPanelMenuItem.Checked;
    }

    private void ColorSetup_Click(object sender, EventArgs e)
    {
        ColorMatchSetup setup = new ColorMatchSetup(true);
        // The dialog opens with intent selection off, descriptions on, and ICM off when colour
        // management is off. The last flags choose between proof mode and render-intent mode,
        // based on proofingEnabled.
        setup.Flags = CMS_DISABLERENDERINTENT | CMS_USEDESCRIPTION | (colorManagementCheckBox.Checked ? 0u : CMS_DISABLEICM) | (proofingEnabled ? CMS_SETPROOFINTENT | CMS_ENABLEPROOFING : CMS_SETRENDERINTENT);
        setup.Owner = Handle;
        // The source name shown is bda with no image, GetErrorMessage() for an embedded profile,
        // and one of two literals for calibrated RGB or any other colour space.
        setup.SourceName = currentImage == null ? a.Literals.bda() : currentImage.GetResolvedHeader().CSType == (uint)ColorSpaceType.PROFILE_EMBEDDED ? currentImage.GetErrorMessage() : currentImage.GetResolvedHeader().CSType == (uint)ColorSpaceType.LCS_CALIBRATED_RGB ? a.Literals.bpk() : a.Literals.bpj();
        setup.PrinterName = printDocument.PrinterSettings.PrinterName;
        if (!string.IsNullOrEmpty(targetProfilePath))
        {
            setup.Flags |= CMS_SETTARGETPROFILE;
            // Padded with NULs to 2048 characters and sized to match, so the dialog gets a buffer
            // it can return a profile name in.
            setup.TargetProfile = targetProfilePath.PadRight(2048, '\0');
            setup.TargetProfileSize = 2048u;
        }
        if (!string.IsNullOrEmpty(printerProfile))
        {
            setup.Flags |= CMS_SETPRINTERPROFILE;
            setup.PrinterProfile = printerProfile.PadRight(2048, '\0');
            setup.PrinterProfileSize = 2048u;
        }
        setup.RenderingIntent = displayIntent;
        setup.ProofingIntent = proofIntent;
        if (setup.Show())
        {
            // After OK, colour management follows the ICM flag and the printer profile is taken
            // from the dialog. The proofing flag decides which intent and target are kept and
            // which label and enabled state the soft-proof box gets.
            colorManagementCheckBox.Checked = (setup.Flags & CMS_DISABLEICM) == 0u;
            printerProfile = setup.PrinterProfile;
            if ((setup.Flags & CMS_ENABLEPROOFING) != 0u)
            {
                proofingEnabled = true;
                proofIntent = setup.ProofingIntent;
                targetProfilePath = setup.TargetProfile;
                softProofCheckBox.Text = a.Literals.bpl();
                softProofCheckBox.Enabled = colorManagementCheckBox.Checked;
            }
            else
            {
                proofingEnabled = false;
                displayIntent = setup.RenderingIntent;
                softProofCheckBox.Text = a.Literals.bmu();
                softProofCheckBox.Enabled = colorManagementCheckBox.Checked & printerIcmEnabled;
            }
            if (currentImage != null)
            {
                // Only the managed bitmap depends on these choices, so only it is rebuilt.
                RenderBitmaps(currentImage.GetWidth(), currentImage.GetHeight(), currentImage.GetBufferStart(), currentImage.GetPixelDataPointer(), false, ref bitmaps[0], true, ref bitmaps[1], ref hasAlpha);
                UpdatePanelBitmap();
                UpdateTitle();
            }
        }
    }

    private void ImagePanel_ZoomChanged(object sender, EventArgs e)
    {
        // Holding Alt flips the fit-on-zoom option, just as it does for fit-on-load.
        if ((ModifierKeys & Keys.Alt) == Keys.Alt ^ fitWindowOnZoomMenuItem.Checked)
            FitWindowToImage();
        UpdateTitle();
    }

    private void FilterSupported_CheckedChanged(object sender, EventArgs e)
    {
        // Reloads the list with or without the supported-format filter and refreshes navigation,
        // since the count may change.
        if (currentMedia != null)
        {
            ReloadPlaylist();
            UpdateNavigationButtons();
        }
    }

    private void SaveAs_Click(object sender, EventArgs e)
    {
        System.Windows.Forms.SaveFileDialog outFile = new();
        // The dialog starts with the source's safe file name and its folder. A filter is built
        // from the name's extension when there is one.
        outFile.FileName = currentMedia.GetSafeFileName();
        outFile.InitialDirectory = currentMedia.GetLocalPath() == null ? null : Path.GetDirectoryName(currentMedia.GetLocalPath());
        outFile.RestoreDirectory = true;
        var extension = outFile.FileName == null || !Path.HasExtension(outFile.FileName) ? null : Path.GetExtension(outFile.FileName).TrimStart('.');
        if (!string.IsNullOrEmpty(extension))
            outFile.Filter = string.Format(a.Literals.bpm(), extension.ToUpper(), extension);
        outFile.ValidateNames = true;
        outFile.OverwritePrompt = true;
        if (outFile.ShowDialog() == DialogResult.OK)
            SaveRawData(outFile.FileName, currentMedia.GetKind() == MediaItem.SourceState.ClipboardDib);
    }

    private void SaveSettings_Click(object sender, EventArgs e) => SaveSettings(false);
    private void ClearSettings_Click(object sender, EventArgs e) => SaveSettings(true);

    private void Scale_Click(object sender, EventArgs e)
    {
        // Item Tags hold the scale: 1 for actual size, 0 for fit and -1 for fill. Choosing one
        // also starts printing.
        printDocument.SetScale((float)((ToolStripMenuItem)sender).Tag);
        printMenuItem.PerformClick();
    }

    private void PrintDocument_ScaleChanged(object sender, EventArgs e)
    {
        float scale = ((PrintDialogDocument)sender).GetScale();
        // Checks only the item whose Tag equals the new scale; other values leave all three
        // unchecked.
        foreach (ToolStripMenuItem zoomModes in new ToolStripMenuItem[] { actualScaleMenuItem, fitScaleMenuItem, fillScaleMenuItem })
            zoomModes.Checked = (float)zoomModes.Tag == scale;
    }

    private void PageSetup_Click(object sender, EventArgs e) => new PageSetupDialog { Document = printDocument }.ShowDialog(this);

    /// <summary>
    /// After the print dialog, a changed printer replaces the printer profile with the new driver
    /// name, even when a custom profile was set. The printer's colour management is queried again,
    /// and a soft-proofed view is rebuilt before printing starts.
    /// </summary>
    private void Print_Click(object sender, EventArgs e)
    {
        contextMenu.Close();
        string printerName = printDocument.PrinterSettings.PrinterName;
        DialogResult result = printDocument.ShowPrintDialog(this);
        if (printerName != printDocument.PrinterSettings.PrinterName)
            printerProfile = printDocument.GetDriverName();
        QueryPrinterColorManagement();
        UpdateCheckBoxStates();
        if (softProofCheckBox.Checked && currentImage != null)
        {
            RenderBitmaps(currentImage.GetWidth(), currentImage.GetHeight(), currentImage.GetBufferStart(), currentImage.GetPixelDataPointer(), false, ref bitmaps[0], true, ref bitmaps[1], ref hasAlpha);
            UpdatePanelBitmap();
            UpdateTitle();
        }
        if (result == DialogResult.OK)
            printDocument.Print();
    }

    private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
    {
        if (currentImage == null) return;
        Graphics g = e.Graphics;
        // Landscape swaps the printable area's axes, so width and height are measured along the
        // printed orientation.
        RectangleF bounds = e.PageSettings.Landscape
            ? new RectangleF(e.PageSettings.PrintableArea.Top, e.PageSettings.PrintableArea.Left, e.PageSettings.PrintableArea.Height, e.PageSettings.PrintableArea.Width)
            : e.PageSettings.PrintableArea;
        var dpiX = g.DpiX;
        var dpiY = g.DpiY;
        float scaleFactor = ((PrintDialogDocument)sender).GetScale();
        float aspectRatio = (float)currentImage.GetWidth() / currentImage.GetHeight();
        float scaledWidth, scaledHeight;
        // Page units are hundredths of an inch, so dpi/100 converts them to device pixels: 800
        // units at 600 DPI is 4800 pixels.
        var pageWidth = (int)Math.Floor(bounds.Width * (dpiX / 100f));
        var pageHeight = (int)Math.Floor(bounds.Height * (dpiY / 100f));
        int destWidth, destHeight;
        var printerDc = g.GetHdc();
        DisplayNative.SetICMMode(printerDc, DisplayNative.IcmMode.IcmOff);
        var memoryDc = DisplayNative.CreateCompatibleDC(printerDc);
        var converted = IntPtr.Zero;
        // Colour-managed printing needs the unmanaged option off, colour management on, and, when
        // "system managed only" is set, ICM done by the system. ConvertBitmap must also succeed.
        if (!printUnmanagedMenuItem.Checked && colorManagementCheckBox.Checked && (!printSystemManagedOnlyMenuItem.Checked || printerIcmBySystem) &&
            ConvertBitmap(printerDc, ref converted, currentImage.GetPixelDataPointer(), currentImage.GetBufferStart(), currentImage.GetWidth(), currentImage.GetHeight(), true, false))
        {
            Log(a.Literals.bpn(), MessageKind.Information);
            // Marks colour management as already applied, for the DC that receives the converted
            // bitmap.
            DisplayNative.SetICMMode(printerDc, DisplayNative.IcmMode.IcmDoneOutsideDc);
        }
        else
            Log(a.Literals.bpo(), MessageKind.Information);
        // Fit (0) uses the height when fitting to the width would overflow the page height; fill
        // (<0) uses the height when that covers the page width. With a 2:1 image on an 800x1000
        // area, fit gives 800x400, and fill gives 2000x1000, centred and cropped.
        if ((scaleFactor == 0f && bounds.Width / aspectRatio > bounds.Height) ||
            (scaleFactor < 0f && bounds.Height * aspectRatio > bounds.Width))
        {
            scaledWidth = bounds.Height * aspectRatio;
            scaledHeight = bounds.Height;
        }
        else
        {
            scaledWidth = bounds.Width;
            scaledHeight = bounds.Width / aspectRatio;
        }
        if (scaleFactor <= 0f)
        {
            destWidth = (int)Math.Floor(scaledWidth * (dpiX / 100f));
            destHeight = (int)Math.Floor(scaledHeight * (dpiY / 100f));
        }
        else
        {
            // A positive scale prints at the image's own DPI times the factor: 3000 px at 300 DPI
            // is 1000 hundredths, which is 6000 printer pixels at 600 DPI and scale 1.
            destWidth = (int)Math.Floor(currentImage.GetWidth() * (100f / currentImage.GetHorizontalDpi()) * (dpiX / 100f) * scaleFactor);
            destHeight = (int)Math.Floor(currentImage.GetHeight() * (100f / currentImage.GetVerticalDpi()) * (dpiY / 100f) * scaleFactor);
        }
        // Uses the converted bitmap when there is one, otherwise the slot 0 display bitmap.
        var oldBitmap = DisplayNative.SelectObject(memoryDc, converted != IntPtr.Zero ? converted : bitmaps[0]);
        DisplayNative.SetStretchBltMode(printerDc, DisplayNative.StretchMode.Halftone);
        // Centred on the page; a destination larger than the page gives a negative offset, which
        // crops evenly on both sides.
        DisplayNative.StretchBlt(printerDc, (pageWidth - destWidth) / 2, (pageHeight - destHeight) / 2, destWidth, destHeight, memoryDc, 0, 0, currentImage.GetWidth(), currentImage.GetHeight(), DisplayNative.RasterOperation.SrcCopy);
        DisplayNative.SelectObject(memoryDc, oldBitmap);
        DisplayNative.DeleteDC(memoryDc);
        if (converted != IntPtr.Zero) DisplayNative.DeleteObject(converted);
        // ICM is switched off again before the HDC goes back to Graphics.
        DisplayNative.SetICMMode(printerDc, DisplayNative.IcmMode.IcmOff);
        g.ReleaseHdc();
        e.HasMorePages = false;
    }

    private void PrintUnmanaged_CheckedChanged(object sender, EventArgs e)
    {
        // Checking one print option clears the other; unchecking leaves the other as it is.
        if ((sender as ToolStripMenuItem).Checked)
            printSystemManagedOnlyMenuItem.Checked = false;
    }

    private void PrintSystemManagedOnly_CheckedChanged(object sender, EventArgs e)
    {
        if ((sender as ToolStripMenuItem).Checked)
            printUnmanagedMenuItem.Checked = false;
    }

    /// <summary>
    /// With an image shown, writes a jump list holding a reopen task for the current location
    /// (local path, or else the URI) and the paste template. It then detaches and disposes the list
    /// and deletes both GDI bitmaps.
    /// </summary>
    private void Form_Closed(object sender, EventArgs e)
    {
        if (currentMedia != null)
        {
            if (currentImage != null)
            {
                currentImage.Dispose();
                string location = currentMedia.GetLocalPath() ?? currentMedia.GetUriString();
                if (location != null)
                {
                    JumpTask task = new()
                    {
                        Title = a.Literals.bpp(),
                        Description = currentMedia.GetDisplayName(),
                        Arguments = string.Format(a.Literals.bpq(), location),
                    };
                    // Apply replaces the jump list with these two entries.
                    new JumpList(null, true, true) { JumpItems = { task, jumpTaskTemplate } }.Apply();
                }
            }
            currentMedia.RemoveChangedHandler(positionChangedHandler);
            currentMedia.RemoveChangedHandler(loadCompletedHandler);
            currentMedia.Dispose();
        }
        foreach (IntPtr p in bitmaps)
            if (p != IntPtr.Zero)
                DisplayNative.DeleteObject(p);
    }

    private void SetTitleText(string text) => Text = text;
    private void LogError(string error) => Log(error, MessageKind.Error);

    private void ConversionOption_Click(object sender, EventArgs e)
    {
        // The Tag set in InitializeConversionMenu indexes conversionOptions; the new value affects
        // the next conversion only.
        ToolStripMenuItem item = sender as ToolStripMenuItem;
        int index = (int)item.Tag;
        conversionOptions[index] = item.Checked;
    }

    /// <summary>
    /// Data of the <see cref="ImageChanged"/> event.
    /// </summary>
    public class ImageChangedEventArgs : EventArgs
    {
        private MediaItem media;
        private DibImage image;
        private object state;

        public MediaItem Media
        {
            get { return media; }
            set { media = value; }
        }

        public DibImage Image
        {
            get { return image; }
            set { image = value; }
        }

        /// <summary>
        /// LoadImage's state object; OnImageChanged treats a boxed true as a request to reload the
        /// list.
        /// </summary>
        public object State
        {
            get { return state; }
            set { state = value; }
        }

        public ImageChangedEventArgs(MediaItem media = null, DibImage image = null, object state = null)
        {
            Media = media;
            Image = image;
            State = state;
        }
    }

    /// <summary>
    /// Per-worker totals for PremultiplyAlpha, summed with Interlocked when each worker finishes.
    /// </summary>
    private struct PixelStats
    {
        public long TransparencySum;
        public int TransparentPixels;
    }

    /// <summary>
    /// Log uses each value as an index into its five-character marker array, so the values must
    /// stay 0 to 4 in this order.
    /// </summary>
    public enum MessageKind : int
    {
        Information = 0,
        Warning = 1,
        Error = 2,
        Critical = 3,
        Other = 4,
    }
}
