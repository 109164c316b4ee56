using System;
using System.Linq;


namespace VelriVo.DragOut
{
    /// <summary>
    /// Same names and values as CopyAndPaste.FDStatus, but a separate type, so convert between them
    /// through int.
    /// </summary>
    public enum FDStatus
    {
        INIT = 1, // the id first get from rpc, wait for remote shell talk back with it's local file path
        DOWNLOADING = 2, //first time getStream, which means remote start talk back  with local file path we give it
        DOWNLOADED = 3, // file downloaded
        FAILED = 4, // cancel paste, failed! by shell.
        CANCELED = 5, // by local shell ext.
    }
    public delegate void FileDragOutDelegate(IntPtr strjson);
}
