/*
 * A child-process window that shows a compact progress bar driven by its parent process over
 * anonymous pipes, and lets the user cancel. The constructor fills the texts, crops the logo,
 * opens the outgoing pipe and starts a background thread that reads incoming lines. Each line goes
 * to HandleParentMessage, which turns it into a progress value or a shutdown, and passes every UI
 * change through Dispatcher.Invoke. Cancel writes 1003 to the parent before shutting down, while
 * the close button shuts down without writing anything. The window height is re-measured so that
 * wrapped tip text fits, and it never drops below 102.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using ChildProcess.Models;

namespace ChildProcess.Windows
{
    /// <summary>
    /// 子进程小进度条窗口类（单进程架构）
    /// 
    /// 功能：
    /// 1. 显示小窗口的进度条
    /// 2. 支持多语言
    /// 
    /// 通信机制：
    /// - 读取父进程发送的消息（进度值、1001 完成 / 1002 失败消息）
    /// - 发送用户取消指令（1003）给父进程
    /// </summary>
    [SetCornerForWindow("bdRoot", "8", IsEnabledCorner = true, IsIgnoreGlobalEnable = true)]
    public partial class MiniProgressWindow : BaseWindow
    {
        /// <summary>窗口默认（最小）高度</summary>
        const double DefaultWindowHeight = 102;

        /// <summary>
        /// Each assignment raises a change notification, even when the value is the same; the pipe
        /// thread writes it only through Dispatcher.Invoke.
        /// </summary>
        public double CurrentValue
        {
            get { return currentValue; }
            set
            {
                currentValue = value;
                NotifyPropertyChanged("CurrentValue");
            }
        }

        double currentValue;
        /// <summary>
        /// Stays null when the handle is blank or the connection throws; SendMessage checks for
        /// null before writing.
        /// </summary>
        readonly AnonymousPipeClientStream pipeOut;
        readonly string fileIconType;
        /// <summary>语言测试是否正在进行，防止重复触发。</summary>
        bool _isRunningLangTest;

        /// <summary>上次写入日志的进度里程碑</summary>
        int lastLoggedProgressMilestone = -1;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="pipeOutHandle">子向父（取消等）管道句柄</param>
        /// <param name="pipeInHandle">父向子进度管道句柄</param>
        /// <param name="iconType">文件图标类型</param>
        public MiniProgressWindow(string pipeOutHandle, string pipeInHandle, string iconType = null)
        {
            fileIconType = iconType;
            InitializeComponent();
            InitView();
            // Dispatcher.Invoke runs ChangeLanguage on the UI thread, whatever thread raises
            // LanguageChanged.
            Commonlib.SystemInfoes.LanguageChanged += () => this.Dispatcher.Invoke(ChangeLanguage);
            TryCropLogo();
            btnLangTest.Visibility = IsLangTestEnabled ? Visibility.Visible : Visibility.Collapsed;
            // 加载后按内容测量结果扩高窗口
            Loaded += (_, __) => AdjustWindowHeightToContent();
            
            // With a blank handle no outgoing pipe exists, so a cancel is only logged and the
            // parent is not told.
            if (!string.IsNullOrWhiteSpace(pipeOutHandle))
            {
                try
                {
                    // 小进度：父端是读者（AnonymousPipeServerStream(In,...)），子端必须是 Out 客户端
                    pipeOut = new AnonymousPipeClientStream(PipeDirection.Out, pipeOutHandle);
                }
                catch (Exception ex)
                {
                    ChildProcessLog.Info(nameof(MiniProgressWindow), "pipeOut connect failed: " + ex.Message);
                }
            }

            // The reader runs on its own thread because ReadLine blocks until the parent writes.
            // IsBackground lets the process exit without waiting for that thread.
            if (!string.IsNullOrWhiteSpace(pipeInHandle))
            {
                try
                {
                    // pipeIn：父为 out 写者、子需 In 读者——子端 Client + PipeDirection.In
                    new Thread(() => ReadFromPipe(pipeInHandle)) { IsBackground = true }.Start();
                }
                catch (Exception ex)
                {
                    ChildProcessLog.Info(nameof(MiniProgressWindow), "pipeIn start failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 裁剪 Logo 图框四周，去掉图片自带的内边距，只保留中心图标本身。
        /// </summary>
        void TryCropLogo()
        {
            try
            {
                // OnLoad caching decodes the image inside EndInit, so PixelWidth and PixelHeight
                // can be read straight afterwards.
                var uri = new Uri("pack://application:,,,/Source/imgs/logo.png", UriKind.Absolute);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = uri;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                int width = bitmap.PixelWidth;
                int height = bitmap.PixelHeight;
                if (width <= 0 || height <= 0)
                {
                    return;
                }

                // Trims 8% from each side, at least one pixel. For a 100×60 image, cropX is 8 and
                // cropY is round(4.8) = 5, which leaves an 84×50 centre.
                int cropX = Math.Max(1, (int)Math.Round(width * 0.08));
                int cropY = Math.Max(1, (int)Math.Round(height * 0.08));
                int cropWidth = Math.Max(1, width - cropX * 2);
                int cropHeight = Math.Max(1, height - cropY * 2);
                // Very small images keep the original. For a width of 2, cropX is 1 and cropWidth
                // is max(1, 0) = 1, so the method returns.
                if (cropWidth <= 1 || cropHeight <= 1)
                {
                    return;
                }

                var cropped = new CroppedBitmap(bitmap, new Int32Rect(cropX, cropY, cropWidth, cropHeight));
                cropped.Freeze();
                imgLogo.Source = cropped;
            }
            catch
            {
                // Logo 裁剪失败时保留原图，避免影响主流程。
            }
        }

        /// <summary>
        /// 初始化界面语言
        /// </summary>
        public override void InitView()
        {
            // 设置文件图标
            fileIcon.Source = FileIconResolver.GetIconSource(fileIconType);
            // 设置程序名称
            exe_name.Text = Commonlib.LANBETECMethod.GetLanguageText("UTILS_NAME");
            // 设置提示文本
            tip_desc.Text = Commonlib.LANBETECMethod.GetLanguageText("TIP_COPYING");
            btn_cancel.Text = Commonlib.LANBETECMethod.GetLanguageText("UTILS_CONCEL");
            // At this point in the constructor the window has not been laid out yet, so this pass
            // may use the fallback width. The Loaded handler and OnContentRendered measure again.
            ApplyTallScriptTextLayout(tip_desc, btn_cancel);
            AdjustWindowHeightToContent();
        }

        /// <summary>
        /// 按提示文本实际换行测量结果扩高窗口。
        /// </summary>
        void AdjustWindowHeightToContent()
        {
            // Returns without changing Height when either named element is missing.
            if (tip_desc == null || bdRoot == null)
            {
                return;
            }

            tip_desc.TextWrapping = TextWrapping.Wrap;
            // Forces a layout pass so that ActualWidth reflects the wrapping that was just
            // switched on.
            UpdateLayout();

            double availW = tip_desc.ActualWidth;
            if (availW < 1)
            {
                // Without a measured text width, the width is estimated as Width minus fixed
                // margins totalling 110 and the cancel button width (60 if that is unmeasured),
                // with a floor of 80. For example, a Width of 400 with an unmeasured button gives
                // 400 − 110 − 60 = 230.
                double cw = btnCancel != null && btnCancel.ActualWidth > 0 ? btnCancel.ActualWidth : 60;
                availW = Math.Max(80, Width - 6 - 6 - 14 - 8 - 48 - 10 - 12 - 6 - cw);
            }

            // Measuring with unlimited height makes DesiredSize include every wrapped line. A
            // desired height of 117.3 becomes 118; anything below 102 keeps the default.
            tip_desc.Measure(new System.Windows.Size(availW, double.PositiveInfinity));
            bdRoot.Measure(new System.Windows.Size(Width, double.PositiveInfinity));
            double needed = Math.Ceiling(bdRoot.DesiredSize.Height);
            Height = Math.Max(DefaultWindowHeight, needed);
        }

        /// <summary>
        /// 窗口内容呈现后重置进度并调整高度
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            // Resets the bar once content is drawn and measures again, now that real widths exist.
            CurrentValue = 0;
            AdjustWindowHeightToContent();
        }

        /// <summary>
        /// 取消按钮点击处理
        /// 
        /// 功能：
        /// 1. 发送取消指令（1003）到父进程
        /// 2. 关闭窗口
        /// </summary>
        void Button_Click(object sender, RoutedEventArgs e)
        {
            ChildProcessLog.Info(nameof(MiniProgressWindow), "cancel clicked");
            // SendMessage catches its own errors, so the shutdown below still runs when the pipe
            // is missing or broken.
            SendMessage("1003");  // 发送取消指令
            ChildProcessLog.Flush();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// 关闭按钮点击处理
        /// </summary>
        void Image_MouseLeftButtonUpClose(object sender, RoutedEventArgs e)
        {
            // Unlike cancel, this sends no 1003, so the parent gets no cancel command through the
            // pipe.
            ChildProcessLog.Info(nameof(MiniProgressWindow), "close clicked");
            ChildProcessLog.Flush();
            Application.Current.Shutdown();
        }

        async void LangTestButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button block a second test from starting while one is
            // running. The finally block restores both even if the test throws, and exceptions are
            // logged instead of escaping this async void handler.
            if (_isRunningLangTest)
            {
                return;
            }

            _isRunningLangTest = true;
            btnLangTest.IsEnabled = false;

            try
            {
                await RunLanguageTestCycleAndCaptureAsync(bdRoot, nameof(MiniProgressWindow));
            }
            catch (Exception ex)
            {
                ChildProcessLog.Info(nameof(MiniProgressWindow), "LangTestButton_Click error: " + ex);
            }
            finally
            {
                btnLangTest.IsEnabled = true;
                _isRunningLangTest = false;
            }
        }

        /// <summary>
        /// 从管道读取父进程消息（子进程端使用）
        /// 
        /// 功能：
        /// 1. 连接到父进程的管道
        /// 2. 读取进度值、1001、1002等消息
        /// 3. 更新UI进度条或关闭进程
        /// </summary>
        /// <param name="pipeInHandle">管道句柄</param>
        private void ReadFromPipe(string pipeInHandle)
        {
            try
            {
                // ReadLine returns null once the parent closes its write end, which ends the loop.
                // The using blocks then dispose the reader and the pipe.
                using (AnonymousPipeClientStream pipeClient = new AnonymousPipeClientStream(PipeDirection.In, pipeInHandle))
                using (StreamReader sr = new StreamReader(pipeClient))
                {
                    ChildProcessLog.Info(nameof(MiniProgressWindow), "Reading from pipe...");
                    string temp;
                    while ((temp = sr.ReadLine()) != null)
                    {
                        // Trimming removes surrounding whitespace, such as a stray carriage
                        // return, so "1001\r" still matches the exact string comparisons.
                        HandleParentMessage(temp.Trim());
                    }
                    ChildProcessLog.Info(nameof(MiniProgressWindow), "End of stream.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an invalid handle, only stops reading and is logged; the
                // window stays open.
                ChildProcessLog.Info(nameof(MiniProgressWindow), "Error reading from pipe: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理父进程消息
        /// </summary>
        /// <param name="message">父进程发送的消息（进度值 / 1001 完成 / 1002 失败）</param>
        private void HandleParentMessage(string message)
        {
            // 任务完成消息
            if (message == "1001")
            {
                ChildProcessLog.Info(nameof(MiniProgressWindow), "received 1001, task complete");
                // The reader thread pauses 200 ms between setting the bar to 100 and shutting
                // down.
                this.Dispatcher.Invoke(() => CurrentValue = 100);
                Thread.Sleep(200);
                ChildProcessLog.Flush();
                this.Dispatcher.Invoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                }));
                return;
            }

            // 任务失败消息
            if (message == "1002")
            {
                // A failure shuts down without touching the progress value.
                ChildProcessLog.Info(nameof(MiniProgressWindow), "received 1002, task failed");
                ChildProcessLog.Flush();
                this.Dispatcher.Invoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                }));
                return;
            }

            // 进度值
            double val;
            // The invariant culture makes "0.5" parse the same under any system locale. Lines that
            // are not numbers, including blank ones, are ignored.
            if (double.TryParse(message, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
            {
                // Negative input is clamped to zero.
                if (val < 0)
                {
                    val = 0;
                }

                // Values below 1 are read as fractions and others as percentages. For
                // example, 0.42 becomes 42, 42 stays 42 and 250 is capped at 100. Exactly 1
                // is one percent.
                double normalized = val < 1 ? val * 100 : val;
                if (normalized > 100)
                {
                    normalized = 100;
                }

                // Progress never moves backward. At 40, a later "30" or "0.3" (also 30) is
                // dropped.
                if (normalized < CurrentValue)
                {
                    return;
                }

                // The milestone field is passed by ref, so TryLogProgress can update it between
                // calls.
                ChildProcessLog.TryLogProgress(nameof(MiniProgressWindow), normalized, ref lastLoggedProgressMilestone);
                this.Dispatcher.Invoke(() => CurrentValue = normalized);
            }
        }

        /// <summary>
        /// 发送消息到父进程（子进程端 -> 父进程）
        /// 
        /// 功能：
        /// 通过管道发送用户操作指令（如取消）给父进程
        /// </summary>
        /// <param name="message">消息内容（通常为"1003"）</param>
        void SendMessage(string message)
        {
            try
            {
                // Writes only when the pipe exists and is connected and writable; otherwise the
                // attempt is only logged.
                if (pipeOut != null && pipeOut.IsConnected && pipeOut.CanWrite)
                {
                    ChildProcessLog.Info(nameof(MiniProgressWindow), "child send: " + message);
                    // The writer is left undisposed, because disposing it would also close
                    // pipeOut.
                    StreamWriter sw = new StreamWriter(pipeOut) { AutoFlush = true };
                    // Each message goes out as one line, the same line-based format the reader
                    // expects for incoming messages.
                    sw.WriteLine(message);
                    sw.Flush();
                }
                else
                {
                    ChildProcessLog.Info(nameof(MiniProgressWindow), "pipeServer fail in process");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with full exception text and not rethrown, so the caller
                // continues to shut down.
                ChildProcessLog.Info(nameof(MiniProgressWindow), ex.ToString());
            }
        }
    }
}
