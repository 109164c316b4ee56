/*
 * Launches a child executable with two inherited anonymous pipes and passes it, on its command
 * line, a window size, a bottom-right screen position, a window type and an icon type taken from
 * JSON. Afterwards the parent talks to it line by line. StartProcess tears down any earlier
 * session, creates the pipes, starts the child through CreateProcess with handle inheritance,
 * writes an initial line, and starts a background send loop and an async listener. SendMessage
 * only enqueues text, and SendLoop drains the queue onto the outgoing pipe. The listener relays a
 * "1003" line to the FilePasteDelegate as an ANSI string pointer. StopProcess cancels the session,
 * drops queued messages, disposes the pipes and closes or kills the child, and every step logs
 * through SafeLog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SolnenexTools.ProcessChild
{
    /// <summary>
    /// Marshalled as a cdecl function pointer so native code can supply it; the IntPtr it receives
    /// points to an unmanaged ANSI string that is freed as soon as the call returns, so the
    /// receiver must copy the text before returning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FilePasteDelegate(IntPtr msg);

    /// <summary>
    /// ChildProcess.exe に匿名パイプでメッセージを送信し、パイプでコールバック結果を受信して FilePasteDelegate に中継する
    /// </summary>
    public class ProcessLauncher
    {
        /// <summary>
        /// Created lazily under InstanceLock by ShareInstance and handed back to every later
        /// caller.
        /// </summary>
        public static ProcessLauncher Instance;
        private Process _childProcess;
        private AnonymousPipeServerStream _pipeToChild;
        private AnonymousPipeServerStream _pipeFromChild;
        private StreamWriter _writer;
        /// <summary>
        /// Replaced on each start; SendLoop and the listener get its token, so cancelling it ends
        /// both loops for that session.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _listenTask;
        private Task _sendTask;
        /// <summary>
        /// Filled by SendMessage and drained by SendLoop; ClearSendQueue empties it on start and
        /// stop so text queued for one child is never written to the next.
        /// </summary>
        private readonly ConcurrentQueue<string> _sendQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Wakes SendLoop as soon as a message is queued; without a signal the loop still wakes
        /// every 200 ms to check cancellation.
        /// </summary>
        private readonly AutoResetEvent _sendSignal = new AutoResetEvent(false);
        private FilePasteDelegate _callback;
        /// <summary>
        /// Incremented by each StartProcess; a listener forwards "1003" only while the id it
        /// captured still equals this field, so a late line from an older child never reaches the
        /// newer callback.
        /// </summary>
        private int _sessionId;
        private static readonly object InstanceLock = new object();
        /// <summary>
        /// Extensions without the leading dot that map to the "image" icon type; lookups ignore
        /// case, so "PNG" and "png" both match.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "jpg", "jpeg", "gif", "png", "image", "bmp", "wbmp", "webp",
            "dng", "cr2", "nef", "nrw", "arw", "rw2", "orf", "raf", "pef", "srw",
            "gltf", "glb", "heic"
        };
        /// <summary>
        /// Extensions that map to "video"; a value in neither set is passed through as its own icon
        /// type.
        /// </summary>
        private static readonly HashSet<string> VideoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "avi", "dl", "dif", "dv", "fli", "m4v", "ts",
            "mpeg", "mpg", "mpe", "mp4", "vob", "qt", "mov", "mxu", "webm",
            "lsf", "lsx", "mkv", "mng", "asf", "asx", "wm", "wmv", "wmx",
            "wvx", "movie", "wrf", "navi", "3gp", "ram", "flv", "f4v", "rmvb",
            "rm", "qsv", "mpeg1", "mpeg2", "divx", "xvid", "mod", "3g2", "video"
        };

        /// <summary>
        /// Queried with SM_CXSCREEN and SM_CYSCREEN for the primary screen size, which
        /// GetPrimaryScreenSize then divides by the DPI scale.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        /// <summary>
        /// Declared so the child can be started with bInheritHandles set, which lets it open the
        /// client ends of the anonymous pipes from the handle numbers passed on its command line.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcess(
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            int dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Closes the raw process and thread handles CreateProcess returns; the launcher tracks the
        /// child through a Process object instead.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Field order and widths follow the Win32 STARTUPINFOW layout; cb must hold its marshalled
        /// size before CreateProcess, and every other field is left zero so the system defaults
        /// apply.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Receives the new process and thread handles and ids; both handles are closed in the
        /// finally block of StartChildProcessWithInheritedHandles.
        /// </summary>
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// シングルトンの取得（lockで排他制御）
        /// </summary>
        public static ProcessLauncher ShareInstance()
        {
            // The lock is taken on every call, so two threads cannot both construct an instance;
            // null comes back only if something in this path throws.
            try
            {
                lock (InstanceLock)
                {
                    if (Instance == null)
                    {
                        Instance = new ProcessLauncher();
                    }
                }
                return Instance;
            }
            catch (Exception ex)
            {
                SafeLog("ShareInstance failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// プライマリモニターの論理座標サイズ（物理ピクセルを DPI スケールで割った値）
        /// </summary>
        private static (int W, int H) GetPrimaryScreenSize()
        {
            try
            {
                int pxW = GetSystemMetrics(SM_CXSCREEN);
                int pxH = GetSystemMetrics(SM_CYSCREEN);
                double scale = GetPrimaryDpiScale();
                // Example: a 2560x1440 screen at 144 DPI has scale 1.5, giving 1707x960 because
                // 1706.67 rounds up; each side is floored at 1, and (0, 0) is returned only when
                // an exception is caught.
                int dipW = Math.Max(1, (int)Math.Round(pxW / scale));
                int dipH = Math.Max(1, (int)Math.Round(pxH / scale));
                SafeLog($"GetPrimaryScreenSize physical={pxW}x{pxH} scale={scale:F2} dip={dipW}x{dipH}");
                return (dipW, dipH);
            }
            catch (Exception ex)
            {
                SafeLog("GetPrimaryScreenSize failed: " + ex);
                return (0, 0);
            }
        }

        /// <summary>
        /// プライマリモニターの DPI スケール（96 DPI を 1.0 とする）
        /// </summary>
        private static double GetPrimaryDpiScale()
        {
            try
            {
                // HWND=0 は「スクリーン DC」相当。FromHwnd は Graphics であり Screen.FromHwnd ではない。
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Only a DPI above 1 is used; otherwise, or if creating the screen Graphics
                    // throws, the scale falls back to 1.0, so GetPrimaryScreenSize never divides
                    // by zero. Example: 120 DPI gives 1.25.
                    if (g.DpiX > 1f)
                        return g.DpiX / 96d;
                }
            }
            catch (Exception ex)
            {
                SafeLog("GetPrimaryDpiScale failed: " + ex);
            }

            return 1.0;
        }

        /// <summary>
        /// 起動時のアイコン種別（iconType）を決定する
        /// （image, video, files, default または拡張子）
        /// </summary>
        private static string ResolveChildProcessIconType(string infoJson)
        {
            try
            {
                // Blank input, JSON that is not an object (arrays and scalars do not deserialize
                // to a dictionary) and any exception caught below all yield "default".
                if (string.IsNullOrWhiteSpace(infoJson))
                    return "default";
                var serializer = new JavaScriptSerializer();
                var dict = serializer.DeserializeObject(infoJson) as Dictionary<string, object>;
                if (dict == null)
                    return "default";

                // Precedence: an explicit displayIconType, iconType or fileFormat wins, then the
                // first urls entry (a folder gives "files", otherwise its extension), then a
                // top-level path's extension, and last a MIME type. Example:
                // {"urls":[{"url":"a/b.JPG"}]} yields "image".
                string displayIconType = GetString(dict, "displayIconType", "iconType", "fileFormat");
                if (!string.IsNullOrWhiteSpace(displayIconType))
                    return NormalizeIconType(displayIconType);

                // JavaScriptSerializer turns JSON arrays into object[] and objects into
                // Dictionary<string, object>, hence these type tests; an empty array or a first
                // element that is not an object falls through to the top-level keys.
                if (dict.TryGetValue("urls", out var urlsObj) && urlsObj is object[] urls && urls.Length > 0)
                {
                    if (urls[0] is Dictionary<string, object> firstUrl)
                    {
                        bool isFolder = GetBool(firstUrl, "isfolder", "isFolder", "isDirectory");
                        if (isFolder)
                            return "files";

                        string firstPath = GetString(firstUrl, "relativePath", "url", "fileName", "path", "name");
                        // Returns here even when the first entry has no usable path, yielding
                        // "default" without consulting the top-level keys.
                        return NormalizeIconTypeFromPath(firstPath);
                    }
                }

                string path = GetString(dict, "relativePath", "url", "filePath", "path", "fileName", "name");
                if (!string.IsNullOrWhiteSpace(path))
                    return NormalizeIconTypeFromPath(path);

                // With neither MIME key present GetString returns an empty string and the result
                // is "default"; "video/mp4" gives "video".
                return NormalizeIconType(GetString(dict, "fileType", "fileMimeType"));
            }
            catch (Exception ex)
            {
                SafeLog("ResolveChildProcessIconType failed: " + ex.Message);
                return "default";
            }
        }

        private static string NormalizeIconTypeFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "default";
            // Trailing slashes are trimmed first so "dir/photo.png/" still yields ".png"; a path
            // without an extension gives "default".
            string ext = Path.GetExtension(path.Trim().TrimEnd('/', '\\'));
            if (string.IsNullOrWhiteSpace(ext))
                return "default";
            return NormalizeIconType(ext.TrimStart('.'));
        }

        private static string NormalizeIconType(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return "default";

            // The value is trimmed, stripped of a leading dot and lowercased, so matching ignores
            // case; MIME prefixes are checked before the extension sets. Unknown values pass
            // through, so ".PDF" becomes "pdf".
            string normalized = type.Trim().TrimStart('.').ToLowerInvariant();
            if (normalized.StartsWith("image/"))
                return "image";
            if (normalized.StartsWith("video/"))
                return "video";
            if (normalized == "folder" || normalized == "directory")
                return "files";
            if (ImageExtensions.Contains(normalized))
                return "image";
            if (VideoExtensions.Contains(normalized))
                return "video";
            return normalized;
        }

        /// <summary>
        /// Returns the value of the first key that is non-null and not blank, turning numbers and
        /// other values into text with Convert.ToString; if no key qualifies the result is an empty
        /// string, never null.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (dict.TryGetValue(key, out object value) && value != null)
                {
                    string str = value as string ?? Convert.ToString(value);
                    if (!string.IsNullOrWhiteSpace(str))
                        return str;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Accepts a JSON boolean or text that bool.TryParse understands, such as "True"; a value
        /// that does not parse moves on to the next key, and no match gives false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (dict.TryGetValue(key, out object value) && value != null)
                {
                    if (value is bool b)
                        return b;
                    if (bool.TryParse(Convert.ToString(value), out bool parsed))
                        return parsed;
                }
            }
            return false;
        }

        /// <summary>
        /// ChildProcess.exe をバックグラウンドで起動し、パイプを確立して会話を開始する
        /// </summary>
        public void StartProcess(string exePath, string infoJson, FilePasteDelegate cb)
        {
            try
            {
                // Incremented before StopProcess so a listener left over from the previous session
                // stops matching the current id straight away.
                int sessionId = Interlocked.Increment(ref _sessionId);
                StopProcess();
                ClearSendQueue();
                _callback = cb;
                _cts = new CancellationTokenSource();
                exePath = NormalizeExePath(exePath);
                SafeLog($"StartProcess begin exeExists={File.Exists(exePath)} exe={exePath}");
                var (sw, sh) = GetPrimaryScreenSize();
                const long winWidth = 360;
                const long winHeight = 102;
                // The window is placed 30 units from the right edge and 70 from the bottom, in
                // DPI-scaled units. Example: 1920x1080 at scale 1.0 gives x = 1920 - 360 - 30 =
                // 1530 and y = 1080 - 102 - 70 = 908; both clamp at 0 for tiny or (0, 0) screens.
                long rightArgX = Math.Max(0, sw - winWidth - 30);
                long bottomArgY = Math.Max(0, sh - winHeight - 70);
                // byWindowType: miniWindow（右下・ポップアップ方式）
                const string winType = "miniWindow";
                // The icon type is the last argument and must stay a single token, so it is quoted
                // below; quotes and trailing backslashes, which no icon type holds, are dropped.
                string iconType = ResolveChildProcessIconType(infoJson);
                SafeLog($"StartProcess layout screen={sw}x{sh} pos=({rightArgX},{bottomArgY}) winType={winType} iconType={iconType}");

                // Out carries lines to the child and In carries replies back; both are inheritable
                // so CreateProcess can hand the client ends to the child.
                _pipeToChild = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
                _pipeFromChild = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);

                //argument args:
                // pipe1: client pipe in handle
                // pipe2: client pipe out(Server receive message from this pipe)
                // 360: toast width
                // 102: toast height
                // rightArgX = screenWidth - winWidth - 30
                // bottomArgY = screenHeight - winHeight - 70
                // miniWindow: byWindowType
                // iconType: toastWindowIconType（image, video, files, default または拡張子）
                string args =
                    $"{_pipeToChild.GetClientHandleAsString()} " +
                    $"{_pipeFromChild.GetClientHandleAsString()} " +
                    $"{winWidth} {winHeight} " +
                    $"{rightArgX} {bottomArgY} " +
                    $"{winType} " +    // byWindowType: miniWindow（右下・ポップアップ方式）
                    $"\"{iconType.Replace("\"", string.Empty).TrimEnd('\\')}\"";     // toastWindowIconType

                SafeLog("Start ChildProcess: \"" + exePath + "\" " + args);
                _childProcess = StartChildProcessWithInheritedHandles(exePath, args);

                // Null covers a missing executable, a failed CreateProcess, and a child that
                // GetProcessById could not open; StopProcess then disposes the pipes already
                // created.
                if (_childProcess == null)
                {
                    SafeLog("Start ChildProcess failed: CreateProcess returned null.");
                    StopProcess();
                    return;
                }

                SafeLog($"Start ChildProcess ok pid={_childProcess.Id} hasExited={_childProcess.HasExited}");
                // EnableRaisingEvents is needed for Exited to fire; the handler only logs, and
                // reading ExitCode is guarded because it can throw.
                _childProcess.EnableRaisingEvents = true;
                _childProcess.Exited += (sender, __) =>
                {
                    try
                    {
                        var p = sender as Process;
                        int code = -1;
                        try { if (p != null) code = p.ExitCode; } catch { }
                        SafeLog($"ChildProcess exited pid={(p != null ? p.Id : 0)} exitCode={code}");
                    }
                    catch { }
                };
                // The parent's copies of the client handles are released once the child has
                // inherited them; while the parent still holds the write end of the return pipe,
                // the listener's read cannot see end-of-stream when the child exits.
                _pipeFromChild.DisposeLocalCopyOfClientHandle();
                _pipeToChild.DisposeLocalCopyOfClientHandle();

                // AutoFlush pushes each WriteLine through at once, so the child receives complete
                // lines without waiting for the buffer to fill.
                _writer = new StreamWriter(_pipeToChild) { AutoFlush = true };

                // 起動直後に最初のメッセージを送る
                _writer.WriteLine("0");

                // The token is taken now, so a stop or restart before the loop starts cannot hand it
                // null or the next session's token.
                CancellationToken token = _cts.Token;
                // SendLoop blocks on WaitOne, so it runs on a thread-pool thread rather than the
                // caller's.
                _sendTask = Task.Run(() => SendLoop(token));
                // The listener runs synchronously up to its first awaited read and then continues
                // in the background; the task is stored but never awaited, and it logs its own
                // errors.
                _listenTask = ListenToChildAsync(_cts.Token, cb, sessionId);
                SafeLog($"StartProcess ipc ready sessionId={sessionId}");
            }
            catch (Exception ex)
            {
                // Any failure rolls back the partly built session through StopProcess.
                SafeLog("StartProcess failed: " + ex);
                StopProcess();
            }
        }

        /// <summary>
        /// スラッシュ区切りを OS の区切り文字に置き換え、フルパスに正規化する
        /// </summary>
        private static string NormalizeExePath(string exePath)
        {
            // Null or blank input comes back unchanged and then fails the File.Exists check.
            // "tools/child.exe" becomes a full path under the current directory; if GetFullPath
            // throws, only the separators are replaced.
            if (string.IsNullOrWhiteSpace(exePath))
                return exePath;
            try
            {
                return Path.GetFullPath(exePath.Replace('/', Path.DirectorySeparatorChar));
            }
            catch
            {
                return exePath.Replace('/', Path.DirectorySeparatorChar);
            }
        }

        private static Process StartChildProcessWithInheritedHandles(string exePath, string arguments)
        {
            PROCESS_INFORMATION pi = default;
            try
            {
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    SafeLog("StartChildProcessWithInheritedHandles exe missing: " + exePath);
                    return null;
                }

                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // The quoted executable path is the first token of the command line, so the child
                // finds the two pipe handles as its first two arguments; its working directory is
                // the executable's folder.
                string commandLine = "\"" + exePath + "\" " + (arguments ?? string.Empty);
                string workingDir = Path.GetDirectoryName(exePath);
                SafeLog("CreateProcess begin app=\"" + exePath + "\" cwd=\"" + workingDir + "\" cmd=" + commandLine);
                // bInheritHandles is true so every inheritable handle, including both pipe client
                // ends, passes to the child; creation flags 0 and a null environment take the
                // parent's defaults.
                bool ok = CreateProcess(
                    exePath,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    true,
                    0,
                    IntPtr.Zero,
                    workingDir,
                    ref si,
                    out pi);

                if (!ok)
                {
                    // GetLastWin32Error is meaningful here because the import declares
                    // SetLastError = true.
                    SafeLog("CreateProcess failed, win32=" + Marshal.GetLastWin32Error());
                    return null;
                }

                SafeLog($"CreateProcess ok pid={pi.dwProcessId} tid={pi.dwThreadId}");
                try
                {
                    // The child is opened again by its id; if it has already exited,
                    // GetProcessById throws and the start is reported as failed.
                    return Process.GetProcessById(pi.dwProcessId);
                }
                catch (Exception ex)
                {
                    SafeLog("GetProcessById failed: " + ex);
                    return null;
                }
            }
            catch (Exception ex)
            {
                SafeLog("StartChildProcessWithInheritedHandles failed: " + ex);
                return null;
            }
            finally
            {
                // The raw handles are closed on every outcome, success included, since only the
                // Process object is kept.
                try { if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread); } catch { }
                try { if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess); } catch { }
            }
        }

        /// <summary>
        /// ChildProcess.exe を安全に終了させ、パイプとタスクをすべてクリーンアップする
        /// </summary>
        public void StopProcess()
        {
            // Cancelling first makes SendLoop and the listener stop at their next check; disposing
            // the pipes afterwards also ends a read that is still pending.
            try { _cts?.Cancel(); } catch { }

            ClearSendQueue();

            // Disposing the writer also closes the outgoing pipe it wraps; closing it lets the
            // child's reading end see end-of-stream.
            try { _writer?.Dispose(); } catch { }
            try { _pipeToChild?.Dispose(); } catch { }
            try { _pipeFromChild?.Dispose(); } catch { }

            try
            {
                // CloseMainWindow is tried first; if the child has no main window or the close
                // message cannot be sent, it is killed. The wait for exit is capped at one second,
                // and the Process is disposed either way.
                if (_childProcess != null && !_childProcess.HasExited)
                {
                    if (!_childProcess.CloseMainWindow())
                        _childProcess.Kill();
                    _childProcess.WaitForExit(1000);
                }
            }
            catch { }
            finally
            {
                try { _childProcess?.Dispose(); } catch { }
                // Nulling the fields makes SendMessage reject new text and leaves a clean state
                // for the next StartProcess; the old tasks are not awaited.
                _childProcess = null;
                _writer = null;
                _pipeToChild = null;
                _pipeFromChild = null;
                _cts = null;
                _listenTask = null;
                _sendTask = null;
            }
        }

        /// <summary>
        /// ChildProcess.exe にメッセージを送信する（Enqueue して直列送信）
        /// </summary>
        public void SendMessage(string message)
        {
            try
            {
                // Blank messages and messages sent while no child is running are dropped silently;
                // accepted messages are written later by SendLoop in enqueue order.
                if (string.IsNullOrWhiteSpace(message))
                    return;

                if (_childProcess == null || _childProcess.HasExited || _writer == null)
                    return;

                _sendQueue.Enqueue(message);
                _sendSignal.Set();
            }
            catch
            {
                SafeLog("SendMessage failed.");
            }
        }

        private void ClearSendQueue()
        {
            try
            {
                while (_sendQueue.TryDequeue(out _)) { }
            }
            catch { }
        }

        private void SendLoop(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The 200 ms timeout rechecks cancellation even when nothing arrives; after
                    // waking, the inner loop drains the whole queue, because one AutoResetEvent
                    // signal can cover several enqueued messages.
                    _sendSignal.WaitOne(200);
                    while (!ct.IsCancellationRequested && _sendQueue.TryDequeue(out var msg))
                    {
                        try
                        {
                            // A message dequeued while the pipe is closed or broken is discarded;
                            // a failed write is logged and the loop moves on to the next message.
                            if (_pipeToChild != null && _pipeToChild.IsConnected && _pipeToChild.CanWrite && _writer != null)
                            {
                                _writer.WriteLine(msg);
                            }
                        }
                        catch
                        {
                            SafeLog("SendLoop write failed.");
                        }
                    }
                }
            }
            catch
            {
                SafeLog("SendLoop failed.");
            }
        }


        /// <summary>
        /// ChildProcess.exe からの返信（Cancelなど）を監視し、FilePaste に報告する
        /// </summary>
        private async Task ListenToChildAsync(CancellationToken ct, FilePasteDelegate callback, int sessionId)
        {
            // Returns at once if the pipe is missing or unreadable; an anonymous pipe server
            // counts as connected from creation.
            if (_pipeFromChild == null || !_pipeFromChild.IsConnected || !_pipeFromChild.CanRead)
                return;

            try
            {
                // Disposing the reader also disposes _pipeFromChild. A null line means the child
                // closed its end, which ends the loop.
                using (var reader = new StreamReader(_pipeFromChild))
                {
                    while (!ct.IsCancellationRequested && _pipeFromChild.IsConnected)
                    {
                        string line = await reader.ReadLineAsync().ConfigureAwait(false);
                        if (line == null) break;

                        // 1003（キャンセル） → 押されたら FilePaste 側へ通知
                        if (line.Trim() == "1003" && sessionId == _sessionId)
                        {
                            // The callback gets an unmanaged ANSI copy that is freed in finally,
                            // so the pointer is valid only during the call; a callback that throws
                            // is logged and listening continues.
                            IntPtr ptr = Marshal.StringToHGlobalAnsi("1003");
                            try { callback?.Invoke(ptr); }
                            catch (Exception ex) { SafeLog("Cancel callback failed: " + ex); }
                            finally
                            {
                                try { Marshal.FreeHGlobal(ptr); } catch { }
                            }
                        }
                    }
                }
            }
            catch
            {
                SafeLog("ListenToChildAsync failed.");
            }
        }

        private static readonly object LogLock = new object();
        private const int ChildProcessLogKeepDays = 5;
        /// <summary>
        /// Makes log cleanup run once per process; it is set before files are deleted, so a cleanup
        /// that fails is not retried.
        /// </summary>
        private static bool _childProcessLogCleaned;

        /// <summary>
        /// exe の出力が CLR に拾われない環境向け: 同じ行を %APPDATA%\...\solnenex\childprocess_YYYY-MM-dd.log に追記する
        /// </summary>
        private static void SafeLog(string message)
        {
            var line = "[ProcessLauncher] " + message;
            try
            {
                Console.WriteLine(line);
            }
            catch
            {
                // no console or output closed
            }

            try
            {
                // Logs go to a fixed subfolder of the roaming application-data folder;
                // CreateDirectory does nothing when the folder already exists.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "O+Connect", "devicespace", "solnenex");
                Directory.CreateDirectory(dir);
                CleanupOldChildProcessLogs(dir);
                // One file per local day, named childprocess_ plus the date in yyyy-MM-dd form;
                // each line inside adds a timestamp with milliseconds.
                var path = Path.Combine(dir, "childprocess_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                string safeTs = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff");
                var lineToFile = safeTs + " [ProcessLauncher] INFO  - " + message + Environment.NewLine;
                // Appends share the cleanup lock, so log calls from the send loop, the listener
                // and callers do not interleave within the file; any failure is swallowed so
                // logging never disturbs the pipe work.
                lock (LogLock)
                {
                    File.AppendAllText(path, lineToFile);
                }
            }
            catch
            {
                // ignore
            }
        }
        private static void CleanupOldChildProcessLogs(string dir)
        {
            // The unlocked test skips the lock after the first run; the locked test stops a thread
            // that waited on the lock from running cleanup a second time.
            if (_childProcessLogCleaned)
                return;
            lock (LogLock)
            {
                if (_childProcessLogCleaned)
                    return;
                _childProcessLogCleaned = true;
                try
                {
                    // With 5 keep days the threshold is today minus 4: on the 10th, files dated
                    // the 6th onward stay and the 5th or earlier are deleted, keeping five
                    // calendar days including today.
                    var threshold = DateTime.Today.AddDays(-(ChildProcessLogKeepDays - 1));
                    foreach (string path in Directory.EnumerateFiles(dir, "childprocess_*.log*"))
                    {
                        string name = Path.GetFileName(path);
                        if (string.IsNullOrEmpty(name) || !name.StartsWith("childprocess_", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string afterPrefix = name.Substring("childprocess_".Length);
                        int dot = afterPrefix.IndexOf('.');
                        // The date is the text between the prefix and the first dot, so names with
                        // more suffixes after ".log" match too; names whose date part does not
                        // parse exactly are left alone.
                        string datePart = dot > 0 ? afterPrefix.Substring(0, dot) : afterPrefix;
                        if (!DateTime.TryParseExact(datePart, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime fileDate))
                            continue;
                        if (fileDate.Date < threshold)
                        {
                            try { File.Delete(path); } catch { }
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

}
