/*
 * Serves an in-memory file system to Dokan, keeping a tree of nodes where each file holds its main
 * bytes plus named streams. Every callback splits the incoming name into a path and an optional
 * stream with Split, walks from the root with Find, and does its work under one lock. _used tracks
 * the summed logical lengths of all data against _capacity; Reserve is the only place growth is
 * checked, and callers add to _used after it succeeds. Deletion happens in two steps: DeleteFile
 * and DeleteDirectory only approve a request, and Cleanup removes the node once Dokan marks the
 * handle DeletePending. Unmounted and WipeAll clear every buffer and reset the tree.
 */
using System.IO;
using System.Security.AccessControl;
using DokanNet;
using FileAccess = DokanNet.FileAccess;

namespace GarroliaVol;

/// <summary>Node tree + byte arrays. Single lock; capacity-accounted.</summary>
public sealed class RamFs : IDokanOperations
{
    /// <summary>
    /// One tree entry. A directory uses Kids and a file uses Data, Length and Streams. Data.Length
    /// is allocated capacity while Length is the logical size, and only Length is counted in _used.
    /// </summary>
    private sealed class Node
    {
        public bool Dir;
        public string Name;
        public Node? Parent;
        /// <summary>
        /// Children are keyed case-insensitively, so "A.txt" and "a.txt" name the same entry; Name
        /// keeps the case given at creation or rename.
        /// </summary>
        public readonly Dictionary<string, Node> Kids = new(StringComparer.OrdinalIgnoreCase);
        public byte[] Data = Array.Empty<byte>();
        public long Length;
        /// <summary>
        /// Named streams of a file, each an array plus logical length, with the same
        /// capacity-versus-length split as Data.
        /// </summary>
        public readonly Dictionary<string, (byte[] Data, long Length)> Streams = new(StringComparer.OrdinalIgnoreCase);
        public FileAttributes Attr;
        public DateTime Created, Accessed, Written;
    }
    private readonly long _capacity;
    private readonly string _label;
    /// <summary>
    /// Sum of logical lengths of every main data buffer and stream; raised by WriteFile and SetLen,
    /// lowered by Truncate, Shrink, Cleanup and a replacing MoveFile. Read and written only under
    /// _lock.
    /// </summary>
    private long _used;
    private readonly object _lock = new();
    /// <summary>
    /// The root has an empty Name and no Parent; Cleanup and DeleteDirectory refuse to remove it,
    /// and MoveFile's ancestor check refuses to move it.
    /// </summary>
    private readonly Node _root = new() { Dir = true, Name = "", Attr = FileAttributes.Directory, Created = DateTime.Now, Accessed = DateTime.Now, Written = DateTime.Now };

    public RamFs(long capacityBytes, string label) { _capacity = capacityBytes; _label = label; }

