/*
 * Presents a drag-out's FileDescriptors to the drop target as virtual files. GetData answers
 * FileGroupDescriptorW with an HGLOBAL describing each file's name, folder flag, size and write
 * time, and FileContents for index lindex with an IStream over a temporary file that the
 * descriptor's StreamContents fills; with FileDragOutMgr that call blocks until the host has the
 * file. The IAsyncOperation members only store the flags the target sets. Advise, SetData and
 * GetDataHere are not supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using CopyAndPaste;
using IComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace VelriVo.DragOut
{
    /// <summary>
    /// The OLE data object of a drag-out: the files' FileGroupDescriptorW, and each file's
    /// FileContents by index, which the drop target may read asynchronously.
    /// </summary>
    class VirtualFileDataObject : IComDataObject, IAsyncOperation
    {
        /// <summary>
        /// The format ids are looked up by name and cast to short to match FORMATETC.cfFormat.
        /// </summary>
        private static readonly short GroupDescriptorFormat = (short)DataFormats.GetFormat("FileGroupDescriptorW").Id;
        private static readonly short ContentsFormat = (short)DataFormats.GetFormat("FileContents").Id;
        private const int S_OK = 0;
        private const int DATA_S_SAMEFORMATETC = 0x00040130;
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);

        private readonly List<FileDescriptor> files;
        /// <summary>
        /// Starts true, reporting to the target that it may extract asynchronously until it sets
        /// otherwise.
        /// </summary>
        private bool asyncMode = true;
        private bool inOperation;

        public VirtualFileDataObject(List<FileDescriptor> files)
        {
            this.files = files;
        }

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = new STGMEDIUM();
            // The descriptor is given only as HGLOBAL, contents only as ISTREAM with lindex in
            // range: for three files 0 to 2 work, and -1 fails with DV_E_FORMATETC.
            if (format.cfFormat == GroupDescriptorFormat && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
            {
                medium.tymed = TYMED.TYMED_HGLOBAL;
                // A new block is built on each call and handed to the receiver through the
                // STGMEDIUM.
                medium.unionmember = GroupDescriptor();
            }
            else if (format.cfFormat == ContentsFormat && (format.tymed & TYMED.TYMED_ISTREAM) != 0 && format.lindex >= 0 && format.lindex < files.Count)
            {
                medium.tymed = TYMED.TYMED_ISTREAM;
                // Contents runs synchronously, so GetData returns only after the whole file is in
                // a new temporary file.
                medium.unionmember = Marshal.GetComInterfaceForObject(new ComStream(Contents(files[format.lindex])), typeof(IStream));
            }
            else
            {
                Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
            }
        }

        public int QueryGetData(ref FORMATETC format)
        {
            // Only the format id is checked here; the medium and index are checked in GetData.
            return format.cfFormat == GroupDescriptorFormat || format.cfFormat == ContentsFormat ? S_OK : DV_E_FORMATETC;
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            if (direction != DATADIR.DATADIR_GET)
                throw new NotImplementedException();
            // Enumerated with lindex -1 and the one medium GetData accepts for each format.
            var formats = new[] { Format(GroupDescriptorFormat, TYMED.TYMED_HGLOBAL), Format(ContentsFormat, TYMED.TYMED_ISTREAM) };
            Marshal.ThrowExceptionForHR(SHCreateStdEnumFmtEtc((uint)formats.Length, formats, out IEnumFORMATETC enumerator));
            return enumerator;
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            // The format comes back unchanged, apart from the target-device pointer being cleared.
            formatOut = formatIn;
            formatOut.ptd = IntPtr.Zero;
            return DATA_S_SAMEFORMATETC;
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new NotImplementedException();

        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => throw new NotImplementedException();

        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
        {
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection) => Marshal.ThrowExceptionForHR(OLE_E_ADVISENOTSUPPORTED);

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        /// <summary>
        /// Any nonzero value means asynchronous.
        /// </summary>
        public void SetAsyncMode(int fDoOpAsync) => asyncMode = fDoOpAsync != 0;

        public void GetAsyncMode(out int pfIsOpAsync) => pfIsOpAsync = asyncMode ? 1 : 0;

        public void StartOperation(IBindCtx pbcReserved) => inOperation = true;

        public void InOperation(out int pfInAsyncOp) => pfInAsyncOp = inOperation ? 1 : 0;

        /// <summary>
        /// The result and effects are not used; only the in-operation flag is cleared.
        /// </summary>
        public void EndOperation(int hResult, IBindCtx pbcReserved, uint dwEffects) => inOperation = false;

        /// <summary>FILEGROUPDESCRIPTORW: the count, then one FILEDESCRIPTORW a file.</summary>
        private IntPtr GroupDescriptor()
        {
            int size = Marshal.SizeOf(typeof(FILEDESCRIPTOR));
            // Layout is a 4-byte count followed by the descriptors back to back; for two files
            // that is 4 + 2 × size bytes, the second at offset 4 + size.
            IntPtr global = Marshal.AllocHGlobal(4 + size * files.Count);
            Marshal.WriteInt32(global, files.Count);
            for (int i = 0; i < files.Count; i++)
                Marshal.StructureToPtr(Describe(files[i]), global + 4 + i * size, false);
            return global;
        }

        private static FILEDESCRIPTOR Describe(FileDescriptor fd)
        {
            // Forward slashes become backslashes, so "DCIM/a.jpg" is created as a.jpg inside DCIM.
            var descriptor = new FILEDESCRIPTOR { dwFlags = FD.FD_UNICODE | FD.FD_PROGRESSUI, cFileName = (fd.Name ?? "").Replace('/', '\\') };
            if (fd.IsDirectory)
            {
                descriptor.dwFlags |= FD.FD_ATTRIBUTES;
                descriptor.dwFileAttributes = FileAttributes.Directory;
            }
            if (fd.Length.HasValue)
            {
                descriptor.dwFlags |= FD.FD_FILESIZE;
                // The 64-bit length is split: 5,000,000,000 bytes gives high 1 and low
                // 705,032,704.
                descriptor.nFileSizeHigh = (uint)(fd.Length.Value >> 32);
                descriptor.nFileSizeLow = (uint)(fd.Length.Value & 0xffffffff);
            }
            if (fd.ChangeTimeUtc.HasValue)
            {
                descriptor.dwFlags |= FD.FD_WRITESTIME;
                descriptor.ftLastWriteTime = fd.ChangeTimeUtc.Value.ToFileTimeUtc();
            }
            return descriptor;
        }

        /// <summary>The file's contents, written by its StreamContents into a temporary file.</summary>
        private static Stream Contents(FileDescriptor fd)
        {
            // The temporary file is deleted when the stream is closed. Position is reset after
            // writing so the reader starts at byte 0; a null StreamContents, or a canceled file,
            // leaves it empty.
            var stream = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            fd.StreamContents?.Invoke(stream, fd);
            stream.Position = 0;
            return stream;
        }

        private static FORMATETC Format(short id, TYMED tymed)
        {
            return new FORMATETC { cfFormat = id, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = tymed };
        }

        [DllImport("shell32.dll")]
        private static extern int SHCreateStdEnumFmtEtc(uint cfmt, FORMATETC[] afmt, out IEnumFORMATETC ppenumFormatEtc);

        /// <summary>A read-only stream as the COM IStream that FileContents hands over.</summary>
        private class ComStream : IStream
        {
            private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);
            private readonly Stream stream;

            public ComStream(Stream stream)
            {
                this.stream = stream;
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                // Reads up to cb bytes into the start of pv and reports the count when asked; 0
                // means the end.
                int read = stream.Read(pv, 0, cb);
                if (pcbRead != IntPtr.Zero)
                    Marshal.WriteInt32(pcbRead, read);
            }

            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                // The COM origin values 0, 1 and 2 match SeekOrigin's Begin, Current and End.
                long position = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
                if (plibNewPosition != IntPtr.Zero)
                    Marshal.WriteInt64(plibNewPosition, position);
            }

            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
            {
                // type 2 is a stream; only the size is filled in.
                pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = stream.Length };
            }

            /// <summary>
            /// A read-only stream has nothing to commit.
            /// </summary>
            public void Commit(int grfCommitFlags)
            {
            }

            /// <summary>
            /// Writing, resizing, copying, reverting, locking and cloning all fail with
            /// STG_E_INVALIDFUNCTION.
            /// </summary>
            public void Write(byte[] pv, int cb, IntPtr pcbWritten) => Marshal.ThrowExceptionForHR(STG_E_INVALIDFUNCTION);

            public void SetSize(long libNewSize) => Marshal.ThrowExceptionForHR(STG_E_INVALIDFUNCTION);

            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => Marshal.ThrowExceptionForHR(STG_E_INVALIDFUNCTION);

            public void Revert() => Marshal.ThrowExceptionForHR(STG_E_INVALIDFUNCTION);

            public void LockRegion(long libOffset, long cb, int dwLockType) => Marshal.ThrowExceptionForHR(STG_E_INVALIDFUNCTION);

            public void UnlockRegion(long libOffset, long cb, int dwLockType) => Marshal.ThrowExceptionForHR(STG_E_INVALIDFUNCTION);

            public void Clone(out IStream ppstm) => throw new COMException("Clone", STG_E_INVALIDFUNCTION);
        }
    }
}
