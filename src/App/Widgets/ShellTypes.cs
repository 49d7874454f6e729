using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Widgets {
	// IShellFolder: every slot in vtable order.
	[ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDesktopFolder {
		[PreserveSig] int yc(IntPtr hwnd, IntPtr bindContext, [MarshalAs(UnmanagedType.LPWStr)] string name, ref uint eaten, out IntPtr idList, ref AttributeFlags attributes);
		[PreserveSig] int yc(IntPtr hwnd, EnumFlags flags, out ItemEnumerator enumerator);
		[PreserveSig] int yc(IntPtr idList, IntPtr bindContext, ref Guid iid, out IntPtr result);
		[PreserveSig] int ym(IntPtr idList, IntPtr bindContext, ref Guid iid, out IntPtr result);
		[PreserveSig] int yc(IntPtr lParam, IntPtr idList1, IntPtr idList2);
		[PreserveSig] int yn(IntPtr hwnd, ref Guid iid, out IntPtr result);
		[PreserveSig] int yc(uint count, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] idLists, ref AttributeFlags attributes);
		[PreserveSig] int yo(IntPtr hwnd, uint count, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] idLists, ref Guid iid, IntPtr reserved, out IntPtr result);
		[PreserveSig] int yc(IntPtr idList, NameFlags flags, out StrRet name);
		[PreserveSig] int yp(IntPtr hwnd, IntPtr idList, [MarshalAs(UnmanagedType.LPWStr)] string name, NameFlags flags, out IntPtr newIdList);
	}

	// IEnumIDList
	[ComImport, Guid("000214F2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ItemEnumerator {
		[PreserveSig] int yc(uint count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] idLists, out uint fetched);
		[PreserveSig] int yd(uint count);
		[PreserveSig] int ye();
		[PreserveSig] int yf(out ItemEnumerator clone);
	}

	// SFGAO
	[Flags]
	public enum AttributeFlags : uint {
		Stream = 0x400000,
		FileSysAncestor = 0x10000000,
		Folder = 0x20000000,
		FileSystem = 0x40000000,
	}

	// SHCONTF
	[Flags]
	public enum EnumFlags : uint {
		Folders = 0x20,
		NonFolders = 0x40,
		IncludeHidden = 0x80,
	}

	// SHGDN
	[Flags]
	public enum NameFlags : uint {
		Normal = 0,
		InFolder = 1,
		ForEditing = 0x1000,
		ForAddressBar = 0x4000,
		ForParsing = 0x8000,
	}

	public static class PidlNative {
		[DllImport("shell32.dll", EntryPoint = "ILClone")]
		public static extern IntPtr yg(IntPtr idList);
		[DllImport("shell32.dll", EntryPoint = "ILCombine")]
		public static extern IntPtr yg(IntPtr idList1, IntPtr idList2);
		[DllImport("shell32.dll", EntryPoint = "SHGetPathFromIDListW", CharSet = CharSet.Unicode)]
		public static extern bool yg(IntPtr idList, StringBuilder path);
		[DllImport("shell32.dll", EntryPoint = "ILFindLastID")]
		public static extern IntPtr yh(IntPtr idList);
		[DllImport("shell32.dll", EntryPoint = "ILRemoveLastID")]
		public static extern bool yi(IntPtr idList);
		[DllImport("shell32.dll", EntryPoint = "ILFree")]
		public static extern void yj(IntPtr idList);
	}
}