    // ---- path handling: "\a\b", or "\a\b:stream" ----
    private static (string path, string? stream) Split(string fileName)
    {
        // A null name resolves to the root.
        var f = fileName ?? "\\";
        var slash = f.LastIndexOf('\\');
        // The colon is searched only after the last backslash. Example: "\d\f.txt:meta:$DATA"
        // gives path "\d\f.txt" and stream "meta", while "\f.txt::$DATA" leaves an empty stream
        // name, which becomes null so the default stream maps to the main data.
        var c = f.IndexOf(':', slash + 1);
        if (c < 0) return (f, null);
        var p = f.Substring(0, c); var s = f.Substring(c + 1);
        var c2 = s.IndexOf(':');                    // drop the ":$DATA" suffix
        if (c2 >= 0) s = s.Substring(0, c2);
        return (p, s.Length == 0 ? null : s);
    }
    private Node? Find(string path)
    {
        var n = _root;
        // Empty segments are dropped, so "\" and "" both give the root; a segment under a file, or
        // one not found, yields null.
        foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            if (!n.Dir || !n.Kids.TryGetValue(part, out n!)) return null;
        return n;
    }
    private Node? ParentOf(string path, out string leaf)
    {
        // Trailing backslashes are trimmed so "\a\b\" gives leaf "b". For "\a", i is 0, so the
        // parent is the root; for "\", the leaf is empty, which NewFile rejects.
        path = path.TrimEnd('\\');
        var i = path.LastIndexOf('\\');
        leaf = path.Substring(i + 1);
        return Find(i <= 0 ? "\\" : path.Substring(0, i));
    }
    /// <summary>
    /// Directories report Directory with Normal removed and length 0; a file with no attributes
    /// reports Normal.
    /// </summary>
    private static FileInformation Info(Node n) => new()
    {
        FileName = n.Name,
        Attributes = n.Dir ? (n.Attr & ~FileAttributes.Normal) | FileAttributes.Directory : (n.Attr == 0 ? FileAttributes.Normal : n.Attr),
        CreationTime = n.Created, LastAccessTime = n.Accessed, LastWriteTime = n.Written,
        Length = n.Dir ? 0 : n.Length,
    };
    /// <remarks>Growth is doubled (capped at 64 MiB headroom) so appends are amortized but never far ahead of actual use.</remarks>
    private bool Reserve(ref byte[] data, long oldLen, long len)
    {
        // Only the change in length is charged, so shrinking or overwriting in place always
        // passes. On failure data is left untouched, and on success _used is not changed here; the
        // caller adds the growth.
        if (_used + (len - oldLen) > _capacity) return false;
        if (len <= data.Length) return true;
        // Example: capacity 10000 and len 12000 give min(20000, 12000 + 64 MiB) = 20000. With 200
        // MiB allocated and len 200 MiB + 1, the result is len + 64 MiB.
        var grow = Math.Max(len, Math.Min((long)data.Length * 2, len + (64L << 20)));
        // A floor of 4096 keeps small files from reallocating on every short append.
        grow = Math.Max(grow, 4096);
        // Near the CLR's byte[] limit, back off to the exact requirement; never past it.
        if (grow > 0x7FFFFFBF) { if (len > 0x7FFFFFBF) return false; grow = len; }
        var nd = new byte[grow];
        // Only the first oldLen bytes are copied; the rest of the new array starts zeroed.
        Buffer.BlockCopy(data, 0, nd, 0, (int)oldLen);
        Array.Clear(data, 0, data.Length);   // best-effort scrub of the old buffer
        data = nd;
        return true;
    }
    /// <summary>
    /// Clears the subtree's buffers and dictionaries recursively but leaves _used and the parent's
    /// Kids alone; callers handle both.
    /// </summary>
    private static void Wipe(Node n)
    {
        Array.Clear(n.Data, 0, n.Data.Length); n.Data = Array.Empty<byte>(); n.Length = 0;
        foreach (var (d, _) in n.Streams.Values) Array.Clear(d, 0, d.Length);
        n.Streams.Clear();
        foreach (var k in n.Kids.Values) Wipe(k);
        n.Kids.Clear();
    }
    /// <summary>
    /// Returns the logical bytes of a subtree, matching what _used holds for it, so callers
    /// subtract it before Wipe sets the lengths to zero.
    /// </summary>
    private long SizeOf(Node n)
    {
        long s = n.Length;
        foreach (var (_, l) in n.Streams.Values) s += l;
        foreach (var k in n.Kids.Values) s += SizeOf(k);
        return s;
    }
    /// <summary>Overwrites and frees the whole tree (forced ejection).</summary>
    public void WipeAll() { lock (_lock) { Wipe(_root); _used = 0; } }

