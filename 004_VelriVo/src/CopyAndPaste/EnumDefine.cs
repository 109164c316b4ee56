using System;
using System.Linq;


namespace CopyAndPaste
{
    /// <summary>
    /// These values mirror the shell FD_* flags used in FILEDESCRIPTOR.dwFlags.
    /// </summary>
    [FlagsAttribute()]
    public enum FD
    {
        FD_CLSID = 0x1,
        FD_SIZEPOINT = 0x2,
        FD_ATTRIBUTES = 0x4,
        FD_CREATETIME = 0x8,
        FD_ACCESSTIME = 0x10,
        FD_WRITESTIME = 0x20,
        FD_FILESIZE = 0x40,
        FD_PROGRESSUI = 0x4000,
        FD_LINKUI = 0x8000,
        /// <summary>
        /// unchecked is required because 0x80000000 exceeds int.MaxValue.
        /// </summary>
        FD_UNICODE = unchecked((int)0x80000000),
    }
    public enum FDStatus
    {
        INIT = 1, // the id first get from rpc, wait for remote shell talk back with it's local file path
        DOWNLOADING = 2, //first time getStream, which means remote start talk back  with local file path we give it
        DOWNLOADED = 3, // file downloaded
        FAILED = 4, // cancel paste, failed! by shell.
        CANCELED = 5, // by local shell ext.
    }
}
