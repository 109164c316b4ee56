/*
 * Calls the drag-out entry points the way native code would, passing UTF-8 strings in unmanaged
 * memory, and checks their return codes: -1 for refused input, and 0 or a non-negative task id for
 * success. WithUtf8 frees both buffers in finally, whatever the call does.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using VelriVo.DragOut;
using Xunit;

namespace VelriVo.Tests
{
    public class FileDragOutSDKTests
    {
        static readonly FileDragOutDelegate Callback = msg => { };

        static int WithUtf8(string a, string b, Func<IntPtr, IntPtr, int> call)
        {
            IntPtr pa = Utf8(a), pb = Utf8(b);
            try
            {
                return call(pa, pb);
            }
            finally
            {
                Marshal.FreeHGlobal(pa);
                Marshal.FreeHGlobal(pb);
            }
        }

        static IntPtr Utf8(string text)
        {
            // Null becomes a zero pointer, so tests can pass a missing argument.
            if (text == null)
                return IntPtr.Zero;
            // The trailing NUL turns the bytes into a C string whose end the callee can find.
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return ptr;
        }

        static int Drag(string module, string json) =>
            WithUtf8(module, json, (m, j) => FileDragOutSDK.DragFileFromMobile(m, j, Callback));

        static int Finish(string json) => WithUtf8(json, null, (j, _) => FileDragOutSDK.DragOutFileDownloadFinish(j));

        /// <summary>
        /// One entry has a relativePath and the other a name and changeTime; their ids f1 and f2
        /// are what the finish calls refer to.
        /// </summary>
        const string TwoFiles = "{\"icon\":\"\",\"badgeCount\":2,\"urls\":[{\"id\":\"f1\",\"relativePath\":\"DCIM/a.jpg\",\"size\":3}," +
                                "{\"id\":\"f2\",\"name\":\"b.txt\",\"size\":5,\"changeTime\":1700000000000}]}";

        [Fact]
        public void RefusesEmptyInputUnknownModulesAndNullJson()
        {
            Assert.Equal(-1, Drag(null, TwoFiles));
            Assert.Equal(-1, Drag("FileManager", null));
            // Module names are compared exactly: FileManager is accepted, while Other and the
            // lower-case fileManager return -1.
            Assert.Equal(-1, Drag("Other", TwoFiles));
            Assert.Equal(-1, Drag("fileManager", TwoFiles));
            // A JSON null, an empty urls list and malformed text are each refused with -1.
            Assert.Equal(-1, Drag("FileManager", "null"));
            Assert.Equal(-1, Drag("FileManager", "{\"urls\":[]}"));
            Assert.Equal(-1, Drag("FileManager", "{not json"));
            Assert.Equal(-1, FileDragOutSDK.DragOutFileDownloadFinish(IntPtr.Zero));
            Assert.Equal(-1, FileDragOutSDK.CreateSystemLocalDrag("{\"FilePaths\":[\"/no/such/file\"]}", ""));
        }

        [Fact]
        public void AFileManagerDragIsNotifiedThenCanceledByItsId()
        {
            int taskId = Drag("FileManager", TwoFiles);
            Assert.True(taskId >= 0);

            // Finishing f1 of the live task succeeds. An unknown file id or a different task id
            // returns -1.
            Assert.Equal(0, Finish("{\"TaskId\":" + taskId + ",\"FileId\":\"f1\",\"FilePath\":\"/tmp/a.jpg\"}"));
            Assert.Equal(-1, Finish("{\"TaskId\":" + taskId + ",\"FileId\":\"nope\",\"FilePath\":\"/tmp/x\"}"));
            Assert.Equal(-1, Finish("{\"TaskId\":" + (taskId + 1) + ",\"FileId\":\"f1\",\"FilePath\":\"/tmp/a.jpg\"}"));

            // Canceling works once. Afterwards the task is gone, so a second cancel and a finish
            // for f2 both return -1.
            Assert.Equal(0, FileDragOutSDK.CancelFileDragOut(taskId));
            Assert.Equal(-1, FileDragOutSDK.CancelFileDragOut(taskId));
            Assert.Equal(-1, Finish("{\"TaskId\":" + taskId + ",\"FileId\":\"f2\",\"FilePath\":\"/tmp/b.txt\"}"));
        }
    }
}