    // ---------- Dokan callbacks ----------
    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share,
        FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
    {
        lock (_lock)
        {
            var (path, stream) = Split(fileName);
            var node = Find(path);
            // IsDirectory true means the caller asked for a directory.
            switch (info.IsDirectory)
            {
                case true when stream != null:
                    return NtStatus.NotADirectory;
                // A new directory has no bytes, so nothing is charged against capacity.
                case true when mode == FileMode.CreateNew:
                {
                    if (node != null) return NtStatus.ObjectNameCollision;
                    var par = ParentOf(path, out var leaf);
                    if (par == null || !par.Dir) return NtStatus.ObjectPathNotFound;
                    var d = new Node { Dir = true, Name = leaf, Parent = par, Attr = FileAttributes.Directory,
                                       Created = DateTime.Now, Accessed = DateTime.Now, Written = DateTime.Now };
                    par.Kids[leaf] = d;
                    return NtStatus.Success;
                }
                // Other modes on a missing directory, such as OpenOrCreate, yield
                // ObjectPathNotFound.
                case true:
                    if (node == null) return NtStatus.ObjectPathNotFound;
                    if (!node.Dir) return NtStatus.NotADirectory;
                    return NtStatus.Success;
            }
            if (node != null && node.Dir && stream == null)
            {
                // Explorer opens directories without FILE_DIRECTORY_FILE set;
                // honor dir-only open-types on the target so CreateFile(Dir) works.
                if (mode == FileMode.CreateNew) return NtStatus.ObjectNameCollision;
                // Marks the handle as a directory so later callbacks treat it that way.
                info.IsDirectory = true;
                return NtStatus.Success;
            }
            if (stream != null)
            {
                // A stream needs its base node to exist; it is never created implicitly.
                if (node == null) return NtStatus.ObjectNameNotFound;
                var has = node.Streams.ContainsKey(stream);
                switch (mode)
                {
                    case FileMode.Open: if (!has) return NtStatus.ObjectNameNotFound; break;
                    case FileMode.CreateNew: if (has) return NtStatus.ObjectNameCollision; node.Streams[stream] = (Array.Empty<byte>(), 0); break;
                    // Shrink scrubs and releases the stream's bytes and keeps its entry.
                    case FileMode.Truncate: if (!has) return NtStatus.ObjectNameNotFound; Shrink(node, stream); break;
                    case FileMode.Create: if (has) Shrink(node, stream); else node.Streams[stream] = (Array.Empty<byte>(), 0); break;
                    default: if (!has) node.Streams[stream] = (Array.Empty<byte>(), 0); break;
                }
                // When the stream already existed, Create and OpenOrCreate report
                // ObjectNameCollision after doing their work; for Create the stream has already
                // been emptied.
                return (mode == FileMode.Create || mode == FileMode.OpenOrCreate) && has ? NtStatus.ObjectNameCollision : NtStatus.Success;
            }
            switch (mode)
            {
                case FileMode.Open:
                    return node == null ? NtStatus.ObjectNameNotFound : NtStatus.Success;
                case FileMode.CreateNew:
                    if (node != null) return NtStatus.ObjectNameCollision;
                    return NewFile(path, attributes);
                case FileMode.Truncate:
                    if (node == null) return NtStatus.ObjectNameNotFound;
                    // Truncate keeps the attributes, while Create below replaces them.
                    Truncate(node); node.Written = DateTime.Now;
                    return NtStatus.Success;
                case FileMode.Create:
                    if (node == null) return NewFile(path, attributes);
                    Truncate(node);
                    // Archive is added to any nonzero attributes passed in; zero gives Normal.
                    node.Attr = attributes == 0 ? FileAttributes.Normal : (attributes | FileAttributes.Archive);
                    node.Written = DateTime.Now;
                    return DokanResult.AlreadyExists;       // valid override; Explorer's copy rewrite uses this as success
                default:
                    // Reached for OpenOrCreate and Append. An existing file is opened as it is and
                    // AlreadyExists is returned.
                    if (node == null) return NewFile(path, attributes);
                    return DokanResult.AlreadyExists;
            }
        }
    }
    /// <summary>
    /// Callers have already checked that no node exists at the path. The new file has length 0, so
    /// _used is not changed.
    /// </summary>
    private NtStatus NewFile(string path, FileAttributes attributes)
    {
        var par = ParentOf(path, out var leaf);
        if (par == null || !par.Dir) return NtStatus.ObjectPathNotFound;
        if (leaf.Length == 0) return NtStatus.ObjectNameInvalid;
        var now = DateTime.Now;
        par.Kids[leaf] = new Node { Name = leaf, Parent = par,
            Attr = (attributes == 0 ? FileAttributes.Normal : attributes) | FileAttributes.Archive, Created = now, Accessed = now, Written = now };
        par.Written = now;
        return NtStatus.Success;
    }
    private void Truncate(Node n)
    {
        // Only the logical length is uncharged, not the allocated array size.
        _used -= n.Length;
        Array.Clear(n.Data, 0, n.Data.Length);              // overwrite before release
        n.Data = Array.Empty<byte>(); n.Length = 0;
    }

