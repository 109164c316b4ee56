/*
 * Static entry points for native callers. Most take UTF-8 string pointers, decode them and hand
 * the work to one shared FileDragOutMgr. DragFileFromMobile makes a random task id, checks its two
 * inputs, picks a manager method from the caller module name, and returns the id on success or the
 * manager's nonzero code. Later calls reach the same manager instance, either by task id
 * (CancelFileDragOut) or with a JSON string (DragOutFileDownloadFinish). Thumbnail requests go to
 * ThumbnailGenerate, and the result goes back as a marshalled ANSI string.
 */
using System;
using VelriVo.Util;
using log4net;

namespace VelriVo.DragOut
{
    public class FileDragOutSDK
    {
        /// <summary>
        /// Every static entry point calls into this one instance.
        /// </summary>
        private static FileDragOutMgr objectMgr = new FileDragOutMgr();

        private static readonly ILog log = LogManager.GetLogger(typeof(FileDragOutSDK));

        /// <summary>
        /// Seeds a new Random from a GUID hash and takes Next(), so ids fall in 0 to int.MaxValue -
        /// 1. That keeps them apart from the -1 error code, but two calls can still draw the same
        /// id.
        /// </summary>
        private static int GenerateTaskId()
        {
            var r = new Random(Guid.NewGuid().GetHashCode());
            return r.Next();
        }

		/// <summary>
		/// Does no setup and always returns 0; UninitDragOutSDK does the same.
		/// </summary>
		public static int InitDragOutSDK()
		{
			return 0;
		}

        public static int UninitDragOutSDK()
        {
            return 0;
        }

        /// <summary>
        /// 开始拖拽文件调用该接口
        /// </summary>
        /// <param name="callerModule">此参数区分不同模块调用，目前有FileManager、KeyboardMouse、ScreenCast、Other四个</param>
        /// <param name="pfilePaths"></param>
        /// <param name="cb"></param>
        /// <returns></returns>
        public static int DragFileFromMobile(IntPtr callerModule, IntPtr pfilePaths, FileDragOutDelegate cb)
        {
            // The id is drawn before validation but only returned if the manager call succeeds.
            int taskId = GenerateTaskId();
            string filePaths = pfilePaths == IntPtr.Zero ? "" : SolneNexCommon.Utf8PtrToString(pfilePaths);
            string strCallerModule = callerModule == IntPtr.Zero ? "" : SolneNexCommon.Utf8PtrToString(callerModule);
            // A null pointer or an empty decoded string for either argument returns -1 before the
            // manager is touched.
            if (string.IsNullOrEmpty(filePaths) || string.IsNullOrEmpty(strCallerModule))
            {
                log.Debug("FileDragOutSDK DragFileFromMobile path or callerModule is empty.");
                return -1;
            }

            log.Debug("FileDragOutSDK DragFileFromMobile callerModule:" + strCallerModule + " filePathsLength:" + filePaths.Length);
            //根据callerModule参数区分模块调用
            Func<string, int, string, FileDragOutDelegate, int> func = null;
            // Routing uses case-sensitive equality: "ScreenCast" and "KeyboardMouse" take the
            // helper-form path, "FileManager" takes StartFileDragOut, and any other value returns
            // -1.
            if (strCallerModule == "ScreenCast" || strCallerModule == "KeyboardMouse")
            {
                func = objectMgr.DragFileFromMobileByHelperForm;
            }
            else if(strCallerModule == "FileManager")
            {
                func = objectMgr.StartFileDragOut;
            }
            else
            {
                return -1;
            }

            // Both manager methods take (module, taskId, paths, callback) and signal success with
            // 0.
            var ret = func(strCallerModule, taskId, filePaths, cb);
            if (ret != 0)
            {
                log.Debug("FileDragOutSDK " + func.Method.Name + " failed!");
                return ret;
            }

            // Success returns the task id itself, not 0, so the caller can pass it to
            // CancelFileDragOut later.
            return taskId;
        }

        /// <summary>
        /// Takes managed strings and forwards them unchanged, unlike the pointer-based entry
        /// points.
        /// </summary>
        public static int CreateSystemLocalDrag(string filePaths, string thumbnails)
        {
            return objectMgr.CreateSystemLocalDrag(filePaths, thumbnails);
        }

        /// <summary>
        /// 获取系统文件缩略图，供lightbox调用
        /// </summary>
        /// <param name="pfilePaths">本地完整路径</param>
        /// <returns></returns>
        public static IntPtr GetSystemFileThumbnail(IntPtr pfilePaths)
        {
            try
            {
                // Slashes become backslashes before the existence check. A missing file, a null
                // thumbnail or any exception all return a marshalled empty string.
                string filePath = SolneNexCommon.Utf8PtrToString(pfilePaths).Replace("/", "\\");
                if (!SolneNexCommon.IsExistingFilePath(filePath))
                {
                    return SolneNexCommon.MarshalStringToHGlobalAnsi("");
                }
                string thumbnail = ThumbnailGenerate.GetSystemFileThumbnail(filePath);
                return SolneNexCommon.MarshalStringToHGlobalAnsi(thumbnail ?? "");
            }
            catch (Exception ex)
            {
                log.Error("GetSystemFileThumbnail failed", ex);
                return SolneNexCommon.MarshalStringToHGlobalAnsi("");
            }
        }
        /// <summary>
        /// 拖拽拉取声网文件完成之后的回调。
        /// </summary>
        /// <param name="Jsonstr"></param>
        /// <returns></returns>
        public static int DragOutFileDownloadFinish(IntPtr Jsonstr)
        {
            // A null pointer returns -1. Otherwise the decoded text goes to
            // NotifyToReturnFileStream unparsed.
            if (Jsonstr == IntPtr.Zero)
            {
                log.Debug("FileDragOutSDK DragOutFileDownloadFinish Jsonstr is empty.");
                return -1;
            }

            string filePaths = SolneNexCommon.Utf8PtrToString(Jsonstr);
            log.Debug("StartFileCopy filePathsLength:" + filePaths.Length);

            var ret = objectMgr.NotifyToReturnFileStream(filePaths);
            if (ret != 0)
            {
                log.Debug("CopyAndPasteDLL FileDowndloadFinish failed!");
                return ret;
            }

            return 0;
        }

        /// <summary>
        /// Returns the manager's nonzero code unchanged, else 0.
        /// </summary>
        public static int CancelFileDragOut(int taskId)
        {
            var ret = objectMgr.CancelFileDragOut(taskId);
            if (ret != 0)
            {
                log.Debug("CopyAndPasteDLL CancleFileDragOut failed!");
                return ret;
            }

            return 0;
        }
    }
}
