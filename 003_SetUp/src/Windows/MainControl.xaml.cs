/*
 * Runs the install from the installer's page. A timer cycles two banner pictures, and
 * DoInstallStart may ask before covering an earlier install, then runs InstalledFilePath.Install
 * on a worker task whose progress callback updates the bar through the dispatcher. The installing
 * and installed flags, changed only on the UI thread and reset in Finish, block a second start and
 * choose the button and status texts in InitView. ConstDefine's HoldProgress and StopImageSwitch
 * pause the progress and the banner from outside.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SetUp.Windows
{
    /// <summary>
    /// The installer's page: a switching picture, the progress bar, a status text and the install
    /// button. DoInstallStart runs the install.
    /// </summary>
    public partial class MainControl : BaseControl
    {
        /// <summary>
        /// bannerIndex wraps modulo this length, so with two names it goes 0, 1, 0, 1.
        /// </summary>
        private static readonly string[] Banners = { "banner_1.png", "banner_2.png" };
        private readonly DispatcherTimer bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private int bannerIndex;
        private bool installing;
        private bool installed;

        /// <summary>The folder to install to; empty means the default folder.</summary>
        public string SavePath { get; set; } = "";

        public MainControl()
        {
            InitializeComponent();
            DefaultButtonEle = btnInstall;
            // The first picture is shown at once, because the timer's first tick comes only after
            // three seconds.
            ShowBanner();
            bannerTimer.Tick += (_, __) =>
            {
                // While StopImageSwitch is set the tick returns without advancing, so switching
                // resumes from the same picture once it is cleared.
                if (ConstDefine.StopImageSwitch)
                    return;
                bannerIndex = (bannerIndex + 1) % Banners.Length;
                ShowBanner();
            };
            bannerTimer.Start();
            Commonlib.SystemInfoes.LanguageChanged += () => Dispatcher.Invoke(ChangeLanguage);
        }

        public override void InitView()
        {
            // installed wins over installing, giving three states: welcome with Btn_Install,
            // installing, and done with Btn_Finish.
            btnInstall.Content = Commonlib.LANBETECMethod.GetLanguageText(installed ? "Btn_Finish" : "Btn_Install");
            txtStatus.Text = Commonlib.LANBETECMethod.GetLanguageText(installed ? "Tips_InstallDone" : installing ? "Tips_Installing" : "Tips_Welcome");
        }

        private void ShowBanner()
        {
            // A missing or unreadable image resource leaves the previous picture in place; the
            // exception is dropped.
            try
            {
                imgBanner.Source = new BitmapImage(new Uri("pack://application:,,,/Source/imgs/" + Banners[bannerIndex], UriKind.Absolute));
            }
            catch
            {
            }
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            // After a successful install the same button, now labelled Btn_Finish, closes the
            // application.
            if (installed)
                Application.Current.Shutdown();
            else
                DoInstallStart();
        }

        /// <summary>
        /// Installs to SavePath or the default folder. An earlier install is covered after the user
        /// agrees (without asking in update, silent and quiet modes). In those modes the program
        /// exits when done.
        /// </summary>
        public void DoInstallStart()
        {
            // Guards against a second start while running and after success; after a failure both
            // flags are false again, so a retry is allowed.
            if (installing || installed)
                return;
            // A SavePath of only whitespace counts as empty.
            string target = string.IsNullOrWhiteSpace(SavePath) ? ConstDefine.DefaultInstallPath : SavePath;
            bool exitWhenDone = ConstDefine.IsUpdate || ConstDefine.IsQuiet;
            try
            {
                string oldPath = InstalledFilePath.GetInstalledPath();
                // The question is asked only when an earlier folder exists and the run is
                // interactive. PopUpWindowRun has no close button, so Pressed is 1 (Cancel) or 2
                // (Install); Cancel returns with no flag changed.
                if (!string.IsNullOrEmpty(oldPath) && Directory.Exists(oldPath) && !exitWhenDone)
                {
                    var ask = new PopUpWindowRun(Commonlib.LANBETECMethod.GetLanguageText("TipWindow_Title"),
                        Commonlib.LANBETECMethod.GetLanguageText("Tips_IsCoverOld"),
                        Commonlib.LANBETECMethod.GetLanguageText("Btn_Cancel"),
                        Commonlib.LANBETECMethod.GetLanguageText("Btn_Install"),
                        Visibility.Visible, Visibility.Collapsed, "", null);
                    ask.ShowDialog();
                    if (ask.Pressed != 2)
                        return;
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the earlier install is only logged and the install goes
                // on.
                LogHelper.WriteLog("read earlier install failed: " + ex);
            }

            // The flags and the disabled button are set before the task starts, so a second click
            // returns at the guard.
            installing = true;
            btnInstall.IsEnabled = false;
            InitView();
            string source = AppDomain.CurrentDomain.BaseDirectory;
            Task.Run(() =>
            {
                try
                {
                    InstalledFilePath.Install(source, target, share =>
                    {
                        // While HoldProgress is true, the thread that calls this callback sleeps
                        // in 100 ms steps before reporting.
                        while (ConstDefine.HoldProgress)
                            Thread.Sleep(100);
                        // The bar belongs to the UI thread, hence the Invoke; a share of 0.25 sets
                        // Value to 25.
                        Dispatcher.Invoke(() => progressBar.Value = share * 100);
                    });
                    LogHelper.WriteLog("installed to " + target);
                    Dispatcher.Invoke(() => Finish(exitWhenDone, 0));
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog("install failed: " + ex);
                    Dispatcher.Invoke(() =>
                    {
                        // Quiet mode skips the error popup; update mode still shows it before
                        // exiting.
                        if (!ConstDefine.IsQuiet)
                        {
                            new PopUpWindow("", Commonlib.LANBETECMethod.GetLanguageText("Tips_SetupError"),
                                Commonlib.LANBETECMethod.GetLanguageText("Btn_Confirm"),
                                Commonlib.LANBETECMethod.GetLanguageText("Btn_Cancel"),
                                Visibility.Collapsed, Visibility.Collapsed, "", null, Visibility.Visible).ShowDialog();
                        }
                        Finish(exitWhenDone, -1);
                    });
                }
            });
        }

        private void Finish(bool exit, int exitCode)
        {
            installing = false;
            // installed becomes true only on exit code 0; after a failure in interactive mode the
            // button returns to Btn_Install.
            installed = exitCode == 0;
            if (exit)
            {
                // The code becomes the process exit code: 0 on success, -1 on failure.
                Application.Current.Shutdown(exitCode);
                return;
            }
            btnInstall.IsEnabled = true;
            InitView();
        }
    }
}