    private void Shrink(Node n, string stream)
    {
        // The entry stays with an empty array; Cleanup and MoveFile remove or overwrite it
        // themselves.
        var (d, l) = n.Streams[stream];
        _used -= l;
        Array.Clear(d, 0, d.Length);
        n.Streams[stream] = (Array.Empty<byte>(), 0);
    }
    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        // The check runs before taking the lock, so closing a handle with no pending delete never
        // waits on it.
        if (!info.DeletePending) return;
        lock (_lock)
        {
            var (path, stream) = Split(fileName);
            var n = Find(path);
            if (n == null) return;
            if (stream != null)
            {
                if (n.Streams.ContainsKey(stream)) { Shrink(n, stream); n.Streams.Remove(stream); }
                return;
            }
            if (ReferenceEquals(n, _root)) return;
            // A directory that gained children after DeleteDirectory approved it is left in place.
            if (n.Dir && n.Kids.Count > 0) return;
            // Subtract first, because Wipe zeroes the lengths that SizeOf reads.
            _used -= SizeOf(n); Wipe(n);
            n.Parent!.Kids.Remove(n.Name);
            n.Parent.Written = DateTime.Now;
        }
    }
    public void CloseFile(string fileName, IDokanFileInfo info) { /* nothing is held open */ }

    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        bytesRead = 0;
        lock (_lock)
        {
            var (path, stream) = Split(fileName);
            var n = Find(path);
            if (n == null || n.Dir) return NtStatus.ObjectNameNotFound;
            byte[] d; long len;
            if (stream != null) { if (!n.Streams.TryGetValue(stream, out var s)) return NtStatus.ObjectNameNotFound; d = s.Data; len = s.Length; }
            else { d = n.Data; len = n.Length; }
            // At or past EOF the read succeeds with zero bytes.
            if (offset >= len) return NtStatus.Success;
            // Example: len 100, offset 90 and a 4096-byte buffer give 10 bytes. Reads are bounded
            // by Length, so spare capacity is never returned.
            bytesRead = (int)Math.Min(buffer.Length, len - offset);
            Buffer.BlockCopy(d, (int)offset, buffer, 0, bytesRead);
            n.Accessed = DateTime.Now;
            return NtStatus.Success;
        }
    }
    public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
    {
        bytesWritten = 0;
        lock (_lock)
        {
            var (path, stream) = Split(fileName);
            var n = Find(path);
            if (n == null || n.Dir) return NtStatus.ObjectNameNotFound;
            if (stream != null)
            {
                if (!n.Streams.TryGetValue(stream, out var s)) return NtStatus.ObjectNameNotFound;
                var d = s.Data; long len = s.Length;
                // An append places the write at the stream's current logical length.
                if (info.WriteToEndOfFile) offset = len;
                var need = offset + buffer.Length;
                if (!Reserve(ref d, len, need)) return NtStatus.DiskFull;
                Buffer.BlockCopy(buffer, 0, d, (int)offset, buffer.Length);
                // Only growth past the old length is charged; overwrites cost nothing.
                if (need > len) { _used += need - len; len = need; }
                n.Streams[stream] = (d, len);
                bytesWritten = buffer.Length;
                n.Written = DateTime.Now;
                return NtStatus.Success;
            }
            if (info.WriteToEndOfFile) offset = n.Length;
            if (info.PagingIo && offset >= n.Length) return NtStatus.Success;   // never past EOF on a paging write
            // Paging writes are clipped to the current length. Example: Length 100, offset 90 and
            // a 4096-byte buffer give end 100, so 10 bytes are written.
            long end = info.PagingIo ? Math.Min(offset + buffer.Length, n.Length) : offset + buffer.Length;
            var count = (int)(end - offset);
            // With end at or below Length, the delta is zero or negative, so Reserve only
            // confirms.
            if (!Reserve(ref n.Data, n.Length, end)) return NtStatus.DiskFull;
            Buffer.BlockCopy(buffer, 0, n.Data, (int)offset, count);
            if (end > n.Length) { _used += end - n.Length; n.Length = end; }
            bytesWritten = count;
            n.Written = DateTime.Now;
            return NtStatus.Success;
        }
    }
    public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info) => NtStatus.Success;

    public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info) => SetLen(fileName, length);
    public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
    {
        lock (_lock) { var (p, s) = Split(fileName); var n = Find(p); if (n == null || n.Dir) return NtStatus.ObjectNameNotFound;
                    // Growing the allocation is ignored; only a request below the current length
                    // cuts the main data. SetLen takes _lock again, which a Monitor allows on the
                    // same thread.
                    if (s == null && length < n.Length) return SetLen(fileName, length); return NtStatus.Success; }
    }
    /// <summary>
    /// Shared by SetEndOfFile and SetAllocationSize; it may run inside the lock already held by
    /// SetAllocationSize.
    /// </summary>
    private NtStatus SetLen(string fileName, long length)
    {
        lock (_lock)
        {
            var (path, stream) = Split(fileName);
            var n = Find(path);
            if (n == null || n.Dir) return NtStatus.ObjectNameNotFound;
            if (stream != null)
            {
                if (!n.Streams.TryGetValue(stream, out var s)) return NtStatus.ObjectNameNotFound;
                var d = s.Data;
                // Shrinking zeroes the bytes past the new length, so a later growth that fits in
                // the existing array exposes zeros rather than old content.
                if (length > s.Length) { if (!Reserve(ref d, s.Length, length)) return NtStatus.DiskFull; }
                else Array.Clear(d, (int)length, (int)(s.Length - length));
                // A signed delta: it is negative when shrinking, which frees capacity. The stream
                // branch does not update Written.
                _used += length - s.Length;
                n.Streams[stream] = (d, length);
                return NtStatus.Success;
            }
            if (length > n.Length) { if (!Reserve(ref n.Data, n.Length, length)) return NtStatus.DiskFull; }
            else Array.Clear(n.Data, (int)length, (int)(n.Length - length));
            _used += length - n.Length;
            n.Length = length; n.Written = DateTime.Now;
            return NtStatus.Success;
        }
    }
    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        lock (_lock)
        {
            var (path, stream) = Split(fileName);
            var n = Find(path);
            if (n == null) { fileInfo = default; return NtStatus.ObjectNameNotFound; }
            fileInfo = Info(n);
            // With a known stream, only Length is swapped for the stream's; an unknown stream name
            // still returns the base file's information.
            if (stream != null && n.Streams.TryGetValue(stream, out var s)) fileInfo.Length = s.Length;
            return NtStatus.Success;
        }
    }
    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        => FindFilesWithPattern(fileName, "*", out files, info);
    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
    {
        files = new List<FileInformation>();
        lock (_lock)
        {
            // Any stream part is ignored. Only direct children are listed, with no "." or ".."
            // entries, matched case-insensitively.
            var n = Find(Split(fileName).path);
            if (n == null) return NtStatus.ObjectPathNotFound;
            if (!n.Dir) return NtStatus.NotADirectory;
            foreach (var k in n.Kids.Values)
                if (DokanHelper.DokanIsNameInExpression(searchPattern, k.Name, true)) files.Add(Info(k));
            return NtStatus.Success;
        }
    }
    public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
    {
        streams = Array.Empty<FileInformation>(); return NtStatus.NotImplemented;
    }
    public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
    {
        lock (_lock) { var (p, _) = Split(fileName); var n = Find(p); if (n == null) return NtStatus.ObjectNameNotFound;
                    // Zero means leave the attributes unchanged; directories always keep the
                    // Directory flag. A stream name applies the change to the base node.
                    if (attributes != 0) n.Attr = n.Dir ? attributes | FileAttributes.Directory : attributes;
                    return NtStatus.Success; }
    }
    public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
    {
        lock (_lock) { var (p, _) = Split(fileName); var n = Find(p); if (n == null) return NtStatus.ObjectNameNotFound;
                    // Each null time is left as it is.
                    if (creationTime.HasValue) n.Created = creationTime.Value;
                    if (lastAccessTime.HasValue) n.Accessed = lastAccessTime.Value;
                    if (lastWriteTime.HasValue) n.Written = lastWriteTime.Value;
                    return NtStatus.Success; }
    }
    /// <summary>
    /// Only approves the delete; Cleanup removes the file when the handle closes with
    /// DeletePending.
    /// </summary>
    public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
    {
        lock (_lock)
        {
            var (path, stream) = Split(fileName);
            var n = Find(path);
            if (n == null) return NtStatus.ObjectNameNotFound;
            // A stream delete is approved whenever the stream exists, regardless of the file's
            // ReadOnly flag.
            if (stream != null) return n.Streams.ContainsKey(stream) ? NtStatus.Success : NtStatus.ObjectNameNotFound;
            if (n.Dir) return NtStatus.AccessDenied;
            if ((n.Attr & FileAttributes.ReadOnly) != 0) return NtStatus.AccessDenied;  // Explorer offers to clear it first
            return NtStatus.Success;
        }
    }
    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
    {
        lock (_lock)
        {
            var n = Find(Split(fileName).path);
            if (n == null) return NtStatus.ObjectPathNotFound;
            if (!n.Dir) return NtStatus.NotADirectory;
            // Refuses the root. An empty directory is approved here and actually removed in
            // Cleanup.
            if (ReferenceEquals(n, _root)) return NtStatus.AccessDenied;
            return n.Kids.Count > 0 ? NtStatus.DirectoryNotEmpty : NtStatus.Success;
        }
    }
    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
    {
        lock (_lock)
        {
            var (oldPath, oldStream) = Split(oldName);
            var (newPath, newStream) = Split(newName);
            var node = Find(oldPath);
            if (node == null) return NtStatus.ObjectNameNotFound;
            if (oldStream != null || newStream != null)          // rename a named stream, same file only
            {
                // Stream renames only work within the same file and between two named streams.
                if (oldStream == null || newStream == null || !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return NtStatus.NotImplemented;
                if (!node.Streams.TryGetValue(oldStream, out var s)) return NtStatus.ObjectNameNotFound;
                if (node.Streams.ContainsKey(newStream) && !replace) return NtStatus.ObjectNameCollision;
                // A replaced target stream is scrubbed and uncounted before its entry is
                // overwritten; a case-only rename keeps its own bytes.
                if (node.Streams.ContainsKey(newStream) && !string.Equals(oldStream, newStream, StringComparison.OrdinalIgnoreCase)) Shrink(node, newStream);
                // The tuple moves with its array and length, so _used is unchanged.
                node.Streams.Remove(oldStream); node.Streams[newStream] = s;
                return NtStatus.Success;
            }
            var newParent = ParentOf(newPath, out var leaf);
            if (newParent == null || !newParent.Dir) return NtStatus.ObjectPathNotFound;
            // Walks up from the target parent; reaching the moved node refuses a move into its own
            // subtree (for example "\a" to "\a\b\a") and any move of the root.
            for (var a = newParent; a != null; a = a.Parent) if (ReferenceEquals(a, node)) return NtStatus.InvalidParameter;
            // A case-only rename finds the node itself and skips replacement.
            if (newParent.Kids.TryGetValue(leaf, out var ex) && !ReferenceEquals(ex, node))
            {
                if (!replace) return NtStatus.ObjectNameCollision;
                if (ex.Dir) return NtStatus.AccessDenied;
                // The replaced file's bytes are uncharged and scrubbed before its entry is
                // dropped.
                _used -= SizeOf(ex); Wipe(ex);
                newParent.Kids.Remove(leaf);
            }
            // The old key is removed before Name changes, because Kids is keyed by name.
            node.Parent!.Kids.Remove(node.Name);
            node.Name = leaf; node.Parent = newParent;
            newParent.Kids[leaf] = node;
            newParent.Written = DateTime.Now;
            return NtStatus.Success;
        }
    }
    /// <summary>
    /// Byte-range locks are accepted without recording anything.
    /// </summary>
    public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info) => NtStatus.Success;
    public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info) => NtStatus.Success;
    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes,
        out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        lock (_lock)
        {
            totalNumberOfBytes = _capacity;
            // Free space is capacity minus logical use, clamped at zero; allocated arrays may be
            // larger than what is counted.
            freeBytesAvailable = totalNumberOfFreeBytes = Math.Max(0, _capacity - _used);
        }
        return NtStatus.Success;
    }
    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features,
        out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
    {
        // Reports a fixed file system name, the configured label and a 255-character name limit.
        volumeLabel = _label; fileSystemName = "NTFS"; maximumComponentLength = 255;
        features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.CaseSensitiveSearch
                 | FileSystemFeatures.UnicodeOnDisk | FileSystemFeatures.PersistentAcls
                 | FileSystemFeatures.NamedStreams;
        return NtStatus.Success;
    }
    public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security,
        AccessControlSections sections, IDokanFileInfo info)
    { security = null!; return NtStatus.NotImplemented; }
    public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security,
        AccessControlSections sections, IDokanFileInfo info) => NtStatus.Success;
    public NtStatus Mounted(string mountPoint, IDokanFileInfo info) => NtStatus.Success;
    /// <summary>
    /// Unmounting scrubs and frees every buffer, so no content remains after the volume goes away.
    /// </summary>
    public NtStatus Unmounted(IDokanFileInfo info) { WipeAll(); return NtStatus.Success; }
}
