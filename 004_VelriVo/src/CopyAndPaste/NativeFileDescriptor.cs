/*
 * Defines a managed copy of the Win32 FILEDESCRIPTOR structure with Unicode marshaling and a fixed
 * 260-character name, plus a factory that fills it from a FileInfo. The factory always sets
 * FD_UNICODE, then adds a flag for each field it fills. Times come from an explicit change time or
 * from the file itself; directories get the Directory attribute, and files that exist get their
 * size and attributes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;

namespace CopyAndPaste
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FILEDESCRIPTOR
    {
        public FD dwFlags;
        public Guid clsid;
        public Size sizel;
        public Point pointl;
        public System.IO.FileAttributes dwFileAttributes;
        public long ftCreationTime;
        public long ftLastAccessTime;
        public long ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;

        public override string ToString()
        {
            return this.cFileName;
        }
        private const long fileTimeOffset = 504911232000000000; // Ticks from 0001-1-1 to 1601-1-1, which Windows defines as epoch for FileTime

        public static FILEDESCRIPTOR FromFileInfo(FileInfo info, bool isDirectory = false, string descriptorName = null, DateTime? changeTimeUtc = null)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            var outName = descriptorName;
            if (string.IsNullOrWhiteSpace(outName))
            {
                outName = info.Name;
            }
            // The name is kept with backslash separators, so a/b.txt becomes a\b.txt.
            outName = outName.Replace('/', '\\');

            FILEDESCRIPTOR result = new FILEDESCRIPTOR()
            {
                dwFlags = FD.FD_UNICODE,
                cFileName = outName
            };

            // A given change time replaces all three timestamps. The file's own times are skipped
            // whenever one was passed, even if it was rejected here as being before 1601.
            if (changeTimeUtc.HasValue && IsValidFileTime(changeTimeUtc.Value))
            {
                var t = changeTimeUtc.Value.ToFileTimeUtc();
                result.ftCreationTime = t;
                result.ftLastAccessTime = t;
                result.ftLastWriteTime = t;
                result.dwFlags |= FD.FD_CREATETIME | FD.FD_ACCESSTIME | FD.FD_WRITESTIME;
            }

            if (isDirectory == true)
            {
                result.dwFlags |= FD.FD_ATTRIBUTES;
                result.dwFileAttributes = FileAttributes.Directory;
                // Directories return here with no size flag and no size fields set.
                return result;
            }
            else if (info.Exists == true)
            {
                result.dwFlags |= FD.FD_ATTRIBUTES;
                result.dwFlags |= FD.FD_FILESIZE;
                // The 64-bit length is split into two 32-bit halves: 5,000,000,000 bytes gives
                // high 1 and low 705,032,704.
                result.nFileSizeLow = (uint)(info.Length & 0xffffffff);
                result.nFileSizeHigh = (uint)(info.Length >> 32);
                result.dwFileAttributes = info.Attributes;

                if (!changeTimeUtc.HasValue && IsValidFileTime(info.CreationTimeUtc))
                {
                    result.ftCreationTime = info.CreationTimeUtc.ToFileTimeUtc();
                    result.dwFlags |= FD.FD_CREATETIME;
                }

                if (!changeTimeUtc.HasValue && IsValidFileTime(info.LastAccessTimeUtc))
                {
                    result.ftLastAccessTime = info.LastAccessTimeUtc.ToFileTimeUtc();
                    result.dwFlags |= FD.FD_ACCESSTIME;
                }

                if (!changeTimeUtc.HasValue && IsValidFileTime(info.LastWriteTimeUtc))
                {
                    result.ftLastWriteTime = info.LastWriteTimeUtc.ToFileTimeUtc();
                    result.dwFlags |= FD.FD_WRITESTIME;
                }
            }

            return result;
        }

        /// <summary>
        /// convert datetime  to File time
        /// </summary>
        /// <param name="dt"></param>
        /// <returns>file time</returns>
        private static long ToFileTime(DateTime dt)
        {
            // Local and unspecified kinds are converted to UTC first; subtracting the offset maps
            // 1601-01-01 UTC to 0.
            return (dt.Kind != DateTimeKind.Utc) ? dt.ToUniversalTime().Ticks - fileTimeOffset : dt.Ticks - fileTimeOffset;
        }

        /// <summary>
        /// Guards the ToFileTimeUtc calls, which throw for times before 1601; such a time gives a
        /// negative result here.
        /// </summary>
        private static bool IsValidFileTime(DateTime dt)
        {
            long fileTime = ToFileTime(dt);
            // FILETIME cannot represent times before 1601-1-1
            if (fileTime < 0)
            {
                return false;// invalid
            }
            return true;
        }
    }
}
