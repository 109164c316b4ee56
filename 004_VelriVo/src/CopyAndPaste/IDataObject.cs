/*
 * Holds the state of one paste operation and tracks when each pasted directory has finished
 * streaming. dataObjInfo bundles the clipboard DataObject, a callback, the file lists, the target
 * directory and a tracker. The tracker is built from all of the paste's FileDescriptors and counts
 * how many files lie under each directory. It calls the directory-end callback at most once per
 * directory: at once for empty ones through SignalEmptyDirsOnce, or after the last file under it
 * through OnFileStreamEnd. Directories still pending are handed back instead, with no callback, by
 * TakeRemainingUnsignaledDirs.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using System.Windows;
using System.Collections;
using System.Windows.Forms;
using VelriVo.Util;
using System.Linq;
using System.Collections.Generic;
using static CopyAndPaste.FileDescriptor;
using DataObject = System.Windows.Forms.DataObject;

namespace CopyAndPaste
{
    public delegate void FilePasteDelegate(IntPtr msg);

    public class dataObjInfo
    {
        public DataObject da { get; set; }
        public FilePasteDelegate cb { get; set; }
        // 粘贴操作需要处理的文件列表
        public List<VelriVo.Util.FileUrl> urls { get; set; }
        public List<VelriVo.Util.FileUrl> fileinfo = new List<VelriVo.Util.FileUrl>();
        public bool isshowtransmit { get; set; }
        /// <summary>粘贴的目标目录。</summary>
        public string pasteTargetDirectory { get; set; }
        /// <summary>当前粘贴里所有目录条目的流结束信号跟踪器。</summary>
        public CopyPasteDirectoryStreamTracker streamTracker { get; set; }
    }

    /// <summary>
    /// 目录流结束状态必须等该目录树内对应文件流全部结束后再统一上报。
    /// </summary>
    public class CopyPasteDirectoryStreamTracker
    {
        /// <summary>
        /// One pasted directory; Done and Signaled change only under _gate.
        /// </summary>
        private class DirGroup
        {
            public string DirPathFull;   // GetFullPath(Dir).Replace('/', '\\').TrimEnd('\\')
            public string DirPrefix;     // Dir + "\\"
            public string FileId;        // directory fileId
            public string FilePath;      // directory raw path (for logging)
            public int Expected;         // expected file count under this directory
            public int Done;             // completed file count
            public bool Signaled;        // whether directory end signal already sent
        }

        private readonly Action<string, string> _onDirStreamEnd;
        /// <summary>
        /// Guards Done and Signaled; the callbacks are collected under it and invoked only after it
        /// is released.
        /// </summary>
        private readonly object _gate = new object();
        private readonly List<DirGroup> _dirs = new List<DirGroup>();

        /// <summary>
        /// fileList: 该次粘贴里所有 FileDescriptor（目录 + 文件）
        /// onDirStreamEnd: 在目录树内文件全部完成后，触发“目录也完成”的回调（id/path）
        /// </summary>
        public CopyPasteDirectoryStreamTracker(IEnumerable<FileDescriptor> fileList, Action<string, string> onDirStreamEnd)
        {
            _onDirStreamEnd = onDirStreamEnd;
            if (fileList == null)
            {
                return;
            }

            // 构建目录组
            var dirs = fileList
                .Where(fd => fd != null && fd.IsDirectory && !string.IsNullOrWhiteSpace(fd.mPath) && !string.IsNullOrWhiteSpace(fd.mId))
                .Select(fd => new DirGroup
                {
                    DirPathFull = SafeFullPath(fd.mPath),
                    FileId = fd.mId ?? "",
                    FilePath = fd.mPath ?? ""
                })
                .Where(d => !string.IsNullOrWhiteSpace(d.DirPathFull))
                .GroupBy(d => d.DirPathFull, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()) // （理论上同一目录不会重复出现，但为了鲁棒性）
                .ToList();

            // Each file path, duplicates included, counts once toward every directory whose prefix
            // it starts with, so a file in a nested directory adds to both the inner and the outer
            // directory.
            var fileFullPaths = fileList
                .Where(fd => fd != null && !fd.IsDirectory && !string.IsNullOrWhiteSpace(fd.mPath))
                .Select(fd => SafeFullPath(fd.mPath))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            // 统计每个目录树下的文件数：Prefix = DirPath + "\"
            foreach (var group in dirs)
            {
                // The trailing backslash keeps sibling names apart: prefix C:\a\ does not match
                // C:\ab\x.txt. A root such as C:\ becomes C: in SafeFullPath and gets its
                // backslash back here.
                string prefix = group.DirPathFull.TrimEnd('\\') + "\\";
                group.DirPrefix = prefix;
                group.Expected = fileFullPaths.Count(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                group.Done = 0;
                group.Signaled = false;
                _dirs.Add(group);
            }

            // 为嵌套目录情况调整顺序：把更深层的目录前缀放前面
            _dirs.Sort((a, b) =>
            {
                int lenA = (a.DirPrefix ?? "").Length;
                int lenB = (b.DirPrefix ?? "").Length;
                return lenB.CompareTo(lenA);
            });
        }

        /// <summary>
        /// 若某些目录在本次粘贴里“下没有任何文件”，则目录在开始发送时就应视为完成（避免悬挂）。
        /// </summary>
        public void SignalEmptyDirsOnce()
        {
            List<DirGroup> toSignal = new List<DirGroup>();
            lock (_gate)
            {
                // Empty directories are skipped by OnFileStreamEnd, so without this call they are
                // reported only if TakeRemainingUnsignaledDirs drains them.
                foreach (var d in _dirs)
                {
                    if (!d.Signaled && d.Expected == 0)
                    {
                        d.Signaled = true;
                        toSignal.Add(d);
                    }
                }
            }

            foreach (var d in toSignal)
            {
                _onDirStreamEnd?.Invoke(d.FileId, d.FilePath);
            }
        }

        /// <summary>
        /// 某个文件的流发送结束时调用：累计目录已完成文件数，
        /// 一旦完成则触发该目录的流结束回调。
        /// </summary>
        public void OnFileStreamEnd(string filePath)
        {
            string fullPath = SafeFullPath(filePath);
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return;
            }

            List<DirGroup> toSignal = new List<DirGroup>();
            lock (_gate)
            {
                foreach (var d in _dirs)
                {
                    if (d.Signaled)
                    {
                        continue;
                    }
                    if (d.Expected <= 0)
                    {
                        continue; // 空目录由 SignalEmptyDirsOnce 处理
                    }

                    // The loop does not stop at the first match, so every enclosing directory
                    // counts the file. Done counts calls, not distinct paths, so ending the same
                    // file twice counts twice.
                    if (fullPath.StartsWith(d.DirPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        d.Done++;
                        if (d.Done >= d.Expected)
                        {
                            d.Signaled = true;
                            toSignal.Add(d);
                        }
                    }
                }
            }

            foreach (var d in toSignal)
            {
                _onDirStreamEnd?.Invoke(d.FileId, d.FilePath);
            }
        }

        /// <summary>
        /// 一次性取出所有尚未上报的目录，并标记为已上报。
        /// </summary>
        public List<KeyValuePair<string, string>> TakeRemainingUnsignaledDirs()
        {
            // Marks directories as signaled without invoking the callback, so a later file end or
            // empty-directory call cannot report them again.
            var results = new List<KeyValuePair<string, string>>();
            lock (_gate)
            {
                foreach (var d in _dirs)
                {
                    if (!d.Signaled)
                    {
                        d.Signaled = true;
                        results.Add(new KeyValuePair<string, string>(d.FileId, d.FilePath));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gives the full path with backslashes and no trailing backslash, or empty for blank
        /// input; if GetFullPath throws, the raw path gets the same separator and trailing cleanup.
        /// </summary>
        private static string SafeFullPath(string p)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(p))
                {
                    return "";
                }
                return System.IO.Path.GetFullPath(p).Replace("/", "\\").TrimEnd('\\');
            }
            catch
            {
                // 兜底：保持原路径（仍尽量统一分隔符）
                return (p ?? "").Replace("/", "\\").TrimEnd('\\');
            }
        }
    }
}
