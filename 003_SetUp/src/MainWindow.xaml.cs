/*
 * Hosts MainControl in the installer's window: it hands the save path to the control, registers
 * itself as ConstDefine.mainWin, and sets the title from the language texts.
 */
using SetUp;

namespace ValteLin
{
    /// <summary>
    /// The installer's window: it hosts MainControl.
    /// </summary>
    public partial class MainWindow : TelvoRix.BaseWindow
    {
        public MainWindow(string savePath)
        {
            InitializeComponent();
            mainControl.SavePath = savePath;
            ConstDefine.mainWin = this;
            // Dispatcher.Invoke runs ChangeLanguage on the window's own thread, whichever thread
            // raises LanguageChanged.
            Commonlib.SystemInfoes.LanguageChanged += () => Dispatcher.Invoke(ChangeLanguage);
            InitView();
        }

        public override void InitView()
        {
            Title = Commonlib.LANBETECMethod.GetLanguageText("Setup_Title");
        }

        public void DoInstallStart()
        {
            mainControl.DoInstallStart();
        }
    }
}
