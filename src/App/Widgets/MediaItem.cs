using a;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace App.Widgets {
  /// <summary>
  /// Holds a source of media data: a file path, a list of files, a shell ID list, a data URI, a web URL or raw bytes,
  /// and provides navigation over the items it contains.
  /// </summary>
  public class MediaItem: IDisposable {
    /// <summary>
    /// Event used to signal progress on url download/etc. 
    /// </summary>
    public event EventHandler<DownloadProgressEventArgs> DownloadProgress;
    /// <summary>
    /// Occurs when the current position or the list of items changes.
    /// </summary>
    public event EventHandler<PositionChangedEventArgs> PositionChanged;
    /// <summary>
    /// Occurs when the enumeration of the folder has finished.
    /// </summary>
    public event EventHandler<LoadCompletedEventArgs> LoadCompleted;

    /// <summary>
    /// Retrieves the desktop folder of the shell namespace.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHGetDesktopFolder")]
    private static extern int SHGetDesktopFolder(out IDesktopFolder desktopFolder);
    /// <summary>
    /// Indicates what to expect in the data field.
    /// </summary>
    [Flags]
    public enum SourceState {
      None = 0,
      Valid = 1,
      Remote = 2,
      Buffered = 4,
      Archive = 8,
      Folder = 0x10,
      HasData = 0x20,
      Stream = 0x40,
      Pending = 0x80,
      Processed = 0x100,
      /// <summary>
      /// Kinds are compared by exact value in GetCount, GetDisplayName and GetSafeFileName, so
      /// adding a flag to a stored kind changes which branch is taken.
      /// </summary>
      ValidStream = Stream | Valid,
      ValidRemoteStream = Stream | Remote | Valid,
      ValidPendingRemote = Pending | Remote | Valid,
      ProcessedRemote = Processed | Remote | Valid,
      ValidBufferedStream = Stream | Buffered | Valid,
      ValidBufferedData = HasData | Buffered | Valid,
      ValidArchiveData = HasData | Archive | Valid,
      ValidArchiveFolder = HasData | Folder | Archive | Valid,
      PendingProcessed = Pending | Processed,
      List = Remote,
      Memory = Buffered | HasData,
      WebFile = ValidBufferedStream,
      LocalFile = ValidStream,
      FolderFile = ValidPendingRemote,
      ClipboardDib = ValidArchiveFolder,
    }

    public void AddChangedHandler(EventHandler<DownloadProgressEventArgs> handler) => DownloadProgress += handler;
    public void AddChangedHandler(EventHandler<PositionChangedEventArgs> handler) => PositionChanged += handler;
    public void AddChangedHandler(EventHandler<LoadCompletedEventArgs> handler) => LoadCompleted += handler;
    public void RemoveChangedHandler(EventHandler<DownloadProgressEventArgs> handler) => DownloadProgress -= handler;
    public void RemoveChangedHandler(EventHandler<PositionChangedEventArgs> handler) => PositionChanged -= handler;
    public void RemoveChangedHandler(EventHandler<LoadCompletedEventArgs> handler) => LoadCompleted -= handler;

    protected void SetKind(SourceState state) {
      kind = state;
    }

    /// <summary>
    /// Releases the current source and resets the state.
    /// </summary>
    private void Cleanup() {
      SetKind(0);
      files.Clear();
      if (folder != null) {
        Marshal.FinalReleaseComObject(folder);
        folder = null;
      }
      if (folderIdList != IntPtr.Zero) {
        PidlNative.ILFree(folderIdList);
        folderIdList = IntPtr.Zero;
      }
      // Each cloned ID is freed before the list is cleared.
      itemIds.ForEach(itemId => PidlNative.ILFree(itemId));
      itemIds.Clear();
      // SetIndex is ignored while a load runs, so the index may keep its old value.
      SetIndex(0);
      SetActive(false);
    }

    /// <summary>
    /// Sets the item to the given image bytes.
    /// </summary>
    /// <param name="bytes">The image bytes.</param>
    /// <param name="animated">if set to <c>true</c> the bytes hold an animated GIF.</param>
    private void SetData(byte[] bytes, bool animated = false) {
      Cleanup();
      if (bytes != null && bytes.Length > 0) {
        if (animated) {
          // Null or empty bytes leave the kind as None and the count as 0.
          SetKind(SourceState.ValidArchiveFolder);
          Extension = "AnimatedGIF";
        } else {
          SetKind(SourceState.ValidArchiveData);
          Extension = "Bitmap";
        }
        data = bytes;
      }
    }

    /// <summary>
    /// Sets the item to the given file, .url file, data URI or URL.
    /// </summary>
    /// <param name="source">The source.</param>
    private void SetSource(string source) {
      // A .url file is read as one source per line, with quotes removed. If reading fails, the
      // path is handled like any other source.
      if (Path.GetExtension(source).ToLower() == ".url" && File.Exists(source)) {
        // Can we work with this? 
        try {
          SetFiles(File.ReadAllLines(source).Select(line => StringExtensions.UnquoteString(line)).ToArray());
          // SetFiles has already reset the state, so the ProcessedRemote flags are added to
          // whatever kind it chose.
          if (files.Count > 0)
            SetKind(GetKind() | SourceState.ProcessedRemote);
          return;
        } catch {
        }
      }
      Cleanup();
      Match match = dataUriPattern.Match(source);
      if (match.Success) {
        try {
          // Group 1 holds the media subtype and group 2 the Base64 payload. Bad Base64 is
          // swallowed and leaves the item empty.
          var bytes = Convert.FromBase64String(match.Groups[2].Value);
          if (bytes != null && bytes.Length > 0) {
            SetKind(SourceState.ValidBufferedData);
            data = bytes;
            Extension = ResolveFormat(match.Groups[1].Value);
          }
          return;
        } catch {
        }
      } else {
        // Absolute URLs are not fetched here; ReadBytes downloads them when asked.
        if (Uri.IsWellFormedUriString(source, UriKind.Absolute)) {
          uri = new Uri(source);
          SetKind(SourceState.ValidBufferedStream);
          return;
        }
        // Attributes are passed in and out: only the Folder bit is requested, and it is reported
        // back set or clear.
        AttributeFlags attributes = AttributeFlags.Folder;
        uint eaten = 0;
        IntPtr parsed;
        if (desktop.ParseDisplayName(IntPtr.Zero, IntPtr.Zero, source, ref eaten, out parsed, ref attributes) == 0) {
          if ((attributes & AttributeFlags.Folder) != 0) {
            folderIdList = PidlNative.ILClone(parsed);
            SetKind(SourceState.ValidPendingRemote);
          } else {
            // The last ID is cloned before ILRemoveLastID cuts it off the parsed list in place.
            // This leaves the file's ID in itemIds and its parent in folderIdList.
            itemIds.Add(PidlNative.ILClone(PidlNative.ILFindLastID(parsed)));
            PidlNative.ILRemoveLastID(parsed);
            folderIdList = PidlNative.ILClone(parsed);
            SetKind(SourceState.ValidStream);
          }
          // Both clones are made, so the parsed list can be freed.
          PidlNative.ILFree(parsed);
          IntPtr unknown = IntPtr.Zero;
          Guid folderId = Marshal.GenerateGuidForType(typeof(IDesktopFolder));
          desktop.BindToObject(folderIdList, IntPtr.Zero, ref folderId, out unknown);
          folder = (IDesktopFolder)Marshal.GetObjectForIUnknown(unknown);
          // The runtime wrapper holds its own reference, so the raw pointer's reference is
          // released.
          Marshal.Release(unknown);
          // An active item can enumerate the siblings of a file or the contents of a folder.
          SetActive(true);
        }
      }
    }

    /// <summary>
    /// Sets the item to a list of files.
    /// </summary>
    /// <param name="paths">The file paths.</param>
    private void SetFiles(string[] paths) {
      // A single path goes through SetSource, so it gets a folder binding and sibling navigation.
      if (paths.Length == 1) {
        SetSource(paths[0]);
        return;
      }
      Cleanup();
      files.AddRange(paths);
      SetKind(SourceState.ValidRemoteStream);
    }

    /// <summary>
    /// Sets the item to the entries of a shell ID list array.
    /// </summary>
    /// <param name="idList">Pointer to the ID list array.</param>
    private void SetIdList(IntPtr idList) {
      Cleanup();
      // The array starts with a 32-bit item count, followed by byte offsets from its own start;
      // the offset at byte 4 points to the parent folder's ID list, and the item offsets follow
      // it.
      folderIdList = PidlNative.ILClone(idList + Marshal.ReadInt32(idList, 4));
      IntPtr unknown = IntPtr.Zero;
      Guid folderId = Marshal.GenerateGuidForType(typeof(IDesktopFolder));
      desktop.BindToObject(folderIdList, IntPtr.Zero, ref folderId, out unknown);
      folder = (IDesktopFolder)Marshal.GetObjectForIUnknown(unknown);
      Marshal.Release(unknown);
      int count = Marshal.ReadInt32(idList);
      SetKind(count > 1 ? SourceState.ValidRemoteStream : SourceState.ValidStream);
      // Item offsets start at byte 8, so position 1 reads the offset at 4 * 2 and position n reads
      // it at 4 * (n + 1).
      for (int position = 1; position <= count; position++) {
        int offset = Marshal.ReadInt32(idList, 4 * (position + 1));
        var child = new IntPtr[1] { idList + offset };
        AttributeFlags attributes = AttributeFlags.Folder;
        folder.GetAttributesOf(1, child, ref attributes);
        if ((attributes & AttributeFlags.Folder) == 0) {
          itemIds.Add(PidlNative.ILClone(idList + offset));
        } else if (count == 1) {
          IntPtr combined = PidlNative.ILCombine(folderIdList, child[0]);
          PidlNative.ILFree(folderIdList);
          Marshal.FinalReleaseComObject(folder);
          folderIdList = combined;
          folderId = Marshal.GenerateGuidForType(typeof(IDesktopFolder));
          desktop.BindToObject(folderIdList, IntPtr.Zero, ref folderId, out unknown);
          folder = (IDesktopFolder)Marshal.GetObjectForIUnknown(unknown);
          Marshal.Release(unknown);
          SetKind(SourceState.ValidPendingRemote);
        }
      }
      // Only a single entry makes the item active; a multi-item selection is navigated as given
      // and never enumerated.
      SetActive(count == 1);
    }

    /// <summary>
    /// Moves to the next item.
    /// </summary>
    public void Next() {
      // Wraps around: with 5 items, index 4 moves to 0.
      SetIndex(GetCount() > 1 ? (GetIndex() + 1) % GetCount() : 0);
    }

    /// <summary>
    /// Moves to the previous item.
    /// </summary>
    public void Previous() {
      // Adding the count keeps the modulo non-negative: with 5 items, index 0 moves to 4.
      SetIndex(GetCount() > 1 ? (GetIndex() - 1 + GetCount()) % GetCount() : 0);
    }

    /// <summary>
    /// Sets the index.
    /// </summary>
    /// <param name="position">The index.</param>
    public void GoTo(int position) {
      // Clamps into range: position 9 with 5 items goes to 4, and -3 goes to 0.
      SetIndex(Math.Min(GetCount() - 1, Math.Max(position, 0)));
    }

    /// <summary>
    /// Removes the current item from the list.
    /// </summary>
    public void Remove() {
      // Removing the last file or ID resets the index to 0: with 3 files at index 2, one removal
      // leaves 2 files at index 0.
      if (GetCount() == 0) return;
      if (uri != null) {
        uri = null;
      } else if (files.Count > 0) {
        files.RemoveAt(GetIndex());
        if (GetIndex() >= files.Count) {
          SetIndex(0);
        }
      } else if (itemIds.Count > 0) lock (itemLock) {
        // The removed ID is freed before it leaves the list.
        PidlNative.ILFree(itemIds[GetIndex()]);
        itemIds.RemoveAt(GetIndex());
        if (GetIndex() >= itemIds.Count) {
          SetIndex(0);
        }
      } else {
        return;
      }
      displayName = null;
      PositionChanged?.Invoke(this, new PositionChangedEventArgs(GetIndex(), GetCount(), GetDisplayName()));
    }

    /// <summary>
    /// Enumerates the items of the current folder, on a separate thread if the load may be cancelled, and keeps those whose
    /// extension matches one of the include masks and none of the exclude suffixes.
    /// </summary>
    /// <param name="includes">The masks of the files to include.</param>
    /// <param name="excludes">The suffixes of the files to exclude.</param>
    /// <param name="cancellable">if set to <c>true</c> the enumeration runs as a cancellable task.</param>
    public void LoadAsync(string[] includes = null, string[] excludes = null, bool cancellable = true) {
      if (!IsActive()) return;
      if (folderIdList == IntPtr.Zero || folder == null) return;
      ItemEnumerator enumerator;
      folder.EnumObjects(IntPtr.Zero, EnumFlags.NonFolders, out enumerator);
      if (enumerator == null) {
        return;
      }
      // The lambda captures this variable, so the token assigned before the task starts is the one
      // it checks. The non-cancellable path keeps this default token, which is never cancelled.
      var token = new CancellationToken();
      Action work = () => {
        var item = new IntPtr[1] { IntPtr.Zero };
        uint fetched = 0;
        var found = new List<IntPtr>();
        StrRet name = new StrRet();
        char[] dot = new char[] { '.' };
        string[] masks = null;
        if (includes?.Length > 0) {
          masks = new string[includes.Length];
          int count = 0;
          foreach (var mask in includes) {
            // The mask is split at its first dot and only the rest is kept, so "*.jpg" becomes
            // ".jpg".
            masks[count++] = dot[0] + mask.Split(dot, 2)?.ElementAt(1);
          }
        }
        // With no current item there is nothing to look for. Otherwise the entry that matches the
        // current item is kept whatever its extension, and its position becomes the new index.
        var matched = itemIds.Count <= 0;
        int current = 0;
        bool cancelled = false;
        while (enumerator.Next(1, item, out fetched) >= 0 && fetched == 1) {
          try {
            cancelled = cancellable && token.IsCancellationRequested;
            if (cancelled) break;
            if (!matched && folder.CompareIDs(IntPtr.Zero, item[0], itemIds[GetIndex()]) == 0) {
              current = found.Count;
              found.Add(PidlNative.ILClone(item[0]));
              matched = true;
            } else if (folder.GetDisplayNameOf(item[0], NameFlags.InFolder | NameFlags.ForParsing, out name) == 0) {
              // The name is split at its first dot, so "a.tar.gz" gives the suffix ".tar.gz",
              // which matches the masks ".gz" and ".tar.gz".
              var parts = name.ReadString(item[0]).Split(dot, 2);
              if (parts.Length < 2) {
                AttributeFlags attributes = AttributeFlags.FileSystem;
                // A name without a dot is kept when there are no masks, or when the item reports
                // no FileSystem attribute.
                if (masks == null || (folder.GetAttributesOf(1, item, ref attributes) == 0 && ((uint)attributes) == 0)) {
                  found.Add(PidlNative.ILClone(item[0]));
                }
              } else {
                string suffix = dot[0] + parts.Last().ToLower();
                if (masks == null || masks.FirstOrDefault(mask => suffix.EndsWith(mask)) != null) {
                  if (excludes == null || excludes.FirstOrDefault(mask => suffix.EndsWith(mask)) == null) {
                    found.Add(PidlNative.ILClone(item[0]));
                  }
                }
              }
            }
            Thread.Yield();
          } catch {
            // Any failure ends the enumeration and is treated like a cancellation.
            cancelled = true;
            break;
          } finally {
            // The enumerated ID is always freed; only clones go into found.
            PidlNative.ILFree(item[0]);
          }
        }
        // When nothing was found, the existing list and index stay as they are.
        if (found.Count > 0) {
          // The index is written directly because SetIndex refuses changes while loadCancellation
          // is set, and that is still the case here.
          if (!cancelled) lock (itemLock) {
            index = current;
            displayName = null;
            // The old IDs are freed before the list is replaced; found now owns the new clones.
            itemIds.ForEach(itemId => PidlNative.ILFree(itemId));
            itemIds.Clear();
            itemIds = found;
          } else {
            found.ForEach(itemId => PidlNative.ILFree(itemId));
            found.Clear();
          }
        }
        Marshal.FinalReleaseComObject(enumerator);
        if (cancelled) {
          // Throwing keeps the task from reaching RanToCompletion, so the continuation reports
          // failure. On the synchronous path the exception reaches the caller of LoadAsync.
          throw new OperationCanceledException();
        }
      };
      // A running load is cancelled before a new one starts.
      loadCancellation?.Cancel();
      if (cancellable) {
        var cancellation = loadCancellation = new CancellationTokenSource();
        token = cancellation.Token;
        (loadTask = Task.Factory
          .StartNew(work, token, TaskCreationOptions.PreferFairness, TaskScheduler.Default)).ContinueWith((task) => {
            // The field is cleared only if it still holds this load's source, because a newer load
            // may already have replaced it.
            Interlocked.CompareExchange(ref loadCancellation, null, cancellation); cancellation.Dispose();
            var completed = task.Status == TaskStatus.RanToCompletion;
            if (completed) {
              PositionChanged?.Invoke(this, new PositionChangedEventArgs(GetIndex(), GetCount(), GetDisplayName()));
            }
            LoadCompleted?.Invoke(this, new LoadCompletedEventArgs(completed));
          });
        return;
      }
      // Run on the caller's thread. Only PositionChanged is raised here, never LoadCompleted.
      work();
      PositionChanged?.Invoke(this, new PositionChangedEventArgs(GetIndex(), GetCount(), GetDisplayName()));
    }

    /// <summary>
    /// Resolves the format name for a reasonably guessed extension or media subtype.  Important for displaying animated whatnots.
    /// </summary>
    /// <param name="format">The extension or media subtype.</param>
    /// <returns></returns>
    private string ResolveFormat(string format) {
      // Unknown formats return null, which leaves Extension unset.
      string lowered = format.ToLower();
      if (lowered == Literals.bbx()) return Literals.bbx();
      if (lowered == Literals.bbu()) return Literals.bbu();
      if (lowered == Literals.bbv()) return Literals.bbv();
      if (lowered == Literals.bby()) return Literals.bcm();
      if (lowered == Literals.bbz()) return Literals.bbz();
      if (lowered == Literals.bca()) return Literals.bcn();
      if (lowered == Literals.bcb()) return Literals.bco();
      if (lowered == Literals.bcc()) return Literals.bco();
      if (lowered == Literals.bcd()) return Literals.bcd();
      if (lowered == Literals.bce()) return Literals.bcf();
      if (lowered == Literals.bcf()) return Literals.bcf();
      if (lowered == Literals.bcg()) return Literals.bcg();
      if (lowered == Literals.bch()) return Literals.bch();
      if (lowered == Literals.bci()) return Literals.bch();
      if (lowered == Literals.bcj()) return Literals.bcp();
      if (lowered == Literals.bck()) return Literals.bcp();
      if (lowered == Literals.bcl()) return Literals.bcq();
      return null;
    }

    /// <summary>
    /// Gets the kind of source held by this item.
    /// </summary>
    /// <returns></returns>
    public SourceState GetKind() {
      return kind;
    }
    private SourceState kind = 0;

    /// <summary>
    /// Gets or sets the format extension of the data.
    /// </summary>
    /// <value>
    /// The format extension.
    /// </value>
    private string Extension { get; set; }

    /// <summary>
    /// Determines whether a folder enumeration is running.
    /// </summary>
    /// <returns></returns>
    public bool IsLoading() {
      // True from the start of a cancellable load until its continuation clears the field.
      return loadCancellation != null;
    }

    /// <summary>
    /// Gets the file system path of the current item.
    /// </summary>
    /// <returns></returns>
    public string GetLocalPath() {
      if (uri == null) {
        if (files.Count > 0) {
          return files[GetIndex()];
        } else if (itemIds.Count > 0) lock (itemLock) {
          IntPtr fullIdList = PidlNative.ILCombine(folderIdList, itemIds[GetIndex()]);
          try {
            // The shared buffer holds 16384 characters.
            if (PidlNative.SHGetPathFromIDListW(fullIdList, pathBuffer)) {
              return pathBuffer.ToString();
            }
          } finally {
            PidlNative.ILFree(fullIdList);
          }
        }
      }
      return null;
    }
    private static StringBuilder pathBuffer;

    /// <summary>
    /// Gets the Url, if present.
    /// </summary>
    /// <returns></returns>
    public string GetUriString() {
      return uri?.AbsoluteUri;
    }

    /// <summary>
    /// Gets the data.
    /// </summary>
    /// <returns></returns>
    public byte[] ReadBytes() {
      if (data != null) {
        return data;
      }
      if (uri != null) {
        // Only http and https are downloaded; any other scheme returns null.
        if (uri.Scheme != "https" && uri.Scheme != "http") {
          return null;
        }
        // This setting applies to the whole process, not just this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = WebRequest.Create(uri);
        var httpRequest = request as HttpWebRequest;
        httpRequest.UserAgent = Literals.bbn();
        httpRequest.Referer = uri.Scheme + "://" + uri.Host;
        httpRequest.AllowAutoRedirect = true;
        // Timeout is in milliseconds: 10 seconds.
        httpRequest.Timeout = 10000;
        var response = request.GetResponse();
        var memory = new MemoryStream();
        try {
          Stream stream = response.GetResponseStream();
          int total = 0, read;
          while ((read = stream.Read(buffer, 0, 262144)) > 0) {
            total += read;
            memory.Write(buffer, 0, read);
            DownloadProgress?.Invoke(this, new DownloadProgressEventArgs(total, (int)response.ContentLength));
          }
          if (memory.Length > 0) {
            // The subtype of the content type is resolved, so "image/gif" passes "gif".
            Extension = ResolveFormat(response.ContentType.Split('/')[1]);
            return memory.ToArray();
          }
        } finally {
          response.Close();
          memory.Close();
        }
      } else {
        if (files.Count > 0) {
          return File.ReadAllBytes(files[GetIndex()]);
        } else {
          IntPtr fullIdList;
          // Only the combine is locked, because a load may swap itemIds; the bound stream is read
          // outside the lock.
          lock (itemLock) fullIdList = PidlNative.ILCombine(folderIdList, itemIds[GetIndex()]);
          IntPtr unknown = IntPtr.Zero;
          IStream stream = null;
          Guid streamId = Marshal.GenerateGuidForType(typeof(IStream));
          desktop.BindToStorage(fullIdList, IntPtr.Zero, ref streamId, out unknown);
          stream = (IStream)Marshal.GetObjectForIUnknown(unknown);
          Marshal.Release(unknown);
          PidlNative.ILFree(fullIdList);
          if (stream != null) {
            System.Runtime.InteropServices.ComTypes.STATSTG statistics = new System.Runtime.InteropServices.ComTypes.STATSTG();
            // STATSTG_NONAME skips allocating the name, since only the size is used.
            stream.Stat(out statistics, /* STATFLAG_NONAME */ 1);
            var bytes = new byte[statistics.cbSize];
            var target = new MemoryStream(bytes);
            int read;
            int total = 0;
            // The stream writes a 32-bit count into this block, so only the low 4 bytes are read
            // back.
            IntPtr readCount = Marshal.AllocCoTaskMem(/* sizeof(long) */ 8);
            do {
              stream.Read(buffer, 262144, readCount); // reads the next block from the stream
              read = Marshal.ReadInt32(readCount); // read a 32 bit integer from the unmanaged pointer
              target.Write(buffer, 0, read);// writes the block to the target array
              total += read; // keep track of the bytes transferred
              DownloadProgress?.Invoke(this, new DownloadProgressEventArgs(total, (int)statistics.cbSize));
            } while (read > 0 && total < statistics.cbSize);
            Marshal.FreeCoTaskMem(readCount);
            Marshal.FinalReleaseComObject(stream);
            target.Close();
            return bytes;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Name of the data (for the purpose of labelling the "title" of the item)
    /// </summary>
    /// <returns></returns>
    public string GetDisplayName() {
      // The name is cached until the index changes, an item is removed or a load replaces the
      // list.
      if (displayName == null) {
        if (GetKind() == SourceState.ValidBufferedData) {
          displayName = "URILocation";
        } else if (GetKind() == SourceState.ValidArchiveData || GetKind() == SourceState.ValidArchiveFolder) {
          displayName = "Binary";
        } else if (uri != null) {
          displayName = uri.Segments.Last();
        } else if (files.Count > 0) {
          displayName = Path.GetFileName(files[GetIndex()]);
        } else if (itemIds.Count > 0) lock (itemLock) {
          PidlNative.ILFree(PidlNative.ILCombine(folderIdList, itemIds[GetIndex()]));
          StrRet name = new StrRet();
          if (folder.GetDisplayNameOf(itemIds[GetIndex()], NameFlags.InFolder | NameFlags.ForParsing, out name) == 0) {
            displayName = name.ReadString(itemIds[GetIndex()]);
            if (folder.GetDisplayNameOf(itemIds[GetIndex()], NameFlags.InFolder | NameFlags.ForEditing, out name) == 0) {
              var separator = new string[] { name.ReadString(itemIds[GetIndex()]) };
              var parts = displayName.Split(separator, 2, StringSplitOptions.None);
              // The editing name is used unless the parsing name splits around it into "Unknown"
              // and either "Unknown" or a part starting with '.'.
              if (parts.Length < 2 || parts[0] != "Unknown" || parts[1] != "Unknown" && parts[1][0] != '.') {
                displayName = separator[0];
              }
            }
          } else {
            displayName = "Unnamed";
          }
        }
      }
      return displayName;
    }

    /// <summary>
    /// A file name for the current item, with invalid characters replaced.
    /// </summary>
    /// <returns></returns>
    public string GetSafeFileName() {
      string fileName = $"{string.Concat(GetDisplayName().Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character))}";
      // URL streams always get an extension appended; data kinds get one only when a format was
      // resolved. For example, "photo" becomes "photo.gif".
      if (GetKind() == SourceState.ValidBufferedStream || ((GetKind() & SourceState.HasData) != 0 && Extension != null)) {
        fileName += '.' + (Extension ?? string.Empty);
      }
      return fileName;
    }

    /// <summary>
    /// Retrieves the index in the queue.
    /// </summary>
    /// <returns></returns>
    public int GetIndex() {
      return index;
    }
    /// <summary>
    /// The current index.
    /// </summary>
    private int index = 0;

    /// <summary>
    /// Sets the current index unless a folder enumeration is running.
    /// </summary>
    /// <param name="position">The index.</param>
    protected void SetIndex(int position) {
      // While a load runs, index changes are ignored, so Next, Previous, GoTo and the resets in
      // Cleanup and Remove have no effect on it.
      if (index != position) {
        if (IsLoading()) {
          return;
        }
        index = position;
        displayName = null;
      }
    }

    /// <summary>
    /// Returns the number of elements in the queue
    /// </summary>
    /// <returns></returns>
    public int GetCount() {
      // Data and single-URL kinds count 0 or 1. Lists and folders count whichever of files or
      // itemIds is filled.
      if ((GetKind() & SourceState.HasData) != 0) {
        return (data?.Length ?? 0) > 0 ? 1 : 0;
      } else if (GetKind() == SourceState.ValidBufferedStream) {
        return uri != null ? 1 : 0;
      } else if (GetKind() != SourceState.None) {
        return Math.Max(files.Count, itemIds.Count);
      }
      return 0;
    }

    /// <summary>
    /// Whether the item refers to a shell folder that can be enumerated.
    /// </summary>
    /// <returns></returns>
    public bool IsActive() {
      return active;
    }

    protected void SetActive(bool value) {
      active = value;
    }
    /// <summary>
    /// Gets a value indicating whether this instance is ready.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is ready; otherwise, <c>false</c>.
    /// </value>
    private bool active = false;
    /// <summary>
    /// Gets a value indicating whether this <see cref="MediaItem"/> is disposed.
    /// </summary>
    /// <value>
    ///   <c>true</c> if disposed; otherwise, <c>false</c>.
    /// </value>
    private bool disposed = false;
    private IntPtr folderIdList = IntPtr.Zero;
    private List<IntPtr> itemIds = new List<IntPtr>();
    private List<string> files = new List<string>();
    private byte[] buffer = new byte[262144];

    private static Regex dataUriPattern;
    private const string DataUriLabel = "<Data URI>";
    private const string ClipboardLabel = "<Clipboard>";
    private Uri uri;
    private CancellationTokenSource loadCancellation;
    private Task loadTask;
    /// <summary>
    /// Guards the item list and index that a folder enumeration replaces.
    /// </summary>
    private readonly object itemLock = new object();
    private string displayName;

    static MediaItem() {
      dataUriPattern = new Regex(Literals.bbt(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
      pathBuffer = new StringBuilder(16384);
    }

    /// <summary>
    /// Number of live instances sharing the desktop folder.
    /// </summary>
    private static int instanceCount;
    private byte[] data;

    /// <summary>
    /// The shell desktop folder.
    /// </summary>
    private static IDesktopFolder desktop;

    /// <summary>
    /// Creates an item from a file path, data URI or URL.  A .url file is read as a list of sources.
    /// </summary>
    /// <param name="source">File or URL.</param>
    public MediaItem(string source) {
      // All instances share one desktop folder. It is created by the first instance and released
      // when the last one is disposed.
      if (desktop == null) SHGetDesktopFolder(out desktop);
      SetSource(source);
      Interlocked.Increment(ref instanceCount);
    }
    /// <summary>
    /// Creates an item from a list of file paths.
    /// </summary>
    /// <param name="paths">The paths.</param>
    public MediaItem(string[] paths) {
      if (desktop == null) SHGetDesktopFolder(out desktop);
      SetFiles(paths);
      Interlocked.Increment(ref instanceCount);
    }
    /// <summary>
    /// Creates an item from a shell ID list array.
    /// </summary>
    /// <param name="idList">The ID list array.</param>
    public MediaItem(IntPtr idList) {
      if (desktop == null) SHGetDesktopFolder(out desktop);
      SetIdList(idList);
      Interlocked.Increment(ref instanceCount);
    }
    /// <summary>
    /// Binds to byte[] data.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <param name="animated">if set to <c>true</c> the bytes hold an animated GIF.</param>
    public MediaItem(byte[] bytes, bool animated = false) {
      if (desktop == null) SHGetDesktopFolder(out desktop);
      SetData(bytes, animated);
      Interlocked.Increment(ref instanceCount);
    }

    private IDesktopFolder folder;

    #region IDisposable
    /// <summary>
    /// Protected implementation of Dispose pattern.
    /// </summary>
    /// <param name="disposing">true: safe to free managed resources</param>
    protected virtual void ReleaseResources(bool disposing) {
      if (disposed) return;
      if (disposing) {
        // The load is cancelled and awaited before Cleanup frees the IDs it may still be reading.
        // The finalizer skips this and never waits.
        loadCancellation?.Cancel();
        try { loadTask?.Wait(); } catch (AggregateException) { }
      }
      // The last instance releases the shared desktop folder; a later instance creates it again.
      if (Interlocked.Decrement(ref instanceCount) <= 0 && desktop != null) {
        Marshal.FinalReleaseComObject(desktop);
        desktop = null;
      }
      Cleanup();
      disposed = true;
    }

    /// <summary>
    /// Finalizes an instance of the <see cref="MediaItem"/> class.
    /// </summary>
    ~MediaItem() {
      // Do not change this code. Put cleanup code in ReleaseResources(bool disposing) above.
      ReleaseResources(false);
    }

    /// <summary>
    /// This code added to correctly implement the disposable pattern.
    /// </summary>
    public void Dispose() {
      // Do not change this code. Put cleanup code in ReleaseResources(bool disposing) above.
      ReleaseResources(true);
      GC.SuppressFinalize(this);
    }
    #endregion

    /// <summary>
    /// Progress of a download or stream read.
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs {
      private int bytesReceived;
      private int totalBytes;

      public int GetBytesReceived() {
        return bytesReceived;
      }

      public int GetTotalBytes() {
        return totalBytes;
      }

      public double GetPercent() {
        // With 50 of 200 bytes this gives 25. A total of 0 gives infinity or NaN rather than an
        // exception.
        return (double)GetBytesReceived() / (double)GetTotalBytes() * 100d;
      }

      public DownloadProgressEventArgs(int bytesReceived, int totalBytes) {
        this.bytesReceived = bytesReceived;
        this.totalBytes = totalBytes;
      }
    }

    /// <summary>
    /// The current position, item count and title.
    /// </summary>
    public class PositionChangedEventArgs : EventArgs {
      private int index;
      private int count;
      private string title;

      public int GetIndex() {
        return index;
      }

      public int GetCount() {
        return count;
      }

      public string GetTitle() {
        return title;
      }

      public PositionChangedEventArgs(int index, int count, string title) {
        this.index = index;
        this.count = count;
        this.title = title;
      }
    }

    /// <summary>
    /// Whether a folder enumeration ran to completion.
    /// </summary>
    public class LoadCompletedEventArgs : EventArgs {
      private bool succeeded;

      public bool GetSucceeded() {
        return succeeded;
      }

      public LoadCompletedEventArgs(bool succeeded) {
        this.succeeded = succeeded;
      }
    }
  }
}
