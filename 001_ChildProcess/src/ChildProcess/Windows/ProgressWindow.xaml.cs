/*
 * A child-process window that shows a progress bar driven by its parent process over anonymous
 * pipes, and lets the user cancel. The constructor fills the texts, opens the outgoing pipe and
 * starts a background thread that reads incoming lines. Each line goes to HandleParentMessage,
 * which turns it into a progress value or a shutdown and passes UI changes through
 * Dispatcher.Invoke. Cancel writes 1003 to the parent before shutting down, while the close button
 * shuts down without writing anything.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using ChildProcess.Models;

namespace ChildProcess.Windows
{
    /// <summary>
    /// 子进程进度条窗口类（单进程架构）
    /// 
    /// 功能：
    /// 1. 显示进度条
    /// 2. 支持多语言
    /// 
    /// 通信机制：
    /// - 读取父进程发送的消息（进度值、1001 完成 / 1002 失败消息）
    /// - 发送用户取消指令（1003）给父进程
    /// </summary>
    [SetCornerForWindow("bdRoot", "8", IsEnabledCorner = true, IsIgnoreGlobalEnable = true)]
    public partial class ProgressWindow : BaseWindow
    {
        /// <summary>
        /// Each assignment raises a change notification, even for an unchanged value; pipe-thread
        /// writes go through Dispatcher.Invoke.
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
        /// Stays null when the handle is blank or the connection throws, which SendMessage checks
        /// for.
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
        public ProgressWindow(string pipeOutHandle, string pipeInHandle, string iconType = null)
        {
            fileIconType = iconType;
            InitializeComponent();
            InitView();
            // The event may fire on any thread, so Dispatcher.Invoke moves ChangeLanguage onto the
            // UI thread.
            Commonlib.SystemInfoes.LanguageChanged += () => this.Dispatcher.Invoke(ChangeLanguage);
            btnLangTest.Visibility = IsLangTestEnabled ? Visibility.Visible : Visibility.Collapsed;
            // With a blank handle there is no outgoing pipe, and a cancel is only logged.
            if (!string.IsNullOrWhiteSpace(pipeOutHandle))
            {
                try
                {
                    // 子端作为 Out 客户端，向父进程写入取消等指令
                    pipeOut = new AnonymousPipeClientStream(PipeDirection.Out, pipeOutHandle);
                }
                catch (Exception ex)
                {
                    ChildProcessLog.Info(nameof(ProgressWindow), "pipeOut connect failed: " + ex.Message);
                }
            }

            // A background thread keeps the blocking ReadLine loop off the UI thread and does not
            // hold the process open at exit.
            if (!string.IsNullOrWhiteSpace(pipeInHandle))
            {
                try
                {
                    // pipeIn：父为 out 写者、子需 In 读者——子端 Client + PipeDirection.In
                    new Thread(() => ReadFromPipe(pipeInHandle)) { IsBackground = true }.Start();
                }
                catch (Exception ex)
                {
                    ChildProcessLog.Info(nameof(ProgressWindow), "pipeIn start failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 初始化界面语言
        /// </summary>
        public override void InitView()
        {
            // 设置文件图标
            fileIcon.Source = FileIconResolver.GetIconSource(fileIconType);
            // 设置提示文本
            tip_desc.Text = Commonlib.LANBETECMethod.GetLanguageText("TIP_COPYING");
            btn_cancel.Text = Commonlib.LANBETECMethod.GetLanguageText("UTILS_CONCEL");
            ApplyTallScriptTextLayout(tip_desc, btn_cancel);
        }

        /// <summary>
        /// 窗口内容呈现后重置进度
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            // Starts the bar from zero once the content has first been drawn.
            CurrentValue = 0;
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
            ChildProcessLog.Info(nameof(ProgressWindow), "cancel clicked");
            // SendMessage swallows its own errors, so the shutdown still happens when the pipe is
            // unavailable.
            SendMessage("1003");  // 发送取消指令
            ChildProcessLog.Flush();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// 关闭按钮点击处理
        /// </summary>
        void Close_Click(object sender, RoutedEventArgs e)
        {
            // No 1003 is sent here, so the parent gets no cancel command through the pipe.
            ChildProcessLog.Info(nameof(ProgressWindow), "close clicked");
            ChildProcessLog.Flush();
            Application.Current.Shutdown();
        }

        async void LangTestButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button stop overlapping tests. The finally block
            // re-enables them even after an exception, which is logged and not rethrown from this
            // async void handler.
            if (_isRunningLangTest)
            {
                return;
            }

            _isRunningLangTest = true;
            btnLangTest.IsEnabled = false;

            try
            {
                await RunLanguageTestCycleAndCaptureAsync(bdRoot, nameof(ProgressWindow));
            }
            catch (Exception ex)
            {
                ChildProcessLog.Info(nameof(ProgressWindow), "LangTestButton_Click error: " + ex);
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
                // The loop ends when ReadLine returns null, that is, when the parent closes its
                // write end; the pipe and reader are then disposed.
                using (AnonymousPipeClientStream pipeClient = new AnonymousPipeClientStream(PipeDirection.In, pipeInHandle))
                using (StreamReader sr = new StreamReader(pipeClient))
                {
                    ChildProcessLog.Info(nameof(ProgressWindow), "Reading from pipe...");
                    string temp;
                    while ((temp = sr.ReadLine()) != null)
                    {
                        HandleParentMessage(temp.Trim());
                    }
                    ChildProcessLog.Info(nameof(ProgressWindow), "End of stream.");
                }
            }
            catch (Exception ex)
            {
                // A bad handle or a broken pipe only stops reading; the window stays open.
                ChildProcessLog.Info(nameof(ProgressWindow), "Error reading from pipe: " + ex.Message);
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
                ChildProcessLog.Info(nameof(ProgressWindow), "received 1001, task complete");
                // Shows 100, then pauses the reader thread 200 ms before shutting down.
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
                // A failure shuts down without changing the progress value.
                ChildProcessLog.Info(nameof(ProgressWindow), "received 1002, task failed");
                ChildProcessLog.Flush();
                this.Dispatcher.Invoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                }));
                return;
            }

            // 进度值
            double val;
            // Parsing is culture-invariant, so "0.5" reads the same everywhere; lines that are not
            // numbers are ignored.
            if (double.TryParse(message, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
            {
                if (val < 0)
                {
                    val = 0;
                }

                // Values below 1 count as fractions and others as percentages. For example,
                // 0.42 becomes 42, 42 stays 42 and 250 is capped at 100. Exactly 1 is one percent.
                double normalized = val < 1 ? val * 100 : val;
                if (normalized > 100)
                {
                    normalized = 100;
                }

                // Progress only moves forward. At 55, a later "20" or "0.2" (also 20) is
                // discarded.
                if (normalized < CurrentValue)
                {
                    return;
                }

                ChildProcessLog.TryLogProgress(nameof(ProgressWindow), normalized, ref lastLoggedProgressMilestone);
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
                // Writes only when the pipe exists, is connected and can be written to.
                if (pipeOut != null && pipeOut.IsConnected && pipeOut.CanWrite)
                {
                    ChildProcessLog.Info(nameof(ProgressWindow), "child send: " + message);
                    // The writer is not disposed, since disposing it would also close pipeOut.
                    StreamWriter sw = new StreamWriter(pipeOut) { AutoFlush = true };
                    // One line per message, matching the line-based reading used for incoming
                    // messages.
                    sw.WriteLine(message);
                    sw.Flush();
                }
                else
                {
                    ChildProcessLog.Info(nameof(ProgressWindow), "pipeServer fail in process");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the cancel path continues to shut down.
                ChildProcessLog.Info(nameof(ProgressWindow), ex.ToString());
            }
        }
    }
}
