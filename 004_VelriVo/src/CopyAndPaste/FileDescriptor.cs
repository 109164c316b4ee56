/*
 * Represents one entry of a file paste: a native FILEDESCRIPTOR for the shell, plus a GetStream
 * factory that supplies the file's bytes when asked. FromFile builds entries whose default factory
 * first sends a JSON CallbackMessage through the callback given to RegisterStreamInfo. It then
 * polls until the local file at mPath can be opened, moving mStatus from INIT through DOWNLOADING
 * to DOWNLOADED. Another thread can end that wait by calling SetFdStatus with another status, and
 * an empty stream then comes back. FromFileInfo builds entries that instead read the file named by
 * the descriptor fully into memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Threading;
using log4net;
using Newtonsoft.Json;

namespace CopyAndPaste
{
    public class FileDescriptor
    {
        private GetStreamDelegate streamCb;//send message to remote shell ext to download file the remote.
        private UnsetClipboardDelegate unsetClipboardCb;//when remote receive all data as it send to Local shellext, we will unset clipboard, then copy section end.

        /// <summary>
        /// File Path on local machine
        /// </summary>
        string filePath;

        /// <summary>
        /// Held while mStatus is set, so a cancel is never overwritten by the move to DOWNLOADED.
        /// </summary>
        private readonly object statusLock = new object();

        public virtual Func<Stream> GetStream { get; set; }

        public virtual FILEDESCRIPTOR Descriptor { get; set; }

        public static Random random = new Random(Guid.NewGuid().GetHashCode());

        public delegate void GetStreamDelegate(string msg);
        public delegate void UnsetClipboardDelegate(int taskId);
       
        public string mId { get; set; }

        public string mPath { get; set; }

        public bool IsDirectory { get; set; }

        public DateTime? ChangeTimeUtc { get; set; }

        public int TaskId
        {
            get { return mTaskId; }
        }

        /// <summary>
        /// Stays -1 until RegisterStreamInfo or RegisterClipboardCb runs; whichever of the two is
        /// called last decides the TaskId sent in the CallbackMessage.
        /// </summary>
        private int mTaskId = -1;

        public int mStatus { get; set; }

        public static FileDescriptor FromFile(string filePath, string fileid, Func<Stream> getStream = null, bool isDirectory = false, string descriptorName = null, DateTime? changeTimeUtc = null)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            return FromFile(new FileInfo(filePath), fileid, getStream, isDirectory, descriptorName, changeTimeUtc);
        }

        public static FileDescriptor FromFile(FileInfo info, string fileid, Func<Stream> getStream = null, bool isDirectory = false, string descriptorName = null, DateTime? changeTimeUtc = null)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            FileDescriptor fd = new FileDescriptor();
            if (getStream == null)
            {
                // The lambda captures fd and reads its status, mPath and registered callback only
                // when the shell asks for the stream, so RegisterStreamInfo may run after this
                // factory returns.
                fd.GetStream = () => { return GetRemoteStream(fd, info.FullName); };
            }
            else
            {
                fd.GetStream = getStream;
            }
            fd.mId = fileid;
            fd.mPath = info.FullName;
            fd.IsDirectory = isDirectory;
            fd.ChangeTimeUtc = changeTimeUtc;
            fd.mStatus = (int)FDStatus.INIT;
            fd.Descriptor = FILEDESCRIPTOR.FromFileInfo(info, isDirectory, descriptorName, changeTimeUtc);
            return fd;
        }

        public static FileDescriptor FromFileInfo(FILEDESCRIPTOR descriptor, Func<Stream> getStream = null)
        {
            FileDescriptor result = new FileDescriptor();
            if (getStream == null)
            {
                // The descriptor's name is the local file that is read when the stream is asked for.
                result.filePath = descriptor.cFileName;
                result.GetStream = () => { return result.GetRemoteStream(); };
            }
            else
            {
                result.GetStream = getStream;
            }
            result.Descriptor = descriptor;
            return result;
        }

        public FileDescriptor()
        {
            
        }

        /// <summary>
        /// Must run before the default stream factory is used: with no callback, the Invoke in
        /// GetRemoteStream throws, and its catch turns that into a null stream.
        /// </summary>
        public void RegisterStreamInfo(int taskId, GetStreamDelegate cb)
        {
            this.mTaskId = taskId;
            streamCb = cb;
        }

        public void RegisterClipboardCb(int taskId, UnsetClipboardDelegate cb)
        {
            this.mTaskId = taskId;
            unsetClipboardCb = cb;
        }

        /// <summary>
        /// Taking statusLock makes this write wait for the check-and-set in GetRemoteStream, so a
        /// FAILED or CANCELED written here is not replaced by DOWNLOADED. Writing such a value
        /// while GetRemoteStream waits makes it return an empty stream.
        /// </summary>
        public void SetFdStatus(int value)
        {
            lock (statusLock)
            {
                mStatus = value;
            }
        }

        public int GetFdStatus()
        {
            return mStatus;
        }

        private Stream GetRemoteStream()
        {
            try
            {
                // Use FileShare.ReadWrite to allow reading files that are being written by other processes
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The copy is rewound to position 0 so the caller reads from the start after
                    // the using block has closed the file; any error is logged and gives null.
                    MemoryStream ms = new MemoryStream();
                    fs.CopyTo(ms);
                    ms.Position = 0;
                    return ms;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(typeof(CopyAndPasteDLL)).Error("CopyAndPaste FileDescriptor GetRemoteStream error:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 共享冲突 / 锁冲突时返回 true，调用方继续等待。
        /// </summary>
        private static bool IsSharingOrLockViolation(IOException ex)
        {
            // Win32 error codes sit in the low 16 bits of the HRESULT, and 32 and 33 are the
            // sharing and lock violations; e.g. HResult 0x80070020 gives 32. Any other IOException
            // goes to the outer catch.
            int low = ex.HResult & 0xFFFF;
            return low == 32 || low == 33;
        }

        /// <summary>
        /// 等待并确认本地磁盘文件可打开后，返回用于发送的流。
        /// </summary>
        private static Stream GetRemoteStream(FileDescriptor fd, string path) {
            ILog log = LogManager.GetLogger(typeof(CopyAndPasteDLL));
            log4net.Config.XmlConfigurator.Configure();
            try
            {
                // Directories carry no data, so no callback is sent and null is returned.
                if (fd.IsDirectory)
                {
                    return null;
                }
                var cb = new CallbackMessage
                {
                    TaskId = fd.mTaskId,
                    FileStatus = 0,
                    isshowtransmit = true
                };
                string json = JsonConvert.SerializeObject(cb);
                // Only the first request moves INIT to DOWNLOADING. If the entry is already
                // DOWNLOADED, the loop below is skipped and the file is opened at the end; any
                // other status yields an empty stream.
                if (fd.mStatus == (int)FDStatus.INIT)
                {
                    fd.mStatus = (int)FDStatus.DOWNLOADING;
                }
                fd.streamCb.Invoke(json);
                System.Diagnostics.Debug.WriteLine("GetRemoteStream callback end.");
                log.Debug("GetRemoteStream callback end.");

                FileStream readStream = null;
                while (fd.mStatus == (int)FDStatus.DOWNLOADING)
                {
                    // mPath is read again on every pass, so it can be changed while waiting; when
                    // it is blank, the path captured at creation is used.
                    string currentPath = string.IsNullOrWhiteSpace(fd.mPath) ? path : fd.mPath;
                    // 只检测文件是否存在，不读取数据，避免提前返回没有数据的文件
                    if (!fd.IsDirectory && File.Exists(Path.GetFullPath(currentPath)))
                    {
                        try
                        {
                            readStream = new FileStream(currentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            // A cancel or failure set meanwhile through SetFdStatus is kept.
                            lock (fd.statusLock)
                            {
                                if (fd.mStatus == (int)FDStatus.DOWNLOADING)
                                    fd.mStatus = (int)FDStatus.DOWNLOADED;
                            }
                            log.Info("GetRemoteStream finalized readable local file " + currentPath);
                            break;
                        }
                        catch (IOException ex) when (IsSharingOrLockViolation(ex))
                        {
                            log.Debug("GetRemoteStream local file is still locked, wait for ready: " + currentPath);
                        }
                    }
                    // Waits 200 ms between checks; the loop has no timeout and ends only when the
                    // file opens or the status leaves DOWNLOADING.
                    Thread.Sleep(200);
                }

                // Also reached when SetFdStatus changed the status between opening the file and
                // the check under the lock; a stream already opened is then closed.
                if (fd.mStatus != (int)FDStatus.DOWNLOADED)
                {
                    log.Info("GetRemoteStream canceled, return empty stream " + fd.Descriptor.cFileName);
                    readStream?.Dispose();
                    return new MemoryStream();
                }

                if (readStream != null)
                {
                    // 文件已经确认存在，直接返回流供shellext读取数据
                    return readStream;
                }

                // Reached only when the entry was already DOWNLOADED on entry, so the wait loop
                // never ran; the file is reopened with the same sharing mode.
                return new FileStream(string.IsNullOrWhiteSpace(fd.mPath) ? path : fd.mPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"CopyAndPaste FileDescriptor GetRemoteStream error:{ex.Message}");
                log.Error("CopyAndPaste FileDescriptor GetRemoteStream error:" + ex.Message);
                return null;
            }
        }
    }
}
