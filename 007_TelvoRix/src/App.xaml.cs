/*
 * Starts the uninstaller by loading the language and system style dictionaries and reading the
 * install location from the uninstall registry key, then takes one of two paths. When it is
 * launched from outside the TEMP folder, it copies Uninstall.exe and the Source folder into
 * %TEMP%\<ExeName>, starts that copy elevated with the install path placed before the original
 * arguments, and shuts down. When it is launched from inside TEMP, it stores the first argument as
 * the path to delete. With no arguments, it uses a named mutex so that only one instance runs.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Uninstall;

namespace TelvoRix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 单实例
        /// </summary>
        private static System.Threading.Mutex mutex = new System.Threading.Mutex(true, "{84B3C488-FF9F-44AC-801F-C28FD27C4F26}");

        public App()
        {
            // Subscribing in the constructor means App_Startup receives the command-line arguments
            // before any window opens.
            Startup += App_Startup;
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            ConstDefine.IsEnabledWindowCorner = true;
            // Clearing first leaves only the two dictionaries added below: language strings first,
            // shared styles second. In WPF the later merged dictionary wins when both define the
            // same key.
            Application.Current.Resources.MergedDictionaries.Clear();
            ResourceDictionary langRd = (ResourceDictionary)LoadComponent(new Uri("/Uninstall;component/Source/Styles/" + Commonlib.SystemInfoes.GetCurrentLanguageForPic() + ".xaml", UriKind.Relative));
            this.Resources.MergedDictionaries.Add(langRd);
            langRd = (ResourceDictionary)LoadComponent(new Uri("/Uninstall;component/Source/Styles/SystemStyles.xaml", UriKind.Relative));
            this.Resources.MergedDictionaries.Add(langRd);
            //选择语言文件 lan 语言名字
            if (e.Args != null && e.Args.Length > 2)
            {
                // "/lan" is checked at index 1 because a relaunched copy receives the install path
                // as argument 0, followed by the original arguments. For example, an original
                // "/lan de-DE" arrives as "<path> /lan de-DE", so index 2 holds the language name.
                if ("/lan".Equals(e.Args[1], StringComparison.InvariantCultureIgnoreCase))
                {
                    if (e.Args.Length > 2)
                    {
                        Commonlib.SystemInfoes.CurrentLanguageName = e.Args[2];
                    }
                    var window = new SetUp.LanguageWindow();
                    window.Show();
                }
            }
            string strLocalPath = "";
            try
            {
                Register register = new Register();
                register.SubKey = ConstDefine.UninstallKey;
                register.Domain = RegDomain.LocalMachine;
                // The null-conditional leaves strLocalPath null when the value is absent, and any
                // registry exception is swallowed. Both cases fall through to the fallback below.
                strLocalPath = register.ReadRegeditKey("InstallLocation")?.ToString();
                ConstDefine.InstallPath = strLocalPath;
            }
            catch (Exception)
            {

            }

            string curPath = Thread.GetDomain().BaseDirectory;
            string tempPath = Environment.GetEnvironmentVariable("TEMP");
            // Trailing backslashes are trimmed so that paths can be joined below with a single
            // "\". For example, "C:\Temp\" becomes "C:\Temp".
            if (curPath.EndsWith(@"\"))
            {
                curPath = curPath.Substring(0, curPath.Length - 1);
            }
            if (tempPath.EndsWith(@"\"))
            {
                tempPath = tempPath.Substring(0, tempPath.Length - 1);
            }

            // Without a registry install location, the folder this executable runs from is used as
            // the install path.
            if (string.IsNullOrEmpty(strLocalPath))
            {
                strLocalPath = curPath;
            }
            if (strLocalPath.EndsWith(@"\"))
            {
                strLocalPath = strLocalPath.Substring(0, strLocalPath.Length - 1);
            }
            // Both sides are upper-cased, so the test ignores case. Because it is a substring
            // test, any start folder under TEMP counts as the relaunched copy.
            if (!curPath.ToUpper().Contains(tempPath.ToUpper()))//如果启动路径不在temp目录下
            {
                string setup = "Uninstall.exe";
                string interop = "Interop.TaskScheduler.dll";

                string originPath_setup = string.Format(@"{0}\{1}", curPath, setup);//安装文件的原始路径
                string originPath_interop = string.Format(@"{0}\{1}", curPath, interop);//安装文件的原始路径
                string targetPath_setup = string.Format(@"{0}\" + ConstDefine.ExeName + @"\{1}", tempPath, setup);//安装引导文件的目标路径
                string targetPath_interop = string.Format(@"{0}\" + ConstDefine.ExeName + @"\{1}", tempPath, interop);//安装引导文件的目标路径
                string path = string.Format(@"{0}\" + ConstDefine.ExeName, tempPath);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                //复制setup文件到temp目录下
                File.Copy(originPath_setup, targetPath_setup, true);

                // The Source tree is copied recursively next to the temporary executable,
                // overwriting copies left from an earlier run.
                CopyFile(string.Format(@"{0}\Source", curPath), string.Format(@"{0}\" + ConstDefine.ExeName + @"\Source", tempPath));

                //从temp的setup开始运行
                PlayEXE(targetPath_setup, "\"" + strLocalPath + "\" " + string.Join(" ", e.Args), tempPath);
                // This instance ends whether or not the launch worked, because PlayEXE only logs
                // its errors.
                Application.Current.Shutdown();


            }
            else //从临时目录的setup启动后
            {
                if (e.Args.Length != 0)
                {
                    // The first argument is the quoted install location passed in by the launching
                    // instance.
                    ConstDefine.DelPath = e.Args[0];
                }
                else
                {
                    // The mutex is requested as owned when the type initialises. A zero-timeout
                    // wait returns at once, and the process exits if another process holds the
                    // named mutex. This check runs only when the TEMP copy gets no arguments.
                    if (!mutex.WaitOne(TimeSpan.Zero, true))
                    {
                        System.Environment.Exit(0);
                    }
                }
            }
        }

        /// <summary>
        /// Launches a program through the "RunAs" verb to ask for elevation. It returns silently if
        /// the file is missing. A failed start, such as a declined elevation prompt, is only
        /// written to the log.
        /// </summary>
        public void PlayEXE(string exePath, string command, string workDir)
        {

            if (!File.Exists(exePath))
            {
                return;
            }
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
            info.FileName = exePath;
            info.Verb = "RunAs";

            if (!string.IsNullOrEmpty(command))
                info.Arguments = command;
            if (!string.IsNullOrEmpty(workDir))
                info.WorkingDirectory = workDir;
            try
            {
                System.Diagnostics.Process.Start(info);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("setup: " + ex.ToString());
            }
        }

        /// <summary>
        /// Recursive copy that overwrites existing files. An error leaves the rest of that folder
        /// uncopied and is written to the setup log.
        /// </summary>
        public void CopyFile(string sourcePath, string savePath)
        {
            try
            {
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                string[] directories = Directory.GetDirectories(sourcePath);
                string[] files = Directory.GetFiles(sourcePath);
                // Files are copied before recursing. Each target file is overwritten, with its
                // name taken from the listed path and rejoined to sourcePath and savePath.
                if (files.Length != 0)
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        File.Copy(sourcePath + "\\" + Path.GetFileName(files[i]), savePath + "\\" + Path.GetFileName(files[i]), true);
                    }
                }
                if (directories.Length != 0)
                {
                    for (int j = 0; j < directories.Length; j++)
                    {
                        Directory.GetDirectories(sourcePath + "\\" + Path.GetFileName(directories[j]));
                        // Each subfolder recurses with its own try block, so an error inside one
                        // subfolder does not stop the copying of its siblings.
                        CopyFile(sourcePath + "\\" + Path.GetFileName(directories[j]), savePath + "\\" + Path.GetFileName(directories[j]));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("CopyFile: " + ex.ToString());
            }
        }
    }
}
