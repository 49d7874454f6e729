using System;
using System.Runtime.InteropServices;
namespace App.Widgets {
   [StructLayout(LayoutKind.Explicit, Size = 524)]
	public struct StrRet {
		[FieldOffset(0)]
		public uint Type; // contains the STRRET type

		[FieldOffset(8)]
		public IntPtr OleStr;

		[FieldOffset(8)]
		public IntPtr Str;

		[FieldOffset(8)]
		public uint Offset; // Offset into SHITEMID from start to the beginning of the string
		[DllImport("shlwapi.dll", EntryPoint = "StrRetToBSTR")]
		private static extern int StrRetToBSTR([In, Out] ref StrRet p0, [In] IntPtr p1, [MarshalAs(UnmanagedType.BStr)] out string p2);

		public string ReadString(IntPtr @as) {

			string by;
			Marshal.ThrowExceptionForHR(StrRetToBSTR(ref this, @as, out by));
			return by;
		}
	}
}
