// Colour management through Windows' ICM: ICC profiles and multi-profile transforms (mscms.dll) and
// the colour setup (icmui.dll).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Widgets {
	/// <summary>
	/// Each value is cast straight to uint for CreateMultiProfileTransform, so the order must keep
	/// the ICM intent numbering 0 to 3.
	/// </summary>
	public enum RenderIntent {
		Perceptual,
		RelativeColorimetric,
		Saturation,
		AbsoluteColorimetric
	}

	[Flags]
	public enum ColorManagementCaps {
		CM_NONE = 0,
		CM_DEVICE_ICM = 1,
		CM_GAMMA_RAMP = 2,
		CM_CMYK_COLOR = 4
	}

	// An open ICC profile (HPROFILE).
	public class ColorProfile : IDisposable {
		const uint DescriptionTag = 0x64657363, LocalizedType = 0x6D6C7563; // 'desc' (tag and v2 type), 'mluc'

		/// <summary>
		/// PROFILE: Type 1 means Data holds a file name and Type 2 means it holds the profile
		/// bytes. Size is in bytes either way.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct Profile {
			public uint Type;
			public IntPtr Data;
			public uint Size;
		}

		[DllImport("mscms.dll")]
		static extern IntPtr OpenColorProfileW(ref Profile profile, uint access, uint share, uint creation);
		[DllImport("mscms.dll")]
		static extern bool CloseColorProfile(IntPtr profile);
		[DllImport("mscms.dll")]
		static extern bool GetColorProfileElement(IntPtr profile, uint tag, uint offset, ref uint size, byte[] element, out bool reference);
		[DllImport("mscms.dll", CharSet = CharSet.Unicode)]
		static extern bool GetColorDirectoryW(string machine, StringBuilder buffer, ref uint size);
		[DllImport("mscms.dll", CharSet = CharSet.Unicode)]
		static extern bool GetStandardColorSpaceProfileW(string machine, uint profileId, StringBuilder name, ref uint size);
		[DllImport("mscms.dll")]
		static extern bool CreateProfileFromLogColorSpaceA(ref LogColorSpace colorSpace, out IntPtr profile);

		IntPtr handle, memory;

		// A profile file; a bare name is in the colour directory.
		public ColorProfile(string name) {
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException(nameof(name));
			// A name with no directory part is joined to the colour directory. If that lookup
			// fails, the name is opened as given.
			if (Path.GetFileName(name) == name) {
				StringBuilder directory = new StringBuilder(1024);
				// The size is in bytes, so 1024 UTF-16 characters need 2048.
				uint size = 2048u;
				if (GetColorDirectoryW(null, directory, ref size))
					name = Path.Combine(directory.ToString(), name);
			}
			IntPtr text = Marshal.StringToHGlobalUni(name);
			// The size counts the terminating null: a 10-character path gives (10 + 1) * 2 = 22
			// bytes. The unmanaged copy is freed whether or not Open throws.
			try { Open(1u, text, (uint)(name.Length + 1) * 2u); }
			finally { Marshal.FreeHGlobal(text); }
		}

		// Profile bytes in memory (an embedded profile).
		public ColorProfile(IntPtr data, uint size) {
			// A null pointer or a zero size throws, so Open never sees an empty buffer.
			if (data == IntPtr.Zero || size == 0u)
				throw new ArgumentException(nameof(size));
			Open(2u, data, size);
		}

		void Open(uint type, IntPtr data, uint size) {
			Profile profile = new Profile { Type = type, Data = data, Size = size };
			handle = OpenColorProfileW(ref profile, 1u, 1u, 3u); // PROFILE_READ, FILE_SHARE_READ, OPEN_EXISTING
			// Failure throws, so a constructed instance holds a non-zero handle until Dispose.
			if (handle == IntPtr.Zero)
				throw new IOException();
		}

		public IntPtr GetHandle() => handle;

		// The profile's description: a v2 'desc' or a v4 'mluc' (en-US, else the first record).
		public string GetDescription() {
			uint size = 0u;
			bool reference;
			// This first call passes no buffer and only asks for the tag size. A missing tag
			// leaves size at 0, and the check below then returns empty.
			GetColorProfileElement(handle, DescriptionTag, 0u, ref size, null, out reference);
			byte[] tag = new byte[size];
			if (size < 12u || !GetColorProfileElement(handle, DescriptionTag, 0u, ref size, tag, out reference))
				return string.Empty;
			// Both layouts keep a count at offset 8: the ASCII length in 'desc' or the record
			// count in 'mluc'. It is capped by the bytes after the 12-byte head, so a declared 100
			// in a 40-byte tag gives 28.
			int count = Math.Min(BigEndian(tag, 8), (int)size - 12);
			if (BigEndian(tag, 0) == DescriptionTag && count > 0)
				return Encoding.ASCII.GetString(tag, 12, count).TrimEnd('\0');
			// An 'mluc' needs its 16-byte head plus at least one 12-byte record, which is 28
			// bytes.
			if (BigEndian(tag, 0) != LocalizedType || count < 1 || size < 28u)
				return string.Empty;
			// Records start at 16, and their size comes from offset 12 with a floor of 12. When no
			// enUS record is found, the first record is used.
			int record = 16, recordSize = Math.Max(BigEndian(tag, 12), 12);
			for (int i = 16; i < 16 + count * recordSize && i + 12 <= size; i += recordSize)
				if (BigEndian(tag, i) == 0x656E5553) { // "enUS"
					record = i;
					break;
				}
			// Each record gives the length and offset of UTF-16BE text, counted from the start of
			// the tag. Negative values or values past the tag give empty.
			int length = BigEndian(tag, record + 4), offset = BigEndian(tag, record + 8);
			return offset < 0 || length < 0 || offset + length > size ? string.Empty : Encoding.BigEndianUnicode.GetString(tag, offset, length).TrimEnd('\0');
		}

		// The standard sRGB profile's file name.
		public static string GetSrgbProfileName() {
			StringBuilder name = new StringBuilder(1024);
			uint size = 2048u;
			// Returns null when the lookup fails.
			return GetStandardColorSpaceProfileW(null, (uint)ColorSpaceType.LCS_sRGB, name, ref size) ? name.ToString() : null;
		}

		// An sRGB profile made from a LOGCOLORSPACE.
		public static ColorProfile CreateSrgbProfile() {
			LogColorSpace colorSpace = new LogColorSpace(true);
			IntPtr data;
			if (!CreateProfileFromLogColorSpaceA(ref colorSpace, out data))
				throw new ExternalException();
			try {
				// An ICC header starts with the profile size as a big-endian uint, so the first 4
				// bytes give the buffer length.
				byte[] header = new byte[4];
				Marshal.Copy(data, header, 0, 4);
				ColorProfile profile = new ColorProfile(data, (uint)BigEndian(header, 0));
				// The profile takes over the buffer, and Dispose frees it with GlobalFree after
				// closing the handle.
				profile.memory = data;
				return profile;
			}
			catch {
				MemoryNative.GlobalFree(data);
				throw;
			}
		}

		/// <summary>
		/// ICC data is big-endian: bytes 00 00 01 2C give 300.
		/// </summary>
		static int BigEndian(byte[] data, int index) => data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3];

		public void Dispose() {
			if (handle != IntPtr.Zero)
				CloseColorProfile(handle);
			if (memory != IntPtr.Zero)
				MemoryNative.GlobalFree(memory);
			// Both fields are zeroed, so a second Dispose does nothing.
			handle = memory = IntPtr.Zero;
		}
	}

	// Colour transforms.
	public static class ColorTransform {
		[StructLayout(LayoutKind.Sequential)]
		public class ProfileList {
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			IntPtr[] profiles = new IntPtr[3];
			public void SetFirst(IntPtr profile) { profiles[0] = profile; }
			public void SetSecond(IntPtr profile) { profiles[1] = profile; }
			public void SetThird(IntPtr profile) { profiles[2] = profile; }
		}

		[StructLayout(LayoutKind.Sequential)]
		public class IntentList {
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			uint[] intents = new uint[3];
			public void SetFirst(RenderIntent intent) { intents[0] = (uint)intent; }
			public void SetSecond(RenderIntent intent) { intents[1] = (uint)intent; }
			public void SetThird(RenderIntent intent) { intents[2] = (uint)intent; }
		}

		// BMFORMAT
		public enum BitmapFormat {
			BM_x555RGB = 0,
			BM_RGBTRIPLETS = 2,
			BM_xRGBQUADS = 8
		}

		[DllImport("mscms.dll")]
		public static extern IntPtr CreateMultiProfileTransform(ProfileList profiles, uint profileCount, IntentList intents, uint intentCount, uint flags, uint preferredCmm);
		[DllImport("mscms.dll")]
		public static extern bool TranslateBitmapBits(IntPtr transform, IntPtr source, BitmapFormat sourceFormat, int width, int height, int sourceStride, IntPtr target, BitmapFormat targetFormat, int targetStride, IntPtr callback, nuint callbackData);
		[DllImport("mscms.dll")]
		public static extern bool DeleteColorTransform(IntPtr transform);
	}

	// COLORMATCHSETUPW
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ColorMatchSetup {
		public uint Size, Version, Flags;
		public IntPtr Owner;
		public string SourceName, DisplayName, PrinterName;
		public RenderIntent RenderingIntent, ProofingIntent;
		public string MonitorProfile;
		public uint MonitorProfileSize;
		public string PrinterProfile;
		public uint PrinterProfileSize;
		public string TargetProfile;
		public uint TargetProfileSize;
		public IntPtr Hook, HookParam, ApplyCallback, ApplyCallbackParam;

		[DllImport("icmui.dll", CharSet = CharSet.Unicode)]
		static extern bool SetupColorMatchingW(ref ColorMatchSetup setup);

		public ColorMatchSetup(bool initialize) : this() {
			if (initialize) {
				// Size must be the marshalled size of this struct, and Version names the layout
				// the dialog expects.
				Size = (uint)Marshal.SizeOf(typeof(ColorMatchSetup));
				Version = 0x200u; // COLOR_MATCH_VERSION
			}
		}

		/// <summary>
		/// this is passed by ref, so anything the dialog writes back lands in this instance.
		/// </summary>
		public bool Show() => SetupColorMatchingW(ref this);
	}
}
