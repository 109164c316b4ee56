/*
 * Runs drags of phone files, and of existing local files, out to other programs. Each phone start
 * parses the host's JSON into one FileDescriptor a url, stores the list under the task id, and
 * runs the OLE drag on a new STA thread that reports the outcome to the host as a DragDropStatus
 * message. When a drop target reads a file, WriteContents sends a DownloadFile message and blocks
 * on the shared lock until NotifyToReturnFileStream or CancelFileDragOut changes that file's
 * status and pulses. After creation, every status change happens under that lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using VelriVo.Util;

namespace VelriVo.DragOut
{
    /// <summary>
    /// The drag-out of phone files: one FileDescriptor a file, held per task until the host
    /// cancels it. A file's contents are asked of the host when the drop target reads them, and
    /// its stream waits until the host has downloaded it. Every member returns 0 for success.
    /// </summary>
    public class FileDragOutMgr
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FileDragOutMgr));
        /// <summary>
        /// Guards tasks and each descriptor's FileStatus and FilePath, and is the monitor that
        /// WriteContents waits on.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// A start with an id already present replaces its list, so the older descriptors can no
        /// longer be notified or canceled.
        /// </summary>
        private readonly Dictionary<int, List<FileDescriptor>> tasks = new Dictionary<int, List<FileDescriptor>>();

        /// <summary>
        /// A message to or from the host. Result, of a DragDropStatus message: 0 dropped,
        /// 1 canceled by the user, -1 failed.
        /// </summary>
        private class DragOutMessage
        {
            /// <summary>
            /// The enum is written as its name, not as a number.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public CallbackMessageType MessageType { get; set; }
            public int TaskId { get; set; }
            public string FileId { get; set; }
            public string FilePath { get; set; }
            public int FileStatus { get; set; }
            public int Result { get; set; }
        }

        public int StartFileDragOut(string module, int taskId, string json, FileDragOutDelegate cb)
        {
            // AddTask returns null for bad JSON or an empty url list, and then no drag is started.
            var files = AddTask(taskId, Parse<StartDragOutParamStu>(json), cb);
            if (files == null)
                return -1;
            log.Debug($"FileDragOutMgr StartFileDragOut {module} task:{taskId} files:{files.Count}");
            // DoDragDrop blocks the new thread until drop or cancel; the 0 returned here means
            // only that the drag was started.
            RunOnStaThread(taskId, cb, () => new Control().DoDragDrop(new VirtualFileDataObject(files), DragDropEffects.Copy));
            return 0;
        }

        public int DragFileFromMobileByHelperForm(string module, int taskId, string json, FileDragOutDelegate cb)
        {
            var param = Parse<StartDragOutParamStu>(json);
            var files = AddTask(taskId, param, cb);
            if (files == null)
                return -1;
            log.Debug($"FileDragOutMgr DragFileFromMobileByHelperForm {module} task:{taskId} files:{files.Count}");
            // param is not null here, since AddTask returns a list only when param.urls has
            // entries.
            RunOnStaThread(taskId, cb, () => DragFromHelperForm(new VirtualFileDataObject(files), param.icon, param.badgeCount));
            return 0;
        }

        /// <summary>
        /// Drags existing local files (a DropFilesInfoJson) as a file drop, from the helper form
        /// showing the thumbnail data URI.
        /// </summary>
        public int CreateSystemLocalDrag(string filePaths, string thumbnails)
        {
            // Paths that are not existing files are dropped; if none remain, -1 is returned and no
            // drag starts.
            var paths = Parse<DropFilesInfoJson?>(filePaths)?.FilePaths?.Where(SolneNexCommon.IsExistingFilePath).ToArray();
            if (paths == null || paths.Length == 0)
                return -1;
            // Task -1 with no callback: Send returns at once, so nothing is reported. A plain
            // FileDrop of real paths needs no WriteContents.
            RunOnStaThread(-1, null, () => DragFromHelperForm(new DataObject(DataFormats.FileDrop, paths), thumbnails, paths.Length));
            return 0;
        }

        /// <summary>
        /// The host has downloaded the file that the message names to its FilePath (or reports
        /// FileStatus FAILED): its waiting stream goes on.
        /// </summary>
        public int NotifyToReturnFileStream(string json)
        {
            var message = Parse<DragOutMessage>(json);
            if (message == null)
                return -1;
            lock (sync)
            {
                FileDescriptor fd = null;
                // An unknown task, for example one already canceled and removed, or an unknown
                // file id gives -1.
                if (tasks.TryGetValue(message.TaskId, out var files))
                    fd = files.FirstOrDefault(f => f.FileId == message.FileId);
                if (fd == null)
                    return -1;
                fd.FilePath = message.FilePath;
                // Any status other than FAILED counts as downloaded. PulseAll wakes every waiting
                // reader, and each one rechecks its own descriptor.
                fd.FileStatus = (int)(message.FileStatus == (int)FDStatus.FAILED ? FDStatus.FAILED : FDStatus.DOWNLOADED);
                Monitor.PulseAll(sync);
            }
            return 0;
        }

        public int CancelFileDragOut(int taskId)
        {
            lock (sync)
            {
                if (!tasks.TryGetValue(taskId, out var files))
                    return -1;
                // Removing the task first makes later notifications for it return -1; marking each
                // file CANCELED ends every wait with an empty stream, including later reads of
                // files already downloaded.
                tasks.Remove(taskId);
                foreach (var fd in files)
                    fd.FileStatus = (int)FDStatus.CANCELED;
                Monitor.PulseAll(sync);
            }
            return 0;
        }

        private List<FileDescriptor> AddTask(int taskId, StartDragOutParamStu param, FileDragOutDelegate cb)
        {
            if (param?.urls == null || param.urls.Count == 0)
                return null;
            // relativePath keeps the folder structure; a folder gets no Length, so no size is
            // announced; a changeTime of 0 leaves the time unset.
            var files = param.urls.Select(url => new FileDescriptor
            {
                DragOutCb = cb,
                TaskId = taskId,
                FileId = url.id,
                Name = string.IsNullOrEmpty(url.relativePath) ? url.name : url.relativePath,
                Length = url.isfolder ? (long?)null : url.size,
                IsDirectory = url.isfolder,
                ChangeTimeUtc = url.changeTime > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(url.changeTime).UtcDateTime : (DateTime?)null,
                FileStatus = (int)FDStatus.INIT,
                StreamContents = WriteContents,
            }).ToList();
            // Notify and Cancel read tasks from other threads, hence the lock.
            lock (sync)
                tasks[taskId] = files;
            return files;
        }

        /// <summary>
        /// Asks the host for the file on the first read, then waits until it is downloaded (its
        /// local file is copied in) or the task is canceled or failed (the stream ends empty).
        /// </summary>
        private void WriteContents(Stream stream, FileDescriptor fd)
        {
            bool ask;
            lock (sync)
            {
                // Only the first read that finds INIT switches to DOWNLOADING and asks the host; a
                // later read of the same file skips the request, and if it is DOWNLOADED it copies
                // FilePath again.
                ask = fd.FileStatus == (int)FDStatus.INIT;
                if (ask)
                    fd.FileStatus = (int)FDStatus.DOWNLOADING;
            }
            if (ask)
                Send(fd.DragOutCb, new DragOutMessage { MessageType = CallbackMessageType.DownloadFile, TaskId = fd.TaskId, FileId = fd.FileId, FilePath = fd.FilePath, FileStatus = fd.FileStatus });

            string path;
            lock (sync)
            {
                // The loop rechecks after each wake because PulseAll wakes readers of every file;
                // there is no timeout.
                while (fd.FileStatus == (int)FDStatus.DOWNLOADING)
                    Monitor.Wait(sync);
                // CANCELED or FAILED yields no path, and the drop target gets an empty stream.
                path = fd.FileStatus == (int)FDStatus.DOWNLOADED ? fd.FilePath : null;
            }
            if (path == null)
                return;
            try
            {
                // FileShare.ReadWrite lets the file be opened even while another handle still has
                // it open for writing; a copy error is logged and the bytes already written stay.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    file.CopyTo(stream);
            }
            catch (Exception ex)
            {
                log.Error("FileDragOutMgr copy of " + path + " failed", ex);
            }
        }

        /// <summary>
        /// OLE drag and drop needs an STA thread; being a background thread, it does not keep the
        /// process alive.
        /// </summary>
        private static void RunOnStaThread(int taskId, FileDragOutDelegate cb, Func<DragDropEffects> drag)
        {
            var thread = new Thread(() =>
            {
                int result;
                try
                {
                    // None maps to 1 (canceled by the user), any other effect to 0, and an
                    // exception to -1.
                    result = drag() == DragDropEffects.None ? 1 : 0;
                }
                catch (Exception ex)
                {
                    log.Error("FileDragOutMgr drag failed", ex);
                    result = -1;
                }
                Send(cb, new DragOutMessage { MessageType = CallbackMessageType.DragDropStatus, TaskId = taskId, Result = result });
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// A small form under the cursor, showing the thumbnail, from which the drag starts.
        /// </summary>
        private static DragDropEffects DragFromHelperForm(object data, string thumbnail, int badgeCount)
        {
            // A 72 by 72 borderless top-most form centred on the cursor: at (500, 300) it is
            // placed at (464, 264).
            using (var form = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true, StartPosition = FormStartPosition.Manual, Size = new Size(72, 72) })
            {
                form.Location = new Point(Cursor.Position.X - 36, Cursor.Position.Y - 36);
                form.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = ImageFromDataUri(thumbnail) });
                // The count badge appears only when more than one item is dragged.
                if (badgeCount > 1)
                {
                    var badge = new Label { Text = badgeCount.ToString(), AutoSize = true, BackColor = Color.OrangeRed, ForeColor = Color.White };
                    form.Controls.Add(badge);
                    badge.BringToFront();
                }
                var effect = DragDropEffects.None;
                // The drag starts once the form is visible; closing the form ends Application.Run
                // on this thread, and the effect is then returned.
                form.Shown += (_, __) =>
                {
                    effect = form.DoDragDrop(data, DragDropEffects.Copy);
                    form.Close();
                };
                Application.Run(form);
                return effect;
            }
        }

        private static Image ImageFromDataUri(string dataUri)
        {
            try
            {
                // Everything after the first comma of the data URI is decoded as base64; no comma,
                // a null URI, or bad data gives no picture.
                int comma = dataUri?.IndexOf(',') ?? -1;
                return comma < 0 ? null : Image.FromStream(new MemoryStream(Convert.FromBase64String(dataUri.Substring(comma + 1))));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The callback's string is passed as a pointer and freed after the call.
        /// </summary>
        private static void Send(FileDragOutDelegate cb, DragOutMessage message)
        {
            if (cb == null)
                return;
            // The JSON is passed as an ANSI string in unmanaged memory and freed right after the
            // call, so the host must copy it during the call.
            IntPtr ptr = SolneNexCommon.MarshalStringToHGlobalAnsi(JsonConvert.SerializeObject(message));
            try
            {
                cb(ptr);
            }
            catch (Exception ex)
            {
                log.Error("FileDragOutMgr callback failed", ex);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private static T Parse<T>(string json)
        {
            try
            {
                // A null string is parsed as empty text; any parse exception is logged and yields
                // default(T), which callers turn into -1.
                return JsonConvert.DeserializeObject<T>(json ?? "");
            }
            catch (Exception ex)
            {
                log.Error("FileDragOutMgr bad json", ex);
                return default(T);
            }
        }
    }
}
