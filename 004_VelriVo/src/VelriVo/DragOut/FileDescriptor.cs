/*
 * Mutable record for one file in a drag-out task, holding its ids, path, metadata, status and two
 * callbacks. Every member is public and settable, and nothing here validates or fills them.
 */
using System;
using System.IO;

namespace VelriVo.DragOut
{
    public class FileDescriptor
    {
        public FileDragOutDelegate DragOutCb;

        public int TaskId
        {
            get;
            set;
        }

        public string FilePath
        {
            get;
            set;
        }

        public string FileId
        {
            get;
            set;
        }

        public int FileStatus
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so an unknown size can be left unset rather than reported as zero.
        /// </summary>
        public long? Length
        {
            get;
            set;
        }

        public bool IsDirectory
        {
            get;
            set;
        }

        public DateTime? ChangeTimeUtc
        {
            get;
            set;
        }

        /// <summary>
        /// Receives a stream and this descriptor; nothing in this type invokes it.
        /// </summary>
        public Action<Stream, FileDescriptor> StreamContents
        {
            get;
            set;
        }
    }
}
