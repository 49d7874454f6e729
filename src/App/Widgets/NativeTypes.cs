using System;
using System.IO;
using System.Runtime.InteropServices;

namespace App.Widgets {
	/// <summary>
	/// BITMAPV5HEADER.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BitmapV5Header {
		/// <summary>
		/// Field order and types give the 124-byte layout named by HeaderKind.BITMAPV5HEADER. The
		/// first 40 bytes match BITMAPINFOHEADER and the first 108 match BITMAPV4HEADER.
		/// </summary>
		public uint Size;
		public int Width, Height;
		public ushort Planes, BitCount;
		public CompressionKind Compression;
		public uint SizeImage;
		public int XPelsPerMeter, YPelsPerMeter;
		public uint ClrUsed, ClrImportant, RedMask, GreenMask, BlueMask, AlphaMask, CSType;
		public CieXyzTriple Endpoints;
		public uint GammaRed, GammaGreen, GammaBlue, Intent, ProfileData, ProfileSize, Reserved;
	}

	/// <summary>
	/// BITMAPFILEHEADER: 'B', 'M', file size, two reserved words, offset of the bits.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct BitmapFileHeader {
		/// <summary>
		/// Pack = 1 keeps this at 14 bytes. Default packing would align FileSize to offset 4 and
		/// make it 16 bytes, shifting every field after the signature.
		/// </summary>
		public byte SignatureB, SignatureM;
		public uint FileSize;
		public ushort Reserved1, Reserved2;
		public uint OffBits;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CieXyzTriple {
		/// <summary>
		/// Nine 32-bit values, 36 bytes in all. They sit between CSType and GammaRed in the V5
		/// header.
		/// </summary>
		public int RedX, RedY, RedZ, GreenX, GreenY, GreenZ, BlueX, BlueY, BlueZ;
	}

	/// <summary>
	/// BITMAPINFO with a BITMAPINFOHEADER and the first palette entry.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BitmapInfo {
		/// <summary>
		/// Colors holds only the first palette entry, which makes the struct 44 bytes. Further
		/// entries follow it in memory.
		/// </summary>
		public uint Size;
		public int Width, Height;
		public ushort Planes, BitCount;
		public CompressionKind Compression;
		public uint SizeImage;
		public int XPelsPerMeter, YPelsPerMeter;
		public uint ClrUsed, ClrImportant, Colors;
	}

	public enum CompressionKind : uint {
		BI_RGB, BI_RLE8, BI_RLE4, BI_BITFIELDS, BI_JPEG, BI_PNG
	}

	/// <summary>
	/// Kinds of bitmap header, by their size.
	/// </summary>
	public enum HeaderKind : uint {
		/// <summary>
		/// Each value is the header size in bytes, so a header's own Size field maps straight to
		/// its kind.
		/// </summary>
		BITMAPCOREHEADER = 12, BITMAPINFOHEADER = 40, BITMAPV2INFOHEADER = 52, BITMAPV3INFOHEADER = 56,
		BITMAPV4HEADER = 108, BITMAPV5HEADER = 124
	}

	public enum ColorSpaceType : uint {
		LCS_CALIBRATED_RGB = 0,
		/// <summary>
		/// These must equal the Windows constants exactly, because a CSType read from a header is
		/// compared with them.
		/// </summary>
		LCS_sRGB = 0x73524742,
		LCS_WINDOWS_COLOR_SPACE = 0x57696E20,
		PROFILE_LINKED = 0x4C494E4B,
		PROFILE_EMBEDDED = 0x4D424544
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct Luid {
		public uint LowPart;
		public int HighPart;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct MonitorRect {
		public int Left, Top, Right, Bottom;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DisplayRect {
		public int Left, Top, Right, Bottom;
	}

	/// <summary>
	/// The POINTL that leads DISPLAYCONFIG_DESKTOP_IMAGE_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ModeInfoHeader {
		public int X, Y;
	}

	/// <summary>
	/// Susie's PictureInfo: left, top, width, height, x/y density, colour depth, text handle.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class DecodeResult {
		/// <summary>
		/// Pack = 1 places TextHandle at offset 22 with no padding before it.
		/// </summary>
		public int Left, Top, Width, Height;
		public ushort XDensity, YDensity;
		public short ColorDepth;
		public IntPtr TextHandle;
	}

	/// <summary>
	/// Susie plug-in return codes.
	/// </summary>
	public enum LoadStatus : int {
		/// <summary>
		/// The members after NotImplemented count up from 0, so their order matters: Success is 0,
		/// Aborted is 1, and so on.
		/// </summary>
		NotImplemented = -1, Success, Aborted, UnknownFormat, DataBroken, OutOfMemory, MemoryError, ReadError, FileError, InternalError
	}

	public enum MonitorFlags : uint {
		MONITOR_DEFAULTTONULL, MONITOR_DEFAULTTOPRIMARY, MONITOR_DEFAULTTONEAREST
	}

	public enum WindowMessage : uint {
		WM_GETTEXTLENGTH = 0x000E,
		EM_SETSEL = 0x00B1,
		EM_REPLACESEL = 0x00C2
	}

	public static class StringExtensions {
		/// <summary>
		/// Removes the quotes around a path or URL.
		/// </summary>
		public static string UnquoteString(string value) {
			value = value.Trim();
			// A pair of quotes is stripped only when the trimmed value both starts and ends with
			// one. For example, "a b" gives a b, and a lone quote stays. A null value throws on
			// Trim.
			return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2) : value;
		}

		/// <summary>
		/// A Windows argument "C:\dir\" arrives as C:\dir": gives the trailing separator back.
		/// </summary>
		public static string ReplaceTrailingQuote(string value) {
			// Example: C:\dir" becomes C:\dir\ on Windows. Only one trailing quote is replaced.
			return value.EndsWith("\"") ? value.Substring(0, value.Length - 1) + Path.DirectorySeparatorChar : value;
		}
	}
}
