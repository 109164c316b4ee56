/*
 * Sets up the WPF installer application on startup. It first loads a language-specific style
 * dictionary and the shared system styles from the ValteLin assembly. It then picks a run mode
 * from the first command-line argument and sets ConstDefine flags before the window that reads
 * them is created. IsValidPath screens the install directory given to quiet mode.
 */
using Microsoft.Win32;
using ValteLin;
using SetUp.Windows;
using System;
using System.IO;
using System.Windows;

namespace SetUp
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {

        public static string ExeNameInter = "";
        public static string NewExeNameInter = "";
        /// <summary>
        /// 构造函数.
        /// </summary>
        public App()
        {
            // Hooking Startup here makes App_Startup run once the application starts, with the
            // command-line arguments in StartupEventArgs.
            Startup += this.App_Startup;

        }

        /// <summary>
        /// app.xaml sets nothing, so the markup compiler writes no InitializeComponent; ManagedEntry calls this one.
        /// </summary>
        public void InitializeComponent()
        {
        }


        /// <summary>
        /// App启动时的操作.
        /// </summary>
        /// <param name="sender">对象本身.</param>
        /// <param name="e">参数.</param>
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // This is set before any window is constructed, so every window built below sees it.
            ConstDefine.IsEnabledWindowCorner = true;
            try
            {
                // The language dictionary is added before SystemStyles, so on a duplicate key the
                // later SystemStyles entry wins.
                Current.Resources.MergedDictionaries.Clear();
                ResourceDictionary res = (ResourceDictionary)LoadComponent(new Uri("/ValteLin;component/Source/Styles/" + Commonlib.SystemInfoes.GetCurrentLanguageForPic() + ".xaml", UriKind.Relative));
                this.Resources.MergedDictionaries.Add(res);

                res = (ResourceDictionary)LoadComponent(new Uri("/ValteLin;component/Source/Styles/SystemStyles.xaml", UriKind.Relative));
                this.Resources.MergedDictionaries.Add(res);
                // InitLang runs only if both loads above succeed. Any load failure is swallowed by
                // the empty catch, and the app then continues without those styles.
                Commonlib.SystemInfoes.InitLang();
            }
            catch (Exception)
            {
            }
            try
            {
                // With no arguments, or an unrecognised first argument, the normal MainWindow
                // opens with an empty save path.
                if (e.Args != null && e.Args.Length > 0)
                {
                    // The comparison ignores case, so "/s" also matches. This mode calls
                    // DoInstallStart on a MainControl that is never shown.
                    if ("/S".Equals(e.Args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        ConstDefine.IsUpdate = true;
                        var mainWindow = new MainControl();
                        mainWindow.DoInstallStart();
                    }
                    else if ("/lan".Equals(e.Args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        // LanguageWindow is shown before the optional second argument overwrites
                        // CurrentLanguageName.
                        new LanguageWindow().Show();
                        if (e.Args.Length > 1)
                        {
                            Commonlib.SystemInfoes.CurrentLanguageName = e.Args[1];
                        }
                        var mainWindow = new MainWindow("");
                        mainWindow.Show();
                    }
                    else if ("/update".Equals(e.Args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        string savePath = "";
                        if (e.Args.Length > 1)
                        {
                            // The update save path is passed through as given, without the
                            // IsValidPath check used in quiet mode.
                            savePath = e.Args[1];
                        }
                        ConstDefine.IsUpdate = true;
                        var mainWindow = new MainWindow(savePath);
                        mainWindow.Show();
                        mainWindow.DoInstallStart();
                    }
                    else if ("/quiet".Equals(e.Args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        string savePath = "";
                        if (e.Args.Length > 1)
                        {
                            // Any trimmed value other than "0" enables AllowDcs. For example, "1"
                            // or "yes" gives true and " 0 " gives false.
                            ConstDefine.AllowDcs = e.Args[1].Trim() != "0";
                        }
                        if (e.Args.Length > 2)
                        {
                            var spath = e.Args[2].Trim();
                            // An invalid path falls back to the empty savePath rather than
                            // failing.
                            if (IsValidPath(spath))
                            {
                                savePath = spath;
                            }
                        }
                        ConstDefine.IsQuiet = true;
                        var mainWindow = new MainWindow(savePath);
                        // Quiet mode never calls Show, so the install starts with no visible
                        // window.
                        mainWindow.DoInstallStart();
                    }
                    else
                    {
                        var mainWindow = new MainWindow("");
                        mainWindow.Show();
                    }
                }
                else
                {
                    var mainWindow = new MainWindow("");
                    mainWindow.Show();
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown while choosing or starting a mode is logged, and the
                // process exits with code -4.
                LogHelper.WriteLog(ex.ToString());
                Environment.Exit(-4);
            }


        }

        /// <summary>
        /// 检查输入的目录是否合法（仅检查字符合法性，不检查是否存在）
        /// </summary>
        /// <param name="path">目录路径</param>
        /// <returns>true=合法，false=非法</returns>
        public static bool IsValidPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // GetFullPath throws on a malformed path, and the catch turns that into false. The
            // IndexOfAny test also rejects characters that GetFullPath lets through.
            try
            {
                // Path.GetFullPath 会验证路径格式合法性（不检查存在性）
                Path.GetFullPath(path);

                // 额外检查：路径中不能包含非法字符（如 < > " |）
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    return false;

                return true;
            }
            catch
            {
                // 如果路径有非法字符或格式错误，会抛出异常
                return false;
            }
        }
    }
}
