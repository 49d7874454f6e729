/*
 * Gathers the Win32 P/Invoke declarations and marshaling layouts for GDI drawing, display
 * configuration, colour profiles, printers, window theming, DWM and memory, plus a few helpers
 * built on them. The main flow starts in ColorProfileHelper.GetDisplayProfileName. It reads a
 * monitor's device name, uses DisplayPathInfo's constructor to find the display path with that
 * name, and caches the adapter id and source id per device name. It then asks the colour-profile
 * API for the default profile. If that yields no name, it falls back to an information context and
 * GetICMProfile. ComMemoryStream exposes a MemoryStream through the COM IStream interface for
 * native callers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using System.Text;
namespace App.Widgets {
    /// <summary>
    /// Only static extern declarations, conversion helpers and nested interop types, so it is never
    /// instantiated for state. The struct layouts below must keep their field order and packing,
    /// because the native side reads them by offset.
    /// </summary>
    public class DisplayNative {
        [DllImport("user32.dll")]
        public static extern nint GetDC(nint hWnd);
        [DllImport("gdi32.dll")]
        public static extern nint CreateDC(nint driver, nint device, nint output, nint initData);
        [DllImport("gdi32.dll")]
        public static extern nint CreateCompatibleDC(nint hdc);
        /// <summary>
        /// The two CreateIC overloads differ only in the third argument: one passes a pointer,
        /// which can be IntPtr.Zero, and the other passes a marshaled string. With no CharSet
        /// given, the strings are marshaled as ANSI.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern nint CreateIC(string driver, string device, nint output, nint initData);
        [DllImport("gdi32.dll")]
        public static extern nint CreateIC(string driver, string device, string output, nint initData);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(nint hdc);
        [DllImport("user32.dll")]
        public static extern bool ReleaseDC(nint hWnd, nint hdc);
        [DllImport("gdi32.dll")]
        public static extern nint SelectObject(nint hdc, nint obj);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(nint obj);
        /// <summary>
        /// The count argument is the byte size of the struct the caller wants filled, normally
        /// Marshal.SizeOf of BitmapDescriptor. The return value is the number of bytes written.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern int GetObject(nint obj, int count, ref BitmapDescriptor bitmap);
        [DllImport("gdi32.dll")]
        public static extern nint CreateRectRgn(int left, int top, int right, int bottom);
        [DllImport("gdi32.dll")]
        public static extern int SelectClipRgn(nint hdc, nint region);
        [DllImport("gdi32.dll")]
        public static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, nint bits);
        [DllImport("gdi32.dll")]
        public static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);
        /// <summary>
        /// bits is passed by ref so the native side can write back the address of the pixel memory
        /// it allocates for the section.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern nint CreateDIBSection(nint hdc, ref BitmapInfo info, ColorUsage usage, ref nint bits, nint section, uint offset);
        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height, nint hdcSrc, int xSrc, int ySrc, RasterOperation rop);
        [DllImport("gdi32.dll")]
        public static extern bool StretchBlt(nint hdcDest, int xDest, int yDest, int widthDest, int heightDest, nint hdcSrc, int xSrc, int ySrc, int widthSrc, int heightSrc, RasterOperation rop);
        [DllImport("gdi32.dll")]
        public static extern int SetStretchBltMode(nint hdc, StretchMode mode);
        /// <summary>
        /// BlendFunction is passed by value as a four-byte struct, so its field order must stay
        /// BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat.
        /// </summary>
        [DllImport("msimg32.dll")]
        public static extern bool AlphaBlend(nint hdcDest, int xDest, int yDest, int widthDest, int heightDest, nint hdcSrc, int xSrc, int ySrc, int widthSrc, int heightSrc, BlendFunction blend);
        [DllImport("gdi32.dll")]
        public static extern int SetDIBits(nint hdc, nint bitmap, uint start, uint lines, nint bits, nint info, ColorUsage usage);
        [DllImport("gdi32.dll")]
        public static extern int SetDIBitsToDevice(nint hdc, int xDest, int yDest, uint width, uint height, int xSrc, int ySrc, uint startScan, uint lines, nint bits, nint info, ColorUsage usage);
        [DllImport("gdi32.dll")]
        public static extern int StretchDIBits(nint hdc, int xDest, int yDest, int widthDest, int heightDest, int xSrc, int ySrc, int widthSrc, int heightSrc, nint bits, nint info, ColorUsage usage, RasterOperation rop);
        [DllImport("gdi32.dll")]
        public static extern int SetICMMode(nint hdc, IcmMode mode);
        /// <summary>
        /// size is an out parameter that receives a length from the native side. fileName must
        /// already have enough capacity, as GetDisplayProfileName ensures with a 2048-capacity
        /// builder.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool GetICMProfile(nint hdc, out int size, StringBuilder fileName);
        /// <summary>
        /// Maps a single flag to the matching RenderIntent. Any value that is not exactly one of
        /// the three named flags, such as Perceptual (4) or a combination like
        /// Saturation|Perceptual (5), falls to the default and becomes Perceptual.
        /// </summary>
        public static RenderIntent ToRenderingIntent(RenderingIntentFlags flags) {
            switch (flags) {
                case RenderingIntentFlags.Saturation:
                    return RenderIntent.Saturation;
                case RenderingIntentFlags.RelativeColorimetric:
                    return RenderIntent.RelativeColorimetric;
                case RenderingIntentFlags.AbsoluteColorimetric:
                    return RenderIntent.AbsoluteColorimetric;
                default:
                    return RenderIntent.Perceptual;
            }
        }
        /// <summary>
        /// Inverse of ToRenderingIntent. Perceptual and any unlisted RenderIntent value both map to
        /// RenderingIntentFlags.Perceptual, so a round trip through both methods preserves all four
        /// named intents.
        /// </summary>
        public static RenderingIntentFlags ToRenderingIntentFlags(RenderIntent intent) {
            switch (intent) {
                case RenderIntent.RelativeColorimetric:
                    return RenderingIntentFlags.RelativeColorimetric;
                case RenderIntent.Saturation:
                    return RenderingIntentFlags.Saturation;
                case RenderIntent.AbsoluteColorimetric:
                    return RenderingIntentFlags.AbsoluteColorimetric;
                default:
                    return RenderingIntentFlags.Perceptual;
            }
        }
        /// <summary>
        /// Pack = 1 with Unicode fixed-length strings fixes each field's offset. Inserting,
        /// removing or resizing a field moves IcmMethod and IcmIntent, the only public fields, away
        /// from where the native data places them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct DevModeInfo {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] string deviceName;
            ushort specVersion;
            ushort driverVersion;
            ushort size;
            ushort driverExtra;
            uint fields;
            short orientation;
            short paperSize;
            short paperLength;
            short paperWidth;
            short scale;
            short copies;
            short defaultSource;
            short printQuality;
            short color;
            short duplex;
            short yResolution;
            short ttOption;
            short collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] string formName;
            ushort logPixels;
            uint bitsPerPel;
            uint pelsWidth;
            uint pelsHeight;
            uint displayFlags;
            uint displayFrequency;
            /// <summary>
            /// Of all the fields, only IcmMethod and IcmIntent are public, and the PreferredIntent
            /// property reads IcmIntent.
            /// </summary>
            public IcmMethodType IcmMethod;
            public IcmIntentType IcmIntent;
            uint mediaType;
            uint ditherType;
            uint reserved1;
            uint reserved2;
            uint panningWidth;
            uint panningHeight;
            /// <summary>
            /// Turns the raw IcmIntent value into a RenderIntent by indexing a fixed table, and
            /// falls back to Perceptual when the value is outside 1 to 4.
            /// </summary>
            public RenderIntent PreferredIntent {
                get {
                    // The table order must match IcmIntentType values 1 to 4: SATURATE, CONTRAST,
                    // COLORIMETRIC, ABS_COLORIMETRIC. For example, COLORIMETRIC (3) reads index 2
                    // and yields RelativeColorimetric.
                    RenderIntent[] intents = new RenderIntent[] { RenderIntent.Saturation, RenderIntent.Perceptual, RenderIntent.RelativeColorimetric, RenderIntent.AbsoluteColorimetric };
                    // The range check keeps the index in 0 to 3. A zero, or a value such as 0x100,
                    // would otherwise go out of bounds or underflow the unsigned subtraction.
                    if ((uint)IcmIntent >= 1U && (uint)IcmIntent <= 4U) {
                        return intents[(uint)IcmIntent - 1U];
                    } else {
                        return RenderIntent.Perceptual;
                    }
                }
            }
        }
        /// <summary>
        /// Display-configuration imports used by DisplayPathInfo's constructor and by
        /// GetDisplayProfileName.
        /// </summary>
        public class DisplayConfigNative {
            [DllImport("user32.dll")]
            public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);
            /// <summary>
            /// Returns an error code directly rather than a BOOL. SetLastError is also set, so
            /// callers may read Marshal.GetLastWin32Error after a failure.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            public static extern int GetDisplayConfigBufferSizes(QueryFlags flags, out uint pathCount, out uint modeCount);
            /// <summary>
            /// Both arrays are marshaled In and Out, so the native side fills the caller's
            /// preallocated elements. The two counts are updated by ref to the number of entries
            /// actually written.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            public static extern int QueryDisplayConfig(QueryFlags flags, ref uint pathCount, [In, Out, MarshalAs(UnmanagedType.LPArray)] DisplayPathInfo[] paths, ref uint modeCount, [In, Out, MarshalAs(UnmanagedType.LPArray)] DisplayInfoUnion[] modes, nint topologyId);
            [DllImport("user32.dll", SetLastError = true)]
            public static extern int DisplayConfigGetDeviceInfo(ref DeviceNameInfo request);
        }
        /// <summary>
        /// No StructLayout attribute, so the default sequential ANSI layout applies and DeviceName
        /// holds at most 32 ANSI characters. This matches the ANSI entry point selected for
        /// GetMonitorInfo, whose import also leaves CharSet at its default.
        /// </summary>
        public struct MonitorInfoEx {
            /// <summary>
            /// Must be set to Marshal.SizeOf of this struct before GetMonitorInfo is called, as
            /// GetDisplayProfileName does.
            /// </summary>
            public uint Size;
            public MonitorRect MonitorArea;
            public MonitorRect WorkArea;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        }
        /// <summary>
        /// Filled by GetObject. Bits is pointer-sized, so the struct's size and the offset of Bits
        /// differ between 32-bit and 64-bit processes.
        /// </summary>
        public struct BitmapDescriptor {
            public int Type;
            public int Width;
            public int Height;
            public int WidthBytes;
            public short Planes;
            public short BitsPixel;
            public nint Bits;
        }
        public struct BlendFunction {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }
        /// <summary>
        /// Packed fraction used for refresh rates and sync frequencies in the display-path and
        /// signal structs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Rational {
            public uint Numerator;
            public uint Denominator;
        }
        /// <summary>
        /// Values 0 to 4 are implicit and sequential; USER breaks the sequence at 0x100.
        /// </summary>
        public enum IcmMethodType : uint {
            NOTSUPPORTED,
            NONE,
            SYSTEM,
            DRIVER,
            DEVICE,
            USER = 0x100
        }
        /// <summary>
        /// CONTRAST, COLORIMETRIC and ABS_COLORIMETRIC continue from SATURATE as 2, 3 and 4.
        /// DevModeInfo.PreferredIntent relies on this numbering.
        /// </summary>
        public enum IcmIntentType : uint {
            SATURATE = 1U,
            CONTRAST,
            COLORIMETRIC,
            ABS_COLORIMETRIC
        }
        /// <summary>
        /// Raster-operation codes passed straight through to BitBlt, StretchBlt and StretchDIBits.
        /// </summary>
        public enum RasterOperation : uint {
            SrcCopy = 0xcc0020,
            SrcPaint = 0xee0086,
            SrcAnd = 0x8800c6,
            SrcInvert = 0x660046,
            SrcErase = 0x440328,
            NotSrcErase = 0x330008,
            NotSrcCopy = 0x1100a6,
            MergeCopy = 0xc000ca,
            MergePaint = 0xbb0226,
            PatCopy = 0xf00021,
            PatPaint = 0xfb0a09,
            PatInvert = 0x5a0049,
            DstInvert = 0x550009,
            Blackness = 0x42,
            Whiteness = 0xff0062
        }
        /// <summary>
        /// Halftone and HalftoneAlias share the value 4, so converting 4 back to a name may produce
        /// either one.
        /// </summary>
        public enum StretchMode : int {
            BlackOnWhite = 1,
            WhiteOnBlack = 2,
            ColorOnColor = 3,
            Halftone = 4,
            HalftoneAlias = 4
        }
        public enum ColorUsage : uint {
            RgbColors = 0,
            PalColors = 1
        }
        /// <summary>
        /// Mode values for SetICMMode. IcmQuery asks for the current state instead of changing it.
        /// </summary>
        public enum IcmMode : int {
            IcmOff = 1,
            IcmOn = 2,
            IcmQuery = 3,
            IcmDoneOutsideDc = 4
        }
        public enum ColorSpaceKind : uint {
            Primary = 1,
            Secondary = 2,
            Tertiary = 3
        }
        /// <summary>
        /// Distinct bit values, so each named flag can be tested with a mask. ToRenderingIntent
        /// still compares the whole value for equality.
        /// </summary>
        public enum RenderingIntentFlags : uint {
            Saturation = 1,
            RelativeColorimetric = 2,
            Perceptual = 4,
            AbsoluteColorimetric = 8
        }
        public enum DisplayOutputTechnology : int {
            Other = -1,
            Hd15 = 0,
            SVideo = 1,
            Composite = 2,
            Component = 3,
            Dvi = 4,
            Hdmi = 5,
            Lvds = 6,
            DJpn = 8,
            Sdi = 9,
            DisplayPortExternal = 10,
            DisplayPortEmbedded = 11,
            UdiExternal = 12,
            UdiEmbedded = 13,
            SdtvDongle = 14,
            Miracast = 15,
            IndirectWired = 16,
            IndirectVirtual = 17
        }
        public enum DisplayScaling : int {
            Identity = 1,
            Centered = 2,
            Stretched = 3,
            AspectRatioCentered = 4,
        }
        public enum DisplayRotation : int {
            Identity = 1,
            Rotate90 = 2,
            Rotate180 = 3,
            Rotate270 = 4,
            ReservedFive = 5,
            ReservedOneTwentyEight = 128
        }
        /// <summary>
        /// Interlaced and InterlacedAlias are both 2, so the two names cannot be told apart once a
        /// value is read back.
        /// </summary>
        public enum ScanLineOrdering : int {
            Unspecified = 0,
            Progressive = 1,
            Interlaced = 2,
            InterlacedAlias = 2,
            InterlacedLowerFirst = 3
        }
        /// <summary>
        /// One of the three views that DisplayInfoUnion overlays at offset 16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DesktopImageInfo {
            public ModeInfoHeader Header;
            public DisplayRect ImageRegion;
            public DisplayRect ImageClip;
        }
        /// <summary>
        /// Wraps DisplaySignalInfo so the signal view sits in the union as a single field at offset
        /// 16, like the other two views.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DisplaySignalWrapper {
            public DisplaySignalInfo Signal;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DisplaySignalInfo {
            public ulong PixelRate;
            public Rational HSyncFreq;
            public Rational VSyncFreq;
            public Size2D ActiveSize;
            public Size2D TotalSize;
            public uint VideoStandard;
            public ScanLineOrdering ScanLineOrdering;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DeviceColorInfo {
            public UInt32 ColorFlags;
            public UInt32 ColorDepth;
            public ColorEncoding ColorEncoding;
            public ModeInfoHeader Header;
        }
        public enum ModeInfoType : int {
            Source = 1,
            Target = 2,
            DesktopImage = 3
        }
        public enum ColorEncoding : int {
            Rgb = 1,
            YCbCr444 = 2,
            YCbCr422 = 3,
            YCbCr420 = 4,
            Intensity = 5
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Size2D {
            public uint Width;
            public uint Height;
        }
        /// <summary>
        /// A display path as returned by QueryDisplayConfig. The array elements are laid out packed
        /// in the order Source, Target, StatusFlags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DisplayPathInfo {
            public DisplayPathSource Source;
            public DisplayPathTarget Target;
            public uint StatusFlags;
            /// <summary>
            /// Looks up the active display path whose source device name equals deviceName and
            /// copies that path into this instance. It throws ArgumentException if no active path
            /// matches or the query fails, and throws Exception if the buffer sizes cannot be read.
            /// </summary>
            public DisplayPathInfo(string deviceName) {
                int result = 0;
                uint pathCount = 0;
                uint modeCount = 0;
                DisplayPathInfo[] paths = null;
                DisplayInfoUnion[] modes = null;
                // Each pass sizes and allocates fresh arrays, then queries. The loop repeats only
                // while the query returns 122, so a query that reports 122 is retried with newly
                // fetched sizes.
                do {
                    paths = null;
                    modes = null;
                    result = DisplayNative.DisplayConfigNative.GetDisplayConfigBufferSizes(QueryFlags.OnlyActivePaths, out pathCount, out modeCount);
                    if (result != 0) {
                        // Any nonzero result from the size query aborts the constructor
                        // immediately, before any path is examined.
                        throw new Exception(a.Literals.bdh());
                    }
                    // The arrays are sized from the counts the size query has just returned. The
                    // query can then lower pathCount to the number of paths actually filled.
                    paths = new DisplayPathInfo[pathCount];
                    modes = new DisplayInfoUnion[modeCount];
                    result = DisplayNative.DisplayConfigNative.QueryDisplayConfig(QueryFlags.OnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
                } while (result == 122);
                // Stays -1 if the query failed with a code other than 122 or no name matched.
                // Either case leads to the ArgumentException below.
                int found = -1;
                if (result == 0) {
                    DeviceNameInfo nameInfo = new DeviceNameInfo();
                    // pathCount here is the value written back by QueryDisplayConfig, so only
                    // filled entries are visited.
                    for (int i = 0; i < pathCount; i++) {
                        nameInfo.Header.InfoType = DeviceInfoType.GetSourceName;
                        // The size is recomputed from the whole DeviceNameInfo, header plus the
                        // 32-character name, so the native call knows how much of the request
                        // buffer it may fill.
                        nameInfo.Header.Size = (uint)Marshal.SizeOf(nameInfo);
                        nameInfo.Header.AdapterId = paths[i].Source.AdapterId;
                        nameInfo.Header.Id = paths[i].Source.SourceId;
                        result = DisplayNative.DisplayConfigNative.DisplayConfigGetDeviceInfo(ref nameInfo);
                        // The loop does not stop at a match, so if several paths report the same
                        // source name, the last one wins. Paths whose name lookup fails are
                        // skipped.
                        if (result == 0 && deviceName == nameInfo.DeviceName) {
                            found = i;
                        }
                    }
                }
                if (found != -1) {
                    this.Source = paths[found].Source;
                    this.Target = paths[found].Target;
                    this.StatusFlags = paths[found].StatusFlags;
                } else {
                    // Reached when no active path matched; the message text comes from
                    // a.Literals.bdi().
                    throw new ArgumentException(a.Literals.bdi());
                }
            }
        }
        /// <summary>
        /// Query selectors for GetDisplayConfigBufferSizes and QueryDisplayConfig. This file only
        /// uses OnlyActivePaths.
        /// </summary>
        public enum QueryFlags : int {
            AllPaths = 1,
            OnlyActivePaths = 2,
            DatabaseCurrent = 4,
            VirtualModeAware = 16,
            VirtualCameraRoll = 32
        }
        public enum DisplayStateKind : int {
            None = 0,
            Primary = 1,
            Secondary = 2,
            Extended = 3,
            Duplicate = 4
        }
        /// <summary>
        /// Common header for DisplayConfigGetDeviceInfo requests. Size must cover the whole
        /// enclosing request struct, not just this header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DeviceInfoHeader {
            public DeviceInfoType InfoType;
            public uint Size;
            public Luid AdapterId;
            public uint Id;
        }
        /// <summary>
        /// Unicode with a 32-character fixed buffer, so DeviceName is truncated to 32 UTF-16
        /// characters when read back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct DeviceNameInfo {
            public DeviceInfoHeader Header;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        }
        /// <summary>
        /// Explicit offsets make this a C-style union. The first 16 bytes hold the mode kind, a
        /// size and the adapter id. The three views at offset 16 overlap, so only the one selected
        /// by InfoType carries meaningful data in a given element.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct DisplayInfoUnion {
            [FieldOffset(0)] public ModeInfoType InfoType;
            [FieldOffset(4)] public uint Size;
            [FieldOffset(8)] public Luid AdapterId;
            [FieldOffset(16)] public DisplaySignalWrapper SignalWrapper;
            [FieldOffset(16)] public DeviceColorInfo DeviceColor;
            [FieldOffset(16)] public DesktopImageInfo DesktopImage;
        }
        /// <summary>
        /// Target half of a display path. Field order and Pack = 1 must match what
        /// QueryDisplayConfig writes into each element.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DisplayPathTarget {
            public Luid AdapterId;
            public uint TargetId;
            public uint ModeInfoIndex;
            public DisplayOutputTechnology OutputTechnology;
            public DisplayRotation Rotation;
            public DisplayScaling Scaling;
            public Rational RefreshRate;
            public ScanLineOrdering ScanLineOrdering;
            /// <summary>
            /// A bool field marshals by default as a four-byte Win32 BOOL, which keeps StatusFlags
            /// at the offset the native data uses.
            /// </summary>
            public bool IsAvailable;
            public uint StatusFlags;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DisplayPathSource {
            public Luid AdapterId;
            public uint SourceId;
            public uint ModeInfoIndex;
            public uint StatusFlags;
        }
        public enum DeviceInfoType : int {
            GetSourceName = 1,
            GetTargetName = 2,
            GetTargetPreferredMode = 3,
            GetAdapterName = 4,
            SetTargetPersistence = 5,
            GetTargetBaseType = 6,
            GetSupportVirtualResolution = 7,
            SetSupportVirtualResolution = 8,
            GetAdvancedColorInfo = 9,
            SetAdvancedColorState = 10,
            GetSdrWhiteLevel = 11
        }
    }
    /// <summary>
    /// Resolves a monitor's colour profile file name. On first use, its static constructor probes
    /// whether the colour-profile API entry point exists and checks a registry key for an alternate
    /// colour management module. Resolved display paths are cached per device name.
    /// </summary>
    public class ColorProfileHelper {
        /// <summary>
        /// Set only by the static constructor. It stays false unless the probe call returns without
        /// throwing.
        /// </summary>
        static bool wcsEnabled;
        public static bool IsWcsEnabled {
            get {
                return wcsEnabled;
            }
            private set {
                wcsEnabled = value;
            }
        }
        /// <summary>
        /// Shared output slot for ColorProfileGetDisplayUserScope, rewritten by the probe and by
        /// every GetDisplayProfileName call. Its value is then passed to
        /// ColorProfileGetDisplayDefault.
        /// </summary>
        static ProfileScope userScope;
        [DllImport("mscms.dll")]
        public static extern bool SelectCMM(CmmSignature cmm);
        /// <summary>
        /// Maps a monitor device name to the adapter id and source id found for it, so the
        /// display-path query runs once per device name.
        /// </summary>
        static Dictionary<string, ProfileCacheEntry> profileCache;
        public class ColorProfileNative {
            [DllImport("mscms.dll", CharSet = CharSet.Unicode)]
            public static extern int ColorProfileGetDisplayUserScope(Luid adapterId, uint sourceId, out ProfileScope scope);
            [DllImport("mscms.dll", CharSet = CharSet.Unicode)]
            public static extern int ColorProfileGetDisplayDefault(ProfileScope scope, Luid adapterId, uint sourceId, ProfileType profileType, ProfileSubtype profileSubtype, out nint profileName);
        }
        /// <summary>
        /// The TargetId field is filled from the path's source id, and GetDisplayProfileName passes
        /// that value back as the source id argument.
        /// </summary>
        struct ProfileCacheEntry {
            public Luid AdapterLuid;
            public uint TargetId;
        }
        /// <summary>
        /// Four-byte module signatures written as decimal integers, passed as-is to SelectCMM.
        /// </summary>
        public enum CmmSignature : uint {
            Windows = 1466527264,
            Adobe = 1094992453,
            CmmVariantC = 1433897113
        }
        static bool alternateCmm;
        public static bool HasAlternateCmm {
            get {
                return alternateCmm;
            }
            private set {
                alternateCmm = value;
            }
        }
        public enum ProfileType {
            Icc,
            Icm,
            Ics,
            Custom
        }
        public enum ProfileSubtype {
            None,
            RgbWorkingSpace,
            Perceptual,
            RelativeColorimetric,
            Saturation,
            AbsoluteColorimetric,
            Reserved6,
            Reserved7,
            Reserved8
        }
        public enum ProfileScope {
            SystemWide,
            PerUser
        }
        /// <summary>
        /// Runs once before the first static member access. Both flags are decided here and never
        /// change afterwards.
        /// </summary>
        static ColorProfileHelper() {
            profileCache = new Dictionary<string, ProfileCacheEntry>();
            // Detect whether Windows Color System is supported or not
            try {
                // The call is made only to see whether it can be bound. Its return code is
                // ignored, and a successful bind sets the flag.
                ColorProfileNative.ColorProfileGetDisplayUserScope(default(Luid), 0U, out userScope);
                IsWcsEnabled = true;
            } catch (Exception ex) {
                // Only a missing entry point is handled explicitly. Any other exception also
                // leaves the flag at its default false, because the assignment above it never ran.
                if (ex is EntryPointNotFoundException) {
                    IsWcsEnabled = false;
                }
            }
            // Defaults to false, and stays false when the registry key cannot be opened.
            HasAlternateCmm = false;
            // OpenSubKey returns null when the key is absent, which the check below handles by
            // skipping the scan.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(a.Literals.bbf());
            if (key != null) {
                string[] asValueNames = key.GetValueNames();
                foreach (string value in asValueNames) {
                    // Exact, case-sensitive ordinal comparison of each value name. The first match
                    // is enough, so the loop breaks.
                    if (value.Equals(a.Literals.bbg())) {
                        HasAlternateCmm = true;
                        break;
                    }
                }
                // Closed only when it was opened. An exception thrown by GetValueNames would skip
                // this call.
                key.Close();
            }
        }
        /// <summary>
        /// Returns the profile file name for the given monitor handle. It tries the colour-profile
        /// API first, using the cached display path, and falls back to GetICMProfile on an
        /// information context whenever that yields a null or empty name.
        /// </summary>
        public static string GetDisplayProfileName(nint monitor) {
            string name = null;
            // Get monitor
            DisplayNative.MonitorInfoEx monitorInfo = new DisplayNative.MonitorInfoEx();
            // The size field has to be set before the call for the native side to accept the
            // struct. The result of GetMonitorInfo is not checked, so a failed call leaves
            // DeviceName empty.
            monitorInfo.Size = (uint)Marshal.SizeOf(monitorInfo);
            DisplayNative.DisplayConfigNative.GetMonitorInfo(monitor, ref monitorInfo);
            // If we're running Windows Vista, we should go with the instructions
            // in http://msdn.microsoft.com/en-us/library/windows/desktop/dd372474%28v=vs.85%29.aspx
            if (ColorProfileHelper.IsWcsEnabled) {
                // Every failure inside this block is swallowed, including the ArgumentException
                // from DisplayPathInfo when no path matches. name then stays null and the fallback
                // below runs.
                try {
                    // Look up the display path for the monitor
                    ProfileCacheEntry entry;
                    IntPtr profileName = IntPtr.Zero;
                    // A cache miss triggers the full display-path query. A hit reuses the adapter
                    // id and source id stored for that device name.
                    if (!profileCache.TryGetValue(monitorInfo.DeviceName, out entry)) {
                        // May throw when no active path has this device name. The exception is
                        // caught below, and nothing is added to the cache.
                        DisplayNative.DisplayPathInfo pathInfo = new DisplayNative.DisplayPathInfo(monitorInfo.DeviceName);
                        entry = new ProfileCacheEntry();
                        entry.AdapterLuid = pathInfo.Source.AdapterId;
                        entry.TargetId = pathInfo.Source.SourceId;
                        profileCache.Add(monitorInfo.DeviceName, entry);
                    }
                    // Get user profile via API
                    if (ColorProfileNative.ColorProfileGetDisplayUserScope(entry.AdapterLuid, entry.TargetId, out userScope) == 0) {
                        // Uses the scope just returned for this adapter and source. profileName
                        // receives native memory that must be released after the string is copied
                        // out.
                        int hr = ColorProfileNative.ColorProfileGetDisplayDefault(userScope, entry.AdapterLuid, entry.TargetId, ProfileType.Icc, ProfileSubtype.Saturation, out profileName);
                        if (hr == 0) {
                            // The text is copied into a managed string before the buffer is freed,
                            // so name stays valid after the next line.
                            name = Marshal.PtrToStringUni(profileName);
                            Marshal.FreeHGlobal(profileName);
                        } else if (hr == unchecked((int)0x80070002)) {
                            // This specific HRESULT is treated as "no profile assigned", and the
                            // name of the sRGB profile is returned instead. Any other failure
                            // leaves name null.
                            name = ColorProfile.GetSrgbProfileName();
                        }
                    }
                } catch {
                }
            }
            // Also catches the case where WCS is disabled or the API returned an empty string.
            if (string.IsNullOrEmpty(name)) {
                // Fall back to the CreateIC/GetICMProfile method
                StringBuilder sb = new StringBuilder(2048);
                // nSize is only a receiver for the out parameter. The builder's capacity of 2048
                // is what actually bounds the name GetICMProfile can write.
                int nSize = sb.Capacity;
                // Opens an information context for the monitor's device name. The driver argument
                // comes from a.Literals.bbh().
                IntPtr hdc = DisplayNative.CreateIC(a.Literals.bbh(), monitorInfo.DeviceName, IntPtr.Zero, IntPtr.Zero);
                // The return value is ignored. If the call fails, the builder stays empty and an
                // empty string is returned.
                DisplayNative.GetICMProfile(hdc, out nSize, sb);
                DisplayNative.DeleteDC(hdc);
                // May be an empty string, never null, once this fallback path has run.
                name = sb.ToString();
            }
            return name;
        }
    }
    /// <summary>
    /// Winspool imports for opening printers and reading or changing their settings. Each handle
    /// from OpenPrinter must be released with ClosePrinter.
    /// </summary>
    public class PrinterNative {
        [DllImport("Winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string printerName, out nint printer, nint defaults);
        [DllImport("Winspool.drv")]
        public static extern bool ClosePrinter(nint printer);
        /// <summary>
        /// Overload that passes a PrinterInfo class instance. Because it is a class, it is
        /// marshaled as a pointer to a formatted block, and the needed argument reports the
        /// required buffer size.
        /// </summary>
        [DllImport("Winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetPrinter(nint printer, int level, PrinterInfo info, int bufferSize, out int needed);
        /// <summary>
        /// Raw-buffer overload, for callers that allocate the size reported in needed and then read
        /// the data themselves.
        /// </summary>
        [DllImport("Winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetPrinter(nint printer, int level, nint buffer, int bufferSize, out int needed);
        [DllImport("Winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetPrinter(nint printer, int level, PrinterInfo info, int command);
        [DllImport("Winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetPrinter(nint printer, int level, nint buffer, int command);
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class PrinterInfo {
            [MarshalAs(UnmanagedType.LPWStr)] public string ServerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string PrinterName;
            [MarshalAs(UnmanagedType.LPWStr)] public string ShareName;
            [MarshalAs(UnmanagedType.LPWStr)] public string PortName;
            [MarshalAs(UnmanagedType.LPWStr)] public string DriverName;
            [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
            [MarshalAs(UnmanagedType.LPWStr)] public string Location;
            public nint DevModePointer;
            [MarshalAs(UnmanagedType.LPWStr)] public string SepFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string PrintProcessor;
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType;
            [MarshalAs(UnmanagedType.LPWStr)] public string Parameters;
            public nint SecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint JobCount;
            public uint AveragePpm;
        }
    }
    public class MessageNative {
        [DllImport("User32.dll")]
        public static extern int SendMessage(nint hWnd, WindowMessage msg, nint wParam, nint lParam);
        /// <summary>
        /// Overload for messages whose lParam is text. The string is marshaled with the default
        /// ANSI character set and is valid only for the duration of the call.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int SendMessage(nint hWnd, WindowMessage msg, nint wParam, string lParam);
    }
    /// <summary>
    /// kernel32 memory imports. A handle passed to GlobalLock or LocalLock must be unlocked with
    /// the matching Unlock call before it is freed.
    /// </summary>
    public class MemoryNative {
        [DllImport("kernel32.dll")]
        public static extern nint GlobalLock(nint handle);
        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(nint handle);
        [DllImport("kernel32.dll")]
        public static extern bool GlobalFree(nint handle);
        [DllImport("kernel32.dll")]
        public static extern nint LocalAlloc(uint flags, uint bytes);
        [DllImport("kernel32.dll")]
        public static extern nint LocalLock(nint handle);
        [DllImport("kernel32.dll")]
        public static extern bool LocalUnlock(nint handle);
        [DllImport("kernel32.dll")]
        public static extern bool LocalFree(nint handle);
        [DllImport("kernel32.dll")]
        public static extern int LocalSize(nint handle);
        /// <summary>
        /// Binds to RtlMoveMemory under a friendlier name. Move semantics mean the source and
        /// destination ranges may overlap.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(nint destination, nint source, int length);
    }
    /// <summary>
    /// Wraps undocumented uxtheme exports behind build-number checks, so callers on older builds
    /// get a no-op or a default result instead of calling them.
    /// </summary>
    public class VisualStyleHelper {
        /// <summary>
        /// True from build 17763 upward. The guards below use this as the minimum build for the
        /// uxtheme exports imported by ordinal.
        /// </summary>
        public static bool IsWindows10Rs5OrLater {
            get {
                return Environment.OSVersion.Version.Build >= 17763;
            }
        }
        public static bool IsWindows10V1903OrLater {
            get {
                return Environment.OSVersion.Version.Build >= 18362;
            }
        }
        public static bool IsWindows11OrLater {
            get {
                return Environment.OSVersion.Version.Build >= 22000;
            }
        }
        /// <summary>
        /// Does nothing below build 17763.
        /// </summary>
        public static void RefreshColorPolicy() {
            if (VisualStyleHelper.IsWindows10Rs5OrLater) {
                ThemeNative.RefreshImmersiveColorPolicyState();
            }
        }
        /// <summary>
        /// Returns false without calling into uxtheme on builds below 17763. Otherwise it returns
        /// what the native call reports.
        /// </summary>
        public static bool EnableDarkModeForWindow(nint hWnd, bool allow) {
            if (!VisualStyleHelper.IsWindows10Rs5OrLater) {
                return false;
            } else {
                return ThemeNative.AllowDarkModeForWindow(hWnd, allow);
            }
        }
        /// <summary>
        /// Below build 17763, no native call is made and Default (0) is returned. Between 17763 and
        /// 18362, the forced modes are softened before the call: ForceDark becomes AllowDark and
        /// ForceLight becomes Default. From 18362 on, the mode is passed unchanged.
        /// </summary>
        public static PreferredAppMode ApplyPreferredAppMode(PreferredAppMode mode) {
            if (VisualStyleHelper.IsWindows10Rs5OrLater) {
                if (!IsWindows10V1903OrLater) {
                    if (mode == PreferredAppMode.ForceDark) {
                        mode = PreferredAppMode.AllowDark;
                    } else if (mode == PreferredAppMode.ForceLight) {
                        mode = PreferredAppMode.Default;
                    }
                }
                return ThemeNative.SetPreferredAppMode(mode);
            }
            // default(PreferredAppMode) is Default, value 0.
            return default(PreferredAppMode);
        }
        public static int ApplyWindowTheme(nint hWnd, string subAppName, string subIdList) {
            return ThemeNative.SetWindowTheme(hWnd, subAppName, subIdList);
        }
        public enum PreferredAppMode {
            Default = 0,
            AllowDark = 1,
            ForceDark = 2,
            ForceLight = 3,
            Max = 4
        }
        /// <summary>
        /// The first three imports bind by export ordinal, not by name, so they depend on uxtheme
        /// exposing those ordinals with these signatures.
        /// </summary>
        private class ThemeNative {
            [DllImport("uxtheme.dll", EntryPoint = "#104")]
            public static extern void RefreshImmersiveColorPolicyState();
            [DllImport("uxtheme.dll", EntryPoint = "#133")]
            public static extern bool AllowDarkModeForWindow(nint hWnd, bool allow);
            [DllImport("uxtheme.dll", EntryPoint = "#135")]
            public static extern PreferredAppMode SetPreferredAppMode(PreferredAppMode mode);
            [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
            public static extern int SetWindowTheme(nint hWnd, string subAppName, string subIdList);
        }
    }
    /// <summary>
    /// The interface is returned through an out parameter as an HRESULT-style int; callers must
    /// check it before using folder.
    /// </summary>
    public class ShellNative {
        [DllImport("shell32.dll")]
        public static extern int SHGetDesktopFolder(out IDesktopFolder folder);
    }
    /// <summary>
    /// Sets DWM window attributes by writing a four-byte integer into a CoTaskMem buffer and
    /// passing its address and size.
    /// </summary>
    public class DwmHelper {
        /// <summary>
        /// Writes 1 for enabled and 0 otherwise. It tries attribute 20 first and, only if that
        /// returns nonzero, retries with attribute 19 using the same buffer. The returned code is
        /// from the last attempt.
        /// </summary>
        public static int SetImmersiveDarkMode(nint hWnd, bool enabled) {
            // The buffer is freed on every path before the method returns. An exception thrown
            // between allocation and free would skip the release.
            nint value = Marshal.AllocCoTaskMem(4);
            Marshal.WriteInt32(value, enabled == true ? 1 : 0);
            int result = DwmHelper.DwmNative.DwmSetWindowAttribute(hWnd, DwmWindowAttribute.UseImmersiveDarkMode, value, 4);
            if (result != 0) {
                result = DwmHelper.DwmNative.DwmSetWindowAttribute(hWnd, DwmWindowAttribute.UseImmersiveDarkModeLegacy, value, 4);
            }
            Marshal.FreeCoTaskMem(value);
            return result;
        }
        /// <summary>
        /// Passes the enum's integer value directly, for example Tabbed is 4 and Auto is 0.
        /// </summary>
        public static int SetSystemBackdropType(nint hWnd, DwmHelper.BackdropType backdrop) {
            nint value = Marshal.AllocCoTaskMem(4);
            Marshal.WriteInt32(value, (int)backdrop);
            int result = DwmHelper.DwmNative.DwmSetWindowAttribute(hWnd, DwmWindowAttribute.SystemBackdrop, value, 4);
            Marshal.FreeCoTaskMem(value);
            return result;
        }
        /// <summary>
        /// UseImmersiveDarkMode takes the implicit value 20, one after the legacy value 19.
        /// </summary>
        public enum DwmWindowAttribute : int {
            UseImmersiveDarkModeLegacy = 19,
            UseImmersiveDarkMode,
            SystemBackdrop = 38
        }
        public enum BackdropType {
            Auto,
            None,
            Main,
            Transient,
            Tabbed
        }
        private class DwmNative {
            [DllImport("dwmapi.dll")]
            public static extern int DwmSetWindowAttribute(nint hWnd, DwmWindowAttribute attribute, nint value, int size);
        }
    }
    /// <summary>
    /// Adapts MemoryStream to COM IStream so native code can read and write it. Only Read, Write
    /// and Commit are functional; Commit forwards to Flush, and every other IStream member throws
    /// NotSupportedException.
    /// </summary>
    public class ComMemoryStream : MemoryStream, IStream {
        public void Clone(out IStream stream) {
            throw new NotSupportedException();
        }
        public void Commit(int flags) {
            Flush();
        }
        public void CopyTo(IStream stream, long count, IntPtr bytesRead, IntPtr bytesWritten) {
            throw new NotSupportedException();
        }
        public void LockRegion(long offset, long count, int lockType) {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Always reads into the buffer from offset 0. The count written to bytesRead is the number
        /// actually read, which is less than count near the end of the stream. The write is skipped
        /// when the caller passes a null pointer.
        /// </summary>
        public void Read(byte[] buffer, int count, IntPtr bytesRead) {
            int read = base.Read(buffer, 0, count);
            if (bytesRead != IntPtr.Zero) {
                Marshal.WriteInt32(bytesRead, read);
            }
        }
        public void Revert() {
            throw new NotSupportedException();
        }
        /// <summary>
        /// COM callers cannot reposition the stream through this method. Managed code can still
        /// move it through MemoryStream.Position or MemoryStream.Seek.
        /// </summary>
        public void Seek(long offset, int origin, IntPtr newPosition) {
            throw new NotSupportedException();
        }
        public void SetSize(long size) {
            throw new NotSupportedException();
        }
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG statistics, int flags) {
            throw new NotSupportedException();
        }
        public void UnlockRegion(long offset, long count, int lockType) {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Writes count bytes from the start of the buffer at the current position, growing the
        /// stream as needed. It reports count as written whenever bytesWritten is non-null.
        /// </summary>
        public void Write(byte[] buffer, int count, IntPtr bytesWritten) {
            base.Write(buffer, 0, count);
            if (bytesWritten != IntPtr.Zero) {
                Marshal.WriteInt32(bytesWritten, count);
            }
        }
    }
}
