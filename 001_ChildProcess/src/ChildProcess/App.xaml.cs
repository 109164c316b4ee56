/*
 * Startup handler for the child process: it logs the command-line arguments and a language-test
 * switch, loads the language and base style dictionaries, then builds a window from the arguments
 * the parent passed. With at least seven arguments, argument 0 is a handle, 1 an icon path, 2 to 5
 * the size and position, 6 the window type, and an optional 7 the icon type. For "mainWindow" or
 * "miniWindow" the window is sized, placed inside the screen work area by PlaceWindowInWorkArea,
 * shown, and the handler returns. With an unknown type, too few arguments or a failed
 * construction, control falls through to a ProgressWindow built with null arguments.
 */
using ChildProcess.Models;
using ChildProcess.Windows;
using System;
using System.IO.Pipes;
using System.Windows;
namespace ChildProcess
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Registered before anything else, so the log is flushed on every exit path, including
            // the fallback window.
            this.Exit += (_, __) => ChildProcessLog.Flush();

            // Logging is wrapped in its own try with an empty catch, so a failure in Init or in
            // any log call cannot stop the window from being created below.
            try
            {
                ChildProcessLog.Init(); // -> Log\childprocess_YYYY_MM_DD.log
                ChildProcessLog.Info("ChildProcess", $"arguments.count: {e.Args.Length}");
                if (e.Args != null && e.Args.Length > 0)
                {
                    // 把数组转成字符串格式 “arg1,arg2,arg3,arg4...argn”
                    string combinedArgs = string.Join(",", e.Args);
                    ChildProcessLog.Info("ChildProcess", $"args: {combinedArgs}");
                }

                // The switch read here is only logged. The environment variable is checked first;
                // "1" or a case-insensitive "true" enables it, and any other value leaves it
                // false.
                string langTestEnv = null;
                string langTestSetting = null;
                bool langTestEnabled = false;
                try
                {
                    langTestEnv = Environment.GetEnvironmentVariable("CHILDPROCESS_LANG_TEST");
                    if (!string.IsNullOrWhiteSpace(langTestEnv))
                        langTestEnabled = langTestEnv == "1" || langTestEnv.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                }

                try
                {
                    langTestSetting = System.Configuration.ConfigurationManager.AppSettings["EnableChildProcessLangTest"];
                    // The app setting is consulted only when the environment variable did not
                    // already enable the switch. For example, env "0" with setting "true" still
                    // ends up enabled.
                    if (!langTestEnabled && !string.IsNullOrWhiteSpace(langTestSetting))
                        langTestEnabled = langTestSetting == "1" || langTestSetting.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                }

                // The ?? "" makes an unset source appear as '' in the log instead of an empty gap.
                ChildProcessLog.Info("ChildProcess",
                    $"LangTestSwitch: enabled={langTestEnabled}, env(CHILDPROCESS_LANG_TEST)='{langTestEnv ?? ""}', appSettings(EnableChildProcessLangTest)='{langTestSetting ?? ""}'");
            }
            catch { }

            // 默认开启窗口圆角
            ConstDefine.IsEnabledWindowCorner = true;

            // 先尝试加载语言与基础样式（不依赖窗口创建成功）
            LoadStyleResources();

            // 约定：父进程传入 7 个参数，最后一个用于区分窗口类型
            if (e.Args.Length >= 7)
            {
                string handle = e.Args[0];
                string iconpath = e.Args[1];
                // ParseInt turns unparsable text into 0. A width or height of 0 therefore keeps
                // the size from XAML, and x or y of 0 is used as a real coordinate.
                int width = ParseInt(e.Args[2]);
                int height = ParseInt(e.Args[3]);
                int x = ParseInt(e.Args[4]);
                int y = ParseInt(e.Args[5]);
                string windowType = e.Args[6];
                // 无 iconType 时传 "default"
                string iconType = e.Args.Length >= 8 ? e.Args[7] : "default";

                ChildProcessLog.Info(
                    "ChildProcess",
                    $"winType: {windowType}, iconType: {iconType}, size={width}x{height}, pos=({x},{y})");

                try
                {
                    if (windowType == "mainWindow")
                    {
                        // 主窗口（可移动，无关闭按钮）
                        var w = new ProgressWindow(iconpath, handle, iconType);

                        // Only positive values override the window's own size, so the centring
                        // below uses whichever size is actually in effect.
                        if (width > 0) w.Width = width;
                        if (height > 0) w.Height = height;

                        // For the main window, x and y are the centre of the size it now has. For
                        // example, x=960, y=540 with 400x150 gives left 760, top 465.
                        PlaceWindowInWorkArea(w, x - w.Width / 2.0, y - w.Height / 2.0);

                        w.Show();
                        ChildProcessLog.Info("ChildProcess", $"ProgressWindow.Show done Left={w.Left}, Top={w.Top}, workArea={SystemParameters.WorkArea}");
                        return;
                    }
                    else if (windowType == "miniWindow")
                    {
                        // 小窗口（可关闭、管道通信）
                        var w = new MiniProgressWindow(iconpath, handle, iconType);

                        if (width > 0) w.Width = width;
                        if (height > 0) w.Height = height;

                        // Unlike the main window, x and y are taken as the top-left corner.
                        // preferBottomRight also pulls a slightly overhanging position fully
                        // inside the work area.
                        PlaceWindowInWorkArea(w, x, y, preferBottomRight: true);

                        w.Show();
                        ChildProcessLog.Info("ChildProcess", $"MiniProgressWindow.Show done Left={w.Left}, Top={w.Top}, workArea={SystemParameters.WorkArea}");
                        return;
                    }
                    else
                    {
                        // No return here, so execution leaves the try and reaches the fallback
                        // window at the end.
                        ChildProcessLog.Info("ChildProcess", $"unknown winType={windowType}, fallback ProgressWindow");
                    }
                }
                catch (Exception ex)
                {
                    // 这里不要抛死：至少要记录，避免看起来“直接异常闪退”
                    ChildProcessLog.Info("ChildProcess", $"create window failed: {ex}");
                }
            }

            // 兜底：参数不足或创建失败
            new ProgressWindow(null, null, null).Show();
            ChildProcessLog.Info("ChildProcess", "fallback ProgressWindow.Show done");
        }


        /// <summary>
        /// Uses the window's Width and Height, or 360x102 when they are unset. An unset Width is
        /// NaN, and NaN &gt; 0 is false. A position counts as outside only when it overhangs the
        /// work area by more than 8 px on some side. In that case the window goes to the
        /// bottom-right corner with 30 px right and 70 px bottom margins, never past the left or
        /// top edge. For example, work area 0,0 to 1920x1040 with 360x102 gives left 1530, top 868.
        /// </summary>
        static void PlaceWindowInWorkArea(Window window, double requestedLeft, double requestedTop, bool preferBottomRight = false)
        {
            Rect workArea = SystemParameters.WorkArea;
            double width = window.Width > 0 ? window.Width : 360;
            double height = window.Height > 0 ? window.Height : 102;

            double left = requestedLeft;
            double top = requestedTop;

            bool outsideWorkArea = left < workArea.Left - 8 ||
                                   top < workArea.Top - 8 ||
                                   left + width > workArea.Right + 8 ||
                                   top + height > workArea.Bottom + 8;

            if (outsideWorkArea)
            {
                left = Math.Max(workArea.Left, workArea.Right - width - 30);
                top = Math.Max(workArea.Top, workArea.Bottom - height - 70);
                ChildProcessLog.Info("ChildProcess", $"PlaceWindowInWorkArea clamp requested=({requestedLeft},{requestedTop}) -> ({left},{top}), work={workArea}");
            }
            else if (preferBottomRight)
            {
                // Reached only when the overhang is within the 8 px tolerance, so this clamp
                // removes at most that much. For example, left -5 becomes 0.
                left = Math.Min(Math.Max(left, workArea.Left), Math.Max(workArea.Left, workArea.Right - width));
                top = Math.Min(Math.Max(top, workArea.Top), Math.Max(workArea.Top, workArea.Bottom - height));
            }

            window.Left = left;
            window.Top = top;
        }
        static int ParseInt(string v)
        {
            // The result of TryParse is ignored because a failed parse already sets r to 0.
            int.TryParse(v, out int r);
            return r;
        }
        /// <summary>
        /// Clearing first drops any dictionaries merged before this call. The language dictionary
        /// is added before SystemStyles, so on a duplicate key the later SystemStyles entry wins.
        /// If the language file fails to load, SystemStyles is not added either.
        /// </summary>
        private void LoadStyleResources()
        {
            try
            {
                this.Resources.MergedDictionaries.Clear();
                // 日/韩(ja-JP/ko-KR)复用中文资源集
                this.Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(new Uri("/ChildProcess;component/Source/Styles/" + Commonlib.SystemInfoes.GetCurrentLanguageForPic() + ".xaml", UriKind.Relative)));
                this.Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(new Uri("/ChildProcess;component/Source/Styles/SystemStyles.xaml", UriKind.Relative)));
            }
            catch
            {
                // 忽略：资源不可用时不应影响窗口启动
            }
        }
    }
}
