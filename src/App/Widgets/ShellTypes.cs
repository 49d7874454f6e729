using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Widgets {
	// IShellFolder: every slot in vtable order.
	[ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDesktopFolder {
		/// <summary>
		/// PreserveSig hands back the HRESULT instead of throwing, so every caller must check the
		/// return value.
		/// </summary>
		[PreserveSig] int ParseDisplayName(IntPtr hwnd, IntPtr bindContext, [MarshalAs(UnmanagedType.LPWStr)] string name, ref uint eaten, out IntPtr idList, ref AttributeFlags attributes);
		[PreserveSig] int EnumObjects(IntPtr hwnd, EnumFlags flags, out ItemEnumerator enumerator);
		[PreserveSig] int BindToObject(IntPtr idList, IntPtr bindContext, ref Guid iid, out IntPtr result);
		[PreserveSig] int BindToStorage(IntPtr idList, IntPtr bindContext, ref Guid iid, out IntPtr result);
		[PreserveSig] int CompareIDs(IntPtr lParam, IntPtr idList1, IntPtr idList2);
		[PreserveSig] int CreateViewObject(IntPtr hwnd, ref Guid iid, out IntPtr result);
		[PreserveSig] int GetAttributesOf(uint count, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] idLists, ref AttributeFlags attributes);
		[PreserveSig] int GetUIObjectOf(IntPtr hwnd, uint count, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] idLists, ref Guid iid, IntPtr reserved, out IntPtr result);
		[PreserveSig] int GetDisplayNameOf(IntPtr idList, NameFlags flags, out StrRet name);
		[PreserveSig] int SetNameOf(IntPtr hwnd, IntPtr idList, [MarshalAs(UnmanagedType.LPWStr)] string name, NameFlags flags, out IntPtr newIdList);
	}

	// IEnumIDList
	[ComImport, Guid("000214F2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ItemEnumerator {
		/// <summary>
		/// fetched can be lower than count, and then only that many entries of idLists are filled.
		/// Each returned item list belongs to the caller and is released with ILFree.
		/// </summary>
		[PreserveSig] int Next(uint count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] idLists, out uint fetched);
		[PreserveSig] int Skip(uint count);
		[PreserveSig] int Reset();
		[PreserveSig] int Clone(out ItemEnumerator clone);
	}

	// SFGAO
	[Flags]
	public enum AttributeFlags : uint {
		/// <summary>
		/// These are shell bit masks and can be combined. Only the bits used here are named.
		/// </summary>
		Stream = 0x400000,
		FileSysAncestor = 0x10000000,
		Folder = 0x20000000,
		FileSystem = 0x40000000,
	}

	// SHCONTF
	[Flags]
	public enum EnumFlags : uint {
		/// <summary>
		/// The values combine; the folder and non-folder bits are both needed to list both kinds.
		/// </summary>
		Folders = 0x20,
		NonFolders = 0x40,
		IncludeHidden = 0x80,
	}

	// SHGDN
	[Flags]
	public enum NameFlags : uint {
		/// <summary>
		/// InFolder and ForParsing combine with the others; Normal is the absence of all bits.
		/// </summary>
		Normal = 0,
		InFolder = 1,
		ForEditing = 0x1000,
		ForAddressBar = 0x4000,
		ForParsing = 0x8000,
	}

	public static class PidlNative {
		/// <summary>
		/// ILClone and ILCombine allocate new item lists, which must be released with ILFree.
		/// </summary>
		[DllImport("shell32.dll")]
		public static extern IntPtr ILClone(IntPtr idList);
		[DllImport("shell32.dll")]
		public static extern IntPtr ILCombine(IntPtr idList1, IntPtr idList2);
		/// <summary>
		/// The buffer needs room for at least MAX_PATH (260) characters. False means the list has
		/// no file-system path.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		public static extern bool SHGetPathFromIDListW(IntPtr idList, StringBuilder path);
		[DllImport("shell32.dll")]
		public static extern IntPtr ILFindLastID(IntPtr idList);
		/// <summary>
		/// Changes the list in place. The pointer from ILFindLastID points into the same block, so
		/// it is never freed on its own.
		/// </summary>
		[DllImport("shell32.dll")]
		public static extern bool ILRemoveLastID(IntPtr idList);
		[DllImport("shell32.dll")]
		public static extern void ILFree(IntPtr idList);
	}
}
