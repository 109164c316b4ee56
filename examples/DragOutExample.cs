/*
 * Console demo of the drag-out SDK. It initialises the SDK and starts a drag of two phone files,
 * passed as a UTF-8 JSON list. It reports one of the files as downloaded under the returned task
 * id and cancels that task twice. Finally it uninitialises the SDK, then frees its unmanaged
 * strings and deletes the temporary file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using VelriVo.DragOut;

namespace Examples
{
    /// <summary>
    /// A host letting the user drag two phone files out: it starts the drag, reports one file
    /// downloaded, then cancels the task.
    /// </summary>
    static class DragOutExample
    {
        /// <summary>
        /// Held in a static field so the delegate stays reachable for as long as the SDK may call
        /// it; the message is read as an ANSI string.
        /// </summary>
        static readonly FileDragOutDelegate OnDragOut = msg =>
            Console.WriteLine("host: callback " + Marshal.PtrToStringAnsi(msg));

        static IntPtr Utf8(string text)
        {
            // Appends the terminating zero byte that native string readers need; each buffer from
            // here is freed at the end of Run.
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return ptr;
        }

        public static void Run()
        {
            Console.WriteLine("host: InitDragOutSDK -> " + FileDragOutSDK.InitDragOutSDK());
            IntPtr module = Utf8("FileManager");
            // Two entries: one is named by relativePath, the other only by name.
            IntPtr files = Utf8("{\"badgeCount\":2,\"urls\":[{\"id\":\"p1\",\"relativePath\":\"DCIM/beach.jpg\",\"size\":11},{\"id\":\"p2\",\"name\":\"notes.txt\",\"size\":5}]}");
            int taskId = FileDragOutSDK.DragFileFromMobile(module, files, OnDragOut);
            Console.WriteLine("host: DragFileFromMobile -> task " + taskId);

            string downloaded = Path.Combine(Path.GetTempPath(), "beach.jpg");
            File.WriteAllText(downloaded, "jpeg bytes");
            // The report ties FileId p1 to the task id returned above. Backslashes in the Windows
            // path are doubled so they stay literal inside the JSON string.
            IntPtr finish = Utf8("{\"TaskId\":" + taskId + ",\"FileId\":\"p1\",\"FilePath\":\"" + downloaded.Replace("\\", "\\\\") + "\"}");
            Console.WriteLine("host: DragOutFileDownloadFinish(p1) -> " + FileDragOutSDK.DragOutFileDownloadFinish(finish));
            Thread.Sleep(500);
            Console.WriteLine("host: CancelFileDragOut -> " + FileDragOutSDK.CancelFileDragOut(taskId));
            // Cancelling the already cancelled task shows what the SDK returns in that case.
            Console.WriteLine("host: CancelFileDragOut again -> " + FileDragOutSDK.CancelFileDragOut(taskId));
            Console.WriteLine("host: UninitDragOutSDK -> " + FileDragOutSDK.UninitDragOutSDK());
            // The three strings are released only after UninitDragOutSDK has returned.
            foreach (IntPtr ptr in new[] { module, files, finish })
                Marshal.FreeHGlobal(ptr);
            File.Delete(downloaded);
        }
    }
}
