/*
 * Progress window driven by a parent process over anonymous pipes. The constructor takes pipe
 * handles from command-line arguments 1 and 2 and an optional size and position from 3 to 6. It
 * then starts ReadLoop on a background thread to read lines from the parent. "1001" shows 100% and
 * shuts the application down, "1002" shuts it down at once, and a number updates ProgressValue,
 * which raises PropertyChanged for the binding. The cancel and close buttons send "1003" to the
 * parent before shutting down.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
namespace ChildProcess
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // 管道（与父进程通信）
        private AnonymousPipeClientStream _pipeToParent = null;
        private string _pipeFromParentHandle;

        // 进度条属性 进度 绑定给 ProgressBar 显示
        private double _progressValue = 0;
        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public MainWindow()
        {
            InitializeComponent();
            // Binding to the window itself lets XAML bind directly to ProgressValue.
            this.DataContext = this;

            // GetCommandLineArgs includes the executable path at index 0, so index 1 is the first
            // argument the parent passed.
            string[] args = Environment.GetCommandLineArgs();
            // 父进程传了2个参数 args[1] = 管道对应父进程句柄
            if (args.Length >= 3)
            {
                _pipeFromParentHandle = args[1];
                string clientHandle = args[2];
                _pipeToParent = new AnonymousPipeClientStream(PipeDirection.Out, clientHandle);
            }
            // 父进程额外传 Width / Height
            if (args.Length >= 7)
            {
                // Each value is parsed separately with the current culture; one that fails to
                // parse keeps its XAML value.
                if (double.TryParse(args[3], out double width))
                {
                    this.Width = width;
                }

                if (double.TryParse(args[4], out double height))
                {
                    this.Height = height;
                }

                if (double.TryParse(args[5], out double x))
                {
                    this.Left = x;
                }

                if (double.TryParse(args[6], out double y))
                {
                    this.Top = y;
                }
            }
            // 订阅父进程下发的进度（1001/1002/0~100）
            if (!string.IsNullOrWhiteSpace(_pipeFromParentHandle))
            {
                // A background thread, because ReadLine blocks; IsBackground keeps the thread from
                // holding the process open after shutdown.
                var t = new Thread(ReadLoop) { IsBackground = true };
                t.Start();
            }
        }
        // ① 界面右上角 X 按钮
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // 关掉主窗口，发送：1003
            SendToParent("1003");
            // The message is sent before shutdown, while the outbound pipe is still open.
            Application.Current.Shutdown();
        }
        // ② 底部 Close 按钮
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // 底部 Close 直接触发同逻辑
            Cancel_Click(sender, e);
        }
        // 父进程->子进程数据接收并更新进度（例如：1001完成 1002关闭 0~100进度="60"/0.6）
        private void ReadLoop()
        {
            try
            {
                using (var inPipe = new AnonymousPipeClientStream(PipeDirection.In, _pipeFromParentHandle))
                using (var reader = new StreamReader(inPipe))
                {
                    string msg;
                    // ReadLine returns null once the parent closes its end, which ends the loop
                    // without shutting the window down.
                    while ((msg = reader.ReadLine()) != null)
                    {
                        msg = msg.Trim();
                        // 完成（1001）
                        if (msg == "1001")
                        {
                            this.Dispatcher.Invoke(() => ProgressValue = 100);
                            // The short pause gives the 100% value a chance to render before the
                            // application closes.
                            Thread.Sleep(200);
                            // 任务已完成，关闭窗口
                            this.Dispatcher.Invoke(() => Application.Current.Shutdown());
                            return;
                        }
                        if (msg == "1002")
                        {
                            this.Dispatcher.Invoke(() => Application.Current.Shutdown());
                            return;
                        }

                        // 进度（0~1 或 0~100）
                        if (double.TryParse(msg, NumberStyles.Float, CultureInfo.InvariantCulture, out double p))
                        {
                            // Values up to 1 are read as fractions and larger ones as percentages,
                            // with invariant culture so the decimal point is '.'. For example,
                            // "0.6" and "60" both give 60, "1" gives 100, "150" is capped at 100,
                            // and "-3" becomes 0.
                            if (p < 0) p = 0;
                            // 如果父进程发的是 0..1，则转成百分比
                            double progress = (p <= 1.0) ? (p * 100.0) : p;
                            // Any value below the current progress is skipped afterwards, so the
                            // bar never moves backwards.
                            if (progress > 100) progress = 100;

                            // 防止进度回退
                            if (progress < ProgressValue) continue;

                            // 更新main窗口进度
                            this.Dispatcher.Invoke(() => ProgressValue = progress);
                        }
                    }
                }
            }
            catch
            {
                // 父进程异常退出或管道断开，以避免闪退异常
            }
        }
        private void SendToParent(string msg)
        {
            try
            {
                // Writing is attempted only when a pipe was created from the arguments and is
                // still connected and writable; otherwise the message is dropped silently.
                if (_pipeToParent != null && _pipeToParent.IsConnected && _pipeToParent.CanWrite)
                {
                    using (var sw = new StreamWriter(_pipeToParent) { AutoFlush = true })
                    {
                        sw.WriteLine(msg);
                    }
                }
            }
            catch
            {
                // 父进程如果已经退出，这里可能 IOException，忽略避免子进程闪退
            }
        }
    }
}
