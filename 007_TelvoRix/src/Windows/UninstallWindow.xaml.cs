/*
 * Runs the uninstall as a three-step state machine: Asking, then Working, then Done. InitView
 * redraws every text and button from the current state, so each transition sets state first and
 * then calls InitView. Confirm starts the removal on a worker task, and the task switches back to
 * the UI thread to reach Done. Cancel and Finish both end the application, but neither works while
 * the removal is running.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ChildProcess;
using SetUp;

namespace TelvoRix
{
    /// <summary>
    /// Asks to confirm, then removes the installed product and its uninstall key.
    /// </summary>
    [SetCornerForWindow("bdRoot", "8")]
    public partial class UninstallWindow : BaseWindow
    {
        /// <summary>
        /// The only order is Asking, then Working, then Done; nothing moves the state backwards.
        /// </summary>
        private enum State { Asking, Working, Done }

        private State state = State.Asking;

        public UninstallWindow()
        {
            InitializeComponent();
            ConstDefine.mainWin = this;
            // Dispatcher.Invoke runs ChangeLanguage on the window's thread, whichever thread
            // raises the event.
            Commonlib.SystemInfoes.LanguageChanged += () => Dispatcher.Invoke(ChangeLanguage);
            InitView();
        }

        public override void InitView()
        {
            txtTitle.Text = Commonlib.LANBETECMethod.GetLanguageText("Uninstall_Title");
            txtMessage.Text = Commonlib.LANBETECMethod.GetLanguageText(
                state == State.Asking ? "Tips_IsUninstall" : state == State.Working ? "Tips_Uninstalling" : "Tips_UninstallDone");
            btnConfirm.Content = Commonlib.LANBETECMethod.GetLanguageText(state == State.Done ? "Btn_Finish" : "Btn_Uninstall");
            btnCancel.Content = Commonlib.LANBETECMethod.GetLanguageText("Btn_Cancel");
            // Cancel only makes sense before the removal starts, so it is hidden in Working and in
            // Done.
            btnCancel.Visibility = state == State.Asking ? Visibility.Visible : Visibility.Collapsed;
            // Disabling Confirm during Working keeps a second click from starting a second
            // removal.
            btnConfirm.IsEnabled = state != State.Working;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (state == State.Done)
            {
                Application.Current.Shutdown();
                return;
            }
            // This guard is what stops a repeated Confirm, which would otherwise run the uninstall
            // again.
            if (state != State.Asking)
                return;
            // A non-empty DelPath takes precedence over InstallPath. The path is read here, on the
            // UI thread, before the task starts.
            string path = string.IsNullOrEmpty(ConstDefine.DelPath) ? ConstDefine.InstallPath : ConstDefine.DelPath;
            state = State.Working;
            // The view shows Working and disables its buttons before the slow removal begins.
            InitView();
            Task.Run(() =>
            {
                try
                {
                    InstalledFilePath.Uninstall(path);
                    LogHelper.WriteLog("uninstalled from " + path);
                }
                catch (Exception ex)
                {
                    // A failure is only logged; the window still goes on to Done, so the user sees
                    // the same finish either way.
                    LogHelper.WriteLog("uninstall failed: " + ex);
                }
                // Controls may only be touched on their own thread, so the state change is
                // marshalled back to it.
                Dispatcher.Invoke(() =>
                {
                    state = State.Done;
                    InitView();
                });
            });
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel while the removal is running is ignored, so the application cannot exit
            // halfway through it.
            if (state != State.Working)
                Application.Current.Shutdown();
        }
    }
}
