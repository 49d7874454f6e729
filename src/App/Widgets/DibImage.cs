/*
 * Loads a device-independent bitmap and rebuilds it as one unmanaged block: a BITMAPV5HEADER, then
 * the color table, then any embedded profile, then the pixel rows. Input is a BMP file, an
 * in-memory BMP or packed DIB, or any format that a native plugin library in a given directory can
 * decode. Every successful path ends in LoadDib, which parses the source header into sourceHeader,
 * sets sizes, resolution and color space in resolvedHeader, allocates the buffer and copies the
 * pieces in. The getters read sourceHeader for original values and resolvedHeader for rewritten
 * ones. Dispose or the finalizer frees the buffer and removes the memory pressure LoadDib added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Widgets {
	public class DibImage : IDisposable {
		/// <summary>
		/// Compared with CSType to tell an embedded profile from a linked one; LoadDib writes
		/// ColorSpaceSrgb in place of linked or unusable profiles.
		/// </summary>
		const uint ProfileEmbedded = 0x4D424544;
		const uint ProfileLinked = 0x4C494E4B;
		const uint ColorSpaceSrgb = 0x73524742;

		/// <summary>
		/// Resolved once at type load, as a subfolder of the directory holding the executing
		/// assembly.
		/// </summary>
		static readonly string pluginDirectory = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), a.Literals.bdd());
		/// <summary>
		/// buffer owns the block from AllocCoTaskMem in LoadDib; pixelData points inside it, past
		/// the header, color table and profile, so only buffer is freed.
		/// </summary>
		nint buffer = IntPtr.Zero, pixelData = IntPtr.Zero;
		/// <summary>
		/// sourceHeader holds the fields as read from the input; resolvedHeader is the rewritten V5
		/// copy stored at the start of buffer.
		/// </summary>
		BitmapV5Header sourceHeader, resolvedHeader;
		int headerSize = 0, pixelDataSize = 0;
		string libraryVersion, libraryName, libraryPath, sourceName, sourcePath, errorMessage;
		bool hasAlpha = false;
		int dataSize = 0;
		string imageDescription;
		long elapsedMilliseconds;

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		delegate int PluginInfoFunc(int index, StringBuilder text, int size);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int PluginCheckFunc([MarshalAs(UnmanagedType.LPStr)] string fn, [In, Out] IntPtr header);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		delegate int PluginCheckUnicodeFunc([MarshalAs(UnmanagedType.LPWStr)] string fn, [In, Out] IntPtr header);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int DecodeInfoFunc([MarshalAs(UnmanagedType.LPStr)] string fn, int length, uint flags, DecodeResult info);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		delegate int DecodeInfoUnicodeFunc([MarshalAs(UnmanagedType.LPWStr)] string fn, int length, uint flags, DecodeResult info);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		delegate int DecodeInfoFromBufferFunc([In, Out] IntPtr lpMem, int length, uint flags, DecodeResult info);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		delegate int ProgressCallback(int done, int total, int userData);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate LoadStatus DecodePixelsFunc([MarshalAs(UnmanagedType.LPStr)] string fn, int length, uint flags, ref nint bi, ref nint bits, ProgressCallback update, [MarshalAs(UnmanagedType.I4)] int userData);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		delegate LoadStatus DecodePixelsUnicodeFunc([MarshalAs(UnmanagedType.LPWStr)] string fn, int length, uint flags, ref nint bi, ref nint bits, ProgressCallback update, [MarshalAs(UnmanagedType.I4)] int userData);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		delegate LoadStatus DecodePixelsFromBufferFunc([In, Out] nint lpMem, int length, uint flags, ref nint bi, ref nint bits, ProgressCallback update, [MarshalAs(UnmanagedType.I4)] int userData);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
		static extern nint LoadLibrary(string lpFileName);
		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
		static extern nint FreeLibrary(nint hLibModule);
		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
		static extern nint GetProcAddress(nint hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);
		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true, CharSet = CharSet.Unicode)]
		static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string lpszLongPath, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszShortPath, int cchBuffer);

		public static string GetPluginDirectory() => pluginDirectory;
		public string GetLibraryVersion() => libraryVersion;
		protected void SetLibraryVersion(string value) {
			libraryVersion = value;
		}
		public string GetLibraryName() => libraryName;
		protected void SetLibraryName(string value) {
			libraryName = value;
		}
		public string GetLibraryPath() => libraryPath;
		protected void SetLibraryPath(string value) {
			libraryPath = value;
		}
		/// <summary>
		/// An undefined header size prints as its number, as enum ToString does for unnamed values.
		/// </summary>
		public string GetHeaderType() => ((HeaderKind)sourceHeader.Size).ToString();
		public string GetSourceName() => sourceName;
		protected void SetSourceName(string value) {
			sourceName = value;
		}
		public string GetSourcePath() => sourcePath;
		protected void SetSourcePath(string value) {
			sourcePath = value;
		}
		public int GetPlanes() => sourceHeader.Planes;
		public int GetBitCount() => sourceHeader.BitCount;
		public CompressionKind GetCompression() => sourceHeader.Compression;
		public uint GetRawImageSize() => sourceHeader.SizeImage;
		public string GetColorSpace() => ((ColorSpaceType)sourceHeader.CSType).ToString();
		public uint GetSourceProfileOffset() => sourceHeader.ProfileData;
		/// <summary>
		/// After LoadDib this offset counts from the start of buffer, whereas
		/// GetSourceProfileOffset still counts from the input header.
		/// </summary>
		public uint GetProfileOffset() => resolvedHeader.ProfileData;
		public uint GetProfileSize() => sourceHeader.ProfileSize;
		public string GetErrorMessage() => errorMessage;
		protected void SetErrorMessage(string value) {
			errorMessage = value;
		}
		/// <summary>
		/// Copies the profile out of buffer only when the resolved color space is still embedded
		/// and the profile has at least 152 bytes; otherwise returns null.
		/// </summary>
		public byte[] GetProfileBytes() => resolvedHeader.CSType == ProfileEmbedded && resolvedHeader.ProfileSize >= 152u ? ((Func<byte[]>)(() => {
			var o = new byte[resolvedHeader.ProfileSize];
			Marshal.Copy(buffer + (int)resolvedHeader.ProfileData, o, 0, (int)resolvedHeader.ProfileSize);
			return o;
		}))() : null;
		public DisplayNative.RenderingIntentFlags GetRenderingIntent() => (DisplayNative.RenderingIntentFlags)resolvedHeader.Intent;
		/// <summary>
		/// The whole header struct is written back over the start of buffer, so the stored header
		/// keeps the new intent; buffer must still be allocated.
		/// </summary>
		public void SetRenderingIntent(DisplayNative.RenderingIntentFlags value) {
			resolvedHeader.Intent = (uint)value;
			Marshal.StructureToPtr(resolvedHeader, buffer, false);
		}
		public int GetWidth() => sourceHeader.Width;
		/// <summary>
		/// A negative height marks top-down row order in a DIB, so only its magnitude is returned.
		/// </summary>
		public int GetHeight() => Math.Abs(sourceHeader.Height);
		/// <summary>
		/// Pixels per meter times 0.0254 gives dots per inch, e.g. 3780 gives about 96.01; zero
		/// falls back to 72.
		/// </summary>
		public float GetHorizontalDpi() => sourceHeader.XPelsPerMeter != 0 ? sourceHeader.XPelsPerMeter * 0.0254f : 72f;
		public float GetVerticalDpi() => sourceHeader.YPelsPerMeter != 0 ? sourceHeader.YPelsPerMeter * 0.0254f : 72f;
		public bool HasAlphaChannel() => hasAlpha;
		protected void SetHasAlphaChannel(bool value) {
			hasAlpha = value;
		}
		public BitmapV5Header GetResolvedHeader() => resolvedHeader;
		protected void SetResolvedHeader(BitmapV5Header value) {
			resolvedHeader = value;
		}
		/// <summary>
		/// Same address as GetBufferStart: the V5 header at the start of buffer.
		/// </summary>
		public nint GetDataPointer() => buffer;
		public int GetDataSize() => dataSize;
		protected void SetDataSize(int value) {
			dataSize = value;
		}
		public nint GetBufferStart() => buffer;
		public nint GetPixelDataPointer() => pixelData;
		public string GetImageDescription() => imageDescription;
		protected void SetImageDescription(string value) {
			imageDescription = value;
		}
		public long GetElapsedMilliseconds() => elapsedMilliseconds;
		void SetElapsedMilliseconds(long value) {
			elapsedMilliseconds = value;
		}

		/// <summary>
		/// The bytes must be a packed DIB starting at the info header. LoadDib gets no pixel
		/// pointer and the whole length, so the pixels are taken as the last SizeImage bytes. The
		/// array is pinned only while LoadDib copies it.
		/// </summary>
		public DibImage(byte[] bytes) {
			var sw = Stopwatch.StartNew();
			var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try {
				if (!LoadDib(handle.AddrOfPinnedObject(), IntPtr.Zero, bytes.Length, true))
					throw new ArgumentException();
			} finally {
				handle.Free();
			}
			SetElapsedMilliseconds(sw.ElapsedMilliseconds);
			sw.Reset();
		}
		/// <summary>
		/// Either bytes or file must be given, plus a plugin directory; update receives (done,
		/// total, userData) and may be null.
		/// </summary>
		public DibImage(string file, byte[] bytes, string dir, Func<int, int, int, int> update = null) {
			var sw = Stopwatch.StartNew();
			byte[] lpMem;
			Stream stm = null;
			long length = 0;
			int count = 0;
			GCHandle gch = default;

			var sb = new StringBuilder(2048);
			LoadStatus rc = LoadStatus.Success;
			try {
				// && binds tighter than ||, so this throws when both file and bytes are missing,
				// or when dir is empty.
				if (bytes == null && String.IsNullOrEmpty(file) || String.IsNullOrEmpty(dir))
					throw new ArgumentException();
				if (bytes != null) {
					lpMem = bytes;
					length = count = lpMem.Length;
				} else {
					// A zero return means GetShortPathName failed, and the long name is kept; the
					// short path is what the ANSI plugin exports receive.
					int shortLength = sb.Capacity;
					shortLength = GetShortPathName(file, sb, shortLength);
					SetSourcePath(shortLength > 0 ? sb.ToString() : file);

					stm = File.OpenRead(GetSourcePath()) ?? throw new FileLoadException();
					length = stm.Length;

					// Only the first 2048 bytes are read here, for the file-header probe and the
					// plugins' support check; a short read is accepted only if it reached the end
					// of the file.
					count = stm.Read(lpMem = new byte[2048], 0, 2048);
					if (count < 2048 && length != count)
						throw new FileLoadException();
				}
				gch = GCHandle.Alloc(lpMem, GCHandleType.Pinned);
				var data = gch.AddrOfPinnedObject();

				var fileHeader = (BitmapFileHeader)Marshal.PtrToStructure(data, typeof(BitmapFileHeader));
				// Accepted as BMP only with the BM signature and a declared size that fits the
				// data at hand.
				if (fileHeader.SignatureB == 0x42 && fileHeader.SignatureM == 0x4D && fileHeader.FileSize <= length) {
					int fileHeaderSize = Marshal.SizeOf(fileHeader);
					// Everything after the file header: info header, color table, profile and
					// pixels.
					int dibSize = (int)(length - fileHeaderSize);

					IntPtr dib;
					GCHandle dibHandle = default;
					try {
						if (bytes != null)
							dib = data + fileHeaderSize;
						else {
							var dibBytes = new byte[dibSize];
							int remaining = dibSize, pos = 0;

							// The DIB part is read again from just past the file header in chunks
							// of at most 10 MB, reporting progress after each; a zero-byte read
							// ends the loop early.
							stm.Seek(fileHeaderSize, SeekOrigin.Begin);
							update?.Invoke(0, dibSize, 0);
							do {
								count = stm.Read(dibBytes, pos, Math.Min(remaining, 10 * 1024 * 1024));
								pos += count;
								remaining -= count;
								update?.Invoke(pos, dibSize, 0);
							} while (count > 0 && remaining > 0);

							dibHandle = GCHandle.Alloc(dibBytes, GCHandleType.Pinned);
							dib = dibHandle.AddrOfPinnedObject();
						}

						// OffBits counts from the file start, so the file-header size is
						// subtracted; with OffBits 54 and a 14-byte file header, the pixels start
						// 40 bytes past dib.
						var bits = dib + (int)(fileHeader.OffBits - fileHeaderSize);

						// Passing dibSize as offset makes LoadDib check the header, table, profile
						// and pixels against the data actually held.
						if (LoadDib(dib, bits, dibSize, true)) {
							SetSourceName(file);
							SetElapsedMilliseconds(sw.ElapsedMilliseconds);
							return;
						}
						throw new ArgumentException();
					} finally {
						gch.Free();
						if (dibHandle.IsAllocated)
							dibHandle.Free();
					}
				}
				// Not a BMP: each library at the directory's top level is tried in turn, and the
				// first successful decode returns.
				foreach (string pluginPath in Directory.EnumerateFiles(dir, a.Literals.bcs(), SearchOption.TopDirectoryOnly)) {
					IntPtr hLib = LoadLibrary(pluginPath);
					if (hLib == IntPtr.Zero)
						continue;

					PluginInfoFunc getPluginInfo;
					PluginCheckFunc isSupported;
					PluginCheckUnicodeFunc isSupportedW;
					DecodeInfoFunc getPictureInfo = null;
					DecodeInfoUnicodeFunc getPictureInfoW = null;
					DecodeInfoFromBufferFunc getPictureInfoFromMemory = null;
					DecodePixelsFunc getPicture = null;
					DecodePixelsUnicodeFunc getPictureW = null;
					DecodePixelsFromBufferFunc getPictureFromMemory = null;
					// GetDelegateForFunctionPointer throws on a zero pointer, so a missing
					// required export lands in the catch, which frees the library and moves on.
					// The Unicode exports are optional and checked explicitly. The memory path
					// binds the same two export names as the file path, with buffer signatures.
					try {
						var p = GetProcAddress(hLib, a.Literals.bct());
						getPluginInfo = (PluginInfoFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(PluginInfoFunc));

						p = GetProcAddress(hLib, a.Literals.bcu());
						isSupported = (PluginCheckFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(PluginCheckFunc));

						p = GetProcAddress(hLib, a.Literals.bcv());
						if (p != IntPtr.Zero)
							isSupportedW = (PluginCheckUnicodeFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(PluginCheckUnicodeFunc));
						else isSupportedW = null;

						if (bytes == null) {
							p = GetProcAddress(hLib, a.Literals.bcw());
							getPictureInfo = (DecodeInfoFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(DecodeInfoFunc));

							p = GetProcAddress(hLib, a.Literals.bcx());
							getPicture = (DecodePixelsFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(DecodePixelsFunc));

							p = GetProcAddress(hLib, a.Literals.bcy());
							if (p != IntPtr.Zero)
								getPictureInfoW = (DecodeInfoUnicodeFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(DecodeInfoUnicodeFunc));
							else getPictureInfoW = null;

							p = GetProcAddress(hLib, a.Literals.bcz());
							if (p != IntPtr.Zero)
								getPictureW = (DecodePixelsUnicodeFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(DecodePixelsUnicodeFunc));
							else getPictureW = null;
						} else {
							p = GetProcAddress(hLib, a.Literals.bcw());
							getPictureInfoFromMemory = (DecodeInfoFromBufferFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(DecodeInfoFromBufferFunc));

							p = GetProcAddress(hLib, a.Literals.bcx());
							getPictureFromMemory = (DecodePixelsFromBufferFunc)Marshal.GetDelegateForFunctionPointer(p, typeof(DecodePixelsFromBufferFunc));
						}
					} catch {
						FreeLibrary(hLib);
						continue;
					}

					// Info index 0 is stored as the name and index 1 as the version. They are set
					// before the support check, so after a failed load they describe the last
					// library tried.
					SetLibraryPath(pluginPath);
					getPluginInfo(0, sb, sb.Capacity);
					SetLibraryName(sb.ToString());
					getPluginInfo(1, sb, sb.Capacity);
					SetLibraryVersion(sb.ToString());

					// The pinned first bytes go with the name; the Unicode check is preferred and
					// gets the original path, the ANSI one the short path.
					if ((isSupportedW == null 
						? isSupported(GetSourcePath(), data) 
						: isSupportedW(file, data)) != 0) {
						var info = new DecodeResult();
						long chunk = 0;
						// Memory input passes flag 1 with count as its length; file input passes 0
						// and 0. The size and text are used only when this returns 0.
						if ((bytes == null
							? getPictureInfoW == null 
								? getPictureInfo(GetSourcePath(), 0, 0u, info)
								: getPictureInfoW(file, 0, 0u, info)
							: getPictureInfoFromMemory(data, count, 1u, info)
						) == 0) {
							/* When the image exceeds 200 MB in raw bitmap data,
							   increase the GC's awareness */
							if ((chunk = info.Width * info.Height * 4) >= 200_000_000L) {
								// E.g. 8000 × 7000 × 4 = 224,000,000 bytes crosses the threshold,
								// so pressure is added and a full collection runs before decoding;
								// the pressure is removed again on both the success and the
								// failure path.
								GC.AddMemoryPressure(chunk);
								GC.Collect(2, GCCollectionMode.Forced);
								GC.WaitForFullGCComplete();
							}
							if (info.TextHandle != IntPtr.Zero) {
								// The text arrives as a local memory handle; it is locked, copied
								// as ANSI and freed here.
								var text = MemoryNative.LocalLock(info.TextHandle);
								SetImageDescription(Marshal.PtrToStringAnsi(text));
								MemoryNative.LocalUnlock(info.TextHandle);
								MemoryNative.LocalFree(info.TextHandle);
							}
						}

						IntPtr hbi = IntPtr.Zero,
							hbits = IntPtr.Zero;
						// Native code always gets a callback; it returns 0 when no update was
						// given.
						ProgressCallback invoke = (done, total, userData) => update != null ? update(done, total, userData) : 0;
						var result = bytes == null
							? getPictureW == null 
								? getPicture(GetSourcePath(), 0, 0u, ref hbi, ref hbits, invoke, 0) 
								: getPictureW(file, 0, 0u, ref hbi, ref hbits, invoke, 0)
							: getPictureFromMemory(data, count, 1u, ref hbi, ref hbits, invoke, 0);
						// rc keeps the last plugin's status, so the final exception reflects it.
						rc = result;
						if (result == LoadStatus.Success) {
							try {
								// The header and bits come back as local memory handles; LoadDib
								// gets offset 0, so it skips bounds checks and reads the pixels
								// from hbits. The finally block releases both handles, the library
								// and the pin before returning.
								if (LoadDib(MemoryNative.LocalLock(hbi), MemoryNative.LocalLock(hbits), 0, true))
									SetSourceName(file);
								return;
							} finally {
								MemoryNative.LocalUnlock(hbi);
								MemoryNative.LocalUnlock(hbits);
								MemoryNative.LocalFree(hbi);
								MemoryNative.LocalFree(hbits);
								if (chunk >= 200_000_000L)
									GC.RemoveMemoryPressure(chunk);
								gch.Free();
								FreeLibrary(hLib);
								SetElapsedMilliseconds(sw.ElapsedMilliseconds);
							}
						}
						if (chunk >= 200_000_000L)
							GC.RemoveMemoryPressure(chunk);
					}
					FreeLibrary(hLib);
				}
				gch.Free();
				// Reached when no plugin decoded the input; if none got as far as decoding, rc is
				// still Success and maps to ArgumentException.
				throw rc switch {
					LoadStatus.OutOfMemory or LoadStatus.MemoryError => new OutOfMemoryException(),
					LoadStatus.ReadError or LoadStatus.FileError => new FileLoadException(),
					_ => new ArgumentException()
				};
			} finally {
				if (stm != null)
					stm.Close();
				if (gch.IsAllocated)
					gch.Free();
				sw.Reset();
			}
		}
		/// <summary>
		/// Frees the unmanaged buffer when Dispose was never called.
		/// </summary>
		~DibImage() {
			Release(false);
		}

		/// <summary>
		/// Info indices 2, 4, 6 and so on are read until the plugin returns 0; each text is
		/// lowercased and split on ';' and space, e.g. "JPG;JPEG" gives "jpg" and "jpeg".
		/// Duplicates across plugins are removed.
		/// </summary>
		public static string[] GetSupportedFormats(string dir) {
			var plugins = Directory.EnumerateFiles(dir, a.Literals.bcs(), SearchOption.TopDirectoryOnly);
			var text = new StringBuilder(2048);
			var formats = new List<string>();
			var sep = new char[] { ';', ' ' };
			foreach (string file in plugins) {
				IntPtr hLib = LoadLibrary(file);
				if (hLib == IntPtr.Zero)
					continue;
				PluginInfoFunc getPluginInfo;
				try {
					getPluginInfo = (PluginInfoFunc)Marshal.GetDelegateForFunctionPointer(GetProcAddress(hLib, a.Literals.bct()), typeof(PluginInfoFunc));
				} catch {
					FreeLibrary(hLib);
					continue;
				}
				int index = 2;
				while (getPluginInfo(index, text, text.Capacity) != 0) {
					index += 2;
					formats.AddRange(text.ToString().ToLower().Split(sep, StringSplitOptions.RemoveEmptyEntries));
				}
				FreeLibrary(hLib);
			}
			return formats.Distinct().ToArray();
		}

		public void Dispose() {
			Release(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Zeroing buffer makes a second call do nothing; the pressure removed equals what LoadDib
		/// added, via the stored data size.
		/// </summary>
		protected virtual void Release(bool disposing) {
			if (buffer != IntPtr.Zero) {
				Marshal.FreeCoTaskMem(buffer);
				GC.RemoveMemoryPressure(GetDataSize());
				buffer = IntPtr.Zero;
			}
		}
		/// <summary>
		/// lpbi points at an info header of any supported size, and lpBits at the pixels or zero.
		/// offset is the byte count available at lpbi, with 0 meaning unknown, which turns off the
		/// bounds checks; bPad only affects alpha detection.
		/// </summary>
		bool LoadDib(nint lpbi, nint lpBits, int offset = 0, bool bPad = true) {
			int sourceHeaderSize = 0, i = 0, 
				colorTableSize = 0, profileOffset = 0;

			// Fields are read one at a time at running offsets, because shorter headers end before
			// the later fields.
			sourceHeader.Size = (uint)Marshal.ReadInt32(lpbi + (i = 0));
			sourceHeader.Width = Marshal.ReadInt32(lpbi + (i += sizeof(int)));
			sourceHeader.Height = Marshal.ReadInt32(lpbi + (i += sizeof(int)));
			sourceHeader.Planes = (ushort)Marshal.ReadInt16(lpbi + (i += sizeof(int)));
			sourceHeader.BitCount = (ushort)Marshal.ReadInt16(lpbi + (i += sizeof(ushort)));
			sourceHeader.Compression = (CompressionKind)(uint)Marshal.ReadInt32(lpbi + (i += sizeof(ushort)));
			sourceHeader.SizeImage = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
			sourceHeader.XPelsPerMeter = Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
			sourceHeader.YPelsPerMeter = Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
			sourceHeader.ClrUsed = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
			sourceHeader.ClrImportant = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
			if (sourceHeader.Size > (uint)HeaderKind.BITMAPINFOHEADER) {
				// V4 and later fields start at byte 40; the endpoints take 36 bytes, hence the
				// jump before the gamma values.
				sourceHeader.RedMask = (uint)Marshal.ReadInt32(lpbi + (i = 40));
				sourceHeader.GreenMask = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
				sourceHeader.BlueMask = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
				sourceHeader.AlphaMask = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
				sourceHeader.CSType = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
				sourceHeader.Endpoints = (CieXyzTriple)Marshal.PtrToStructure(lpbi + (i += sizeof(uint)), typeof(CieXyzTriple));
				sourceHeader.GammaRed = (uint)Marshal.ReadInt32(lpbi + (i += 36));
				sourceHeader.GammaGreen = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
				sourceHeader.GammaBlue = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
				if (sourceHeader.Size > (uint)HeaderKind.BITMAPV4HEADER) {
					sourceHeader.Intent = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
					sourceHeader.ProfileData = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
					sourceHeader.ProfileSize = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
					sourceHeader.Reserved = (uint)Marshal.ReadInt32(lpbi + (i += sizeof(uint)));
				}
			} else if (sourceHeader.Compression == CompressionKind.BI_BITFIELDS) {
				// An info header with BI_BITFIELDS is followed by three masks at bytes 40, 44 and
				// 48.
				sourceHeader.RedMask = (uint)Marshal.ReadInt32(lpbi + 40);
				sourceHeader.GreenMask = (uint)Marshal.ReadInt32(lpbi + 44);
				sourceHeader.BlueMask = (uint)Marshal.ReadInt32(lpbi + 48);
			}

			resolvedHeader = sourceHeader;

			headerSize = (int)HeaderKind.BITMAPV5HEADER;

			if (resolvedHeader.Size == (uint)HeaderKind.BITMAPINFOHEADER) {
				if (resolvedHeader.BitCount == 16 || resolvedHeader.BitCount == 32)
					headerSize += 16;
			}

			/* -- Number of colors in the table ... */
			int colorCount = (int)(resolvedHeader.ClrUsed == 0u 
				? resolvedHeader.BitCount <= 8 ? Math.Pow(2, resolvedHeader.BitCount) : 0 
				: resolvedHeader.ClrUsed);
			// With ClrUsed 0, 8 bpp gives 256 entries, 1024 bytes, while 24 bpp gives no table; a
			// nonzero ClrUsed always wins.
			colorTableSize = colorCount * sizeof(uint);
			headerSize += colorTableSize;

			// The color table is taken to follow the source header directly, so this is where
			// copying starts.
			sourceHeaderSize += (int)sourceHeader.Size;
			if (resolvedHeader.Size == (uint)HeaderKind.BITMAPV5HEADER && resolvedHeader.CSType == ProfileEmbedded) {
				// profileOffset keeps the source position for copying, while ProfileData becomes
				// the position in buffer; with a 1024-byte table that is the V5 header size plus
				// 1024.
				profileOffset = (int)resolvedHeader.ProfileData;

				/* Fixup offset */
				resolvedHeader.ProfileData = (uint)headerSize;
				headerSize += (int)resolvedHeader.ProfileSize;
			}

			IntPtr target;

			// Uncompressed and bitfield images get SizeImage recomputed, with each row padded to 4
			// bytes: width 101 at 24 bpp gives 303, padded to 304, and height -50 gives 15200. The
			// value is also written into the source header at byte 20.
			if (resolvedHeader.Compression == CompressionKind.BI_RGB || resolvedHeader.Compression == CompressionKind.BI_BITFIELDS) {
				double bytesPerPixel = resolvedHeader.BitCount / 8.0;
				resolvedHeader.SizeImage = (uint)Math.Ceiling(bytesPerPixel * resolvedHeader.Width);
				
				/* Size of each scanline padded to 4-byte padding, multiplied by height */
				resolvedHeader.SizeImage = (uint) (((((long) resolvedHeader.SizeImage + 3u) & ~3u) * Math.Abs(resolvedHeader.Height)));

				Marshal.WriteInt32(lpbi + 20, (int)resolvedHeader.SizeImage);
			}
			// Compressed images keep their stored SizeImage.
			pixelDataSize = (int)resolvedHeader.SizeImage;

			// Zero resolution becomes 2834 in the resolved header and in the source memory; 2834 ×
			// 0.0254 gives about 71.98 DPI. sourceHeader was read earlier, so its getters still
			// see 0 and use the 72 fallback.
			if (resolvedHeader.XPelsPerMeter == 0) {
				resolvedHeader.XPelsPerMeter = 2834;
				Marshal.WriteInt32(lpbi + 24, 2834);
			}
			if (resolvedHeader.YPelsPerMeter == 0) {
				resolvedHeader.YPelsPerMeter = 2834;
				Marshal.WriteInt32(lpbi + 28, 2834);
			}
			// Headers without color-space fields, linked profiles and embedded ones lacking an
			// offset or size are treated as sRGB, so no profile is copied.
			if (resolvedHeader.Size < (uint)HeaderKind.BITMAPV4HEADER || resolvedHeader.CSType == ProfileLinked || (resolvedHeader.CSType == ProfileEmbedded && (resolvedHeader.ProfileData == 0u || resolvedHeader.ProfileSize == 0u)))
				resolvedHeader.CSType = ColorSpaceSrgb;

			/* -- The colour table, the profile and the bits lie within the data, when its length is known */
			long bitsAt = lpBits != IntPtr.Zero ? (long)lpBits - (long)lpbi : offset - (long)resolvedHeader.SizeImage;
			// Only with a known length: rejects input whose color table, pixels or embedded
			// profile would reach past it.
			if (offset > 0 && (colorCount < 0 || sourceHeaderSize + (long)colorCount * sizeof(uint) > offset || bitsAt < 0 || bitsAt + resolvedHeader.SizeImage > offset
				|| resolvedHeader.CSType == ProfileEmbedded && (uint)profileOffset + (long)resolvedHeader.ProfileSize > offset))
				return false;

			// From here the stored header is always V5, and headerSize is recounted as header plus
			// table plus any profile.
			resolvedHeader.Size = (uint)HeaderKind.BITMAPV5HEADER;
			headerSize = (int)HeaderKind.BITMAPV5HEADER + colorTableSize + (resolvedHeader.CSType == ProfileEmbedded ? (int)resolvedHeader.ProfileSize : 0);

			// Alpha is assumed for 32-bit BI_RGB when bPad is set, or for bitfields whose masks
			// put red, green and blue in the low three bytes and alpha in the top byte.
			SetHasAlphaChannel((bPad && resolvedHeader.Compression == CompressionKind.BI_RGB && resolvedHeader.BitCount == 32) || (resolvedHeader.Compression == CompressionKind.BI_BITFIELDS && resolvedHeader.RedMask == 0xFF0000 && resolvedHeader.GreenMask == 0xFF00 && resolvedHeader.BlueMask == 0xFF && resolvedHeader.AlphaMask == 0xFF000000));
			// One allocation holds everything; pixelData starts right after the header block.
			buffer = Marshal.AllocCoTaskMem(headerSize + pixelDataSize);
			pixelData = buffer + headerSize;

			target = buffer;

			/* +124 for BITMAPV5HEADER */
			Marshal.StructureToPtr(resolvedHeader, target, true);

			// The color table follows the header struct immediately.
			target += Marshal.SizeOf(resolvedHeader);

			if (colorTableSize > 0) {
				MemoryNative.CopyMemory(target, lpbi + sourceHeaderSize, colorTableSize);
				target += colorTableSize; /* Advance */
			}

			/* -- Profile data, if any */
			if (resolvedHeader.CSType == ProfileEmbedded && resolvedHeader.ProfileSize > 0) {
				// Written right after the table, where the rewritten ProfileData points.
				MemoryNative.CopyMemory(target, lpbi + profileOffset, (int)resolvedHeader.ProfileSize);
			}

			// With a known length and no pixel pointer, the pixels are the last pixelDataSize
			// bytes.
			if (offset > 0) {
				offset -= pixelDataSize;
				var src = lpBits != IntPtr.Zero
					? lpBits
					: lpbi + offset;
				MemoryNative.CopyMemory(pixelData, src, pixelDataSize);
			}
			else MemoryNative.CopyMemory(pixelData, lpBits, pixelDataSize);

			// The message depends on the case: a non-V5 source, an embedded profile's description
			// (or a fallback if parsing throws), or neither.
			if (sourceHeader.Size != (uint)HeaderKind.BITMAPV5HEADER) SetErrorMessage(a.Literals.bda());
			else if (resolvedHeader.CSType == ProfileEmbedded && resolvedHeader.ProfileSize >= 152u) {
				try {
					using (var profile = new ColorProfile(buffer + (int)resolvedHeader.ProfileData, resolvedHeader.ProfileSize))
						SetErrorMessage(profile.GetDescription());
				}
				catch { SetErrorMessage(a.Literals.bdb()); }
			}
			else SetErrorMessage(a.Literals.bdc());

			// Release later removes exactly this amount of pressure.
			SetDataSize(headerSize + pixelDataSize);

			GC.AddMemoryPressure(GetDataSize());
			return true;
		}
	}

	/// <summary>
	/// Packed sequentially with no padding, with a fixed 260-character file name, so Marshal.SizeOf
	/// gives the size stored in Size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct LogColorSpace {
		uint signature;
		uint version;
		public uint Size;

		public ColorSpaceType ColorSpace;

		public DisplayNative.RenderingIntentFlags Intent;
		public CieXyzTriple Endpoints;

		public uint GammaRed, GammaGreen, GammaBlue;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string FileName;

		/// <summary>
		/// Picks sRGB or the Windows color space type and fills the name with 260 NUL characters.
		/// </summary>
		public LogColorSpace(bool srgb) {
			signature = 0x50534F43;
			version = 1024;
			Size = (uint)Marshal.SizeOf(typeof(LogColorSpace));
			ColorSpace = srgb ? ColorSpaceType.LCS_sRGB : ColorSpaceType.LCS_WINDOWS_COLOR_SPACE;
			Intent = DisplayNative.RenderingIntentFlags.RelativeColorimetric;
			Endpoints = default;
			GammaRed = GammaGreen = GammaBlue = 0;
			FileName = new string('\0', 260);
		}
		/// <summary>
		/// Calibrated RGB that names a profile file.
		/// </summary>
		public LogColorSpace(string fileName) {
			signature = 0x50534F43;
			version = 1024;
			Size = (uint)Marshal.SizeOf(typeof(LogColorSpace));
			ColorSpace = ColorSpaceType.LCS_CALIBRATED_RGB;
			Intent = DisplayNative.RenderingIntentFlags.RelativeColorimetric;
			Endpoints = default;
			GammaRed = GammaGreen = GammaBlue = 0;
			FileName = fileName;
		}
	}
}
