using System;
using System.Runtime.InteropServices;
namespace App.Widgets {
   [StructLayout(LayoutKind.Explicit, Size = 524)]
	public struct StrRet {
		[FieldOffset(0)]
		public uint Type; // contains the STRRET type

		/// <summary>
		/// These union members share offset 8; Type says which is valid.
		/// </summary>
		[FieldOffset(8)]
		public IntPtr OleStr;

		[FieldOffset(8)]
		public IntPtr Str;

		[FieldOffset(8)]
		public uint Offset; // Offset into SHITEMID from start to the beginning of the string
		[DllImport("shlwapi.dll")]
		private static extern int StrRetToBSTR([In, Out] ref StrRet strRet, [In] IntPtr idList, [MarshalAs(UnmanagedType.BStr)] out string text);

		public string ReadString(IntPtr idList) {

			string text;
			// Failing HRESULTs throw, and the call frees an OLE string, so read only once.
			Marshal.ThrowExceptionForHR(StrRetToBSTR(ref this, idList, out text));
			return text;
		}
	}
}
