/*
 * Provides a tool window that lists the language resources embedded in the assembly and lets the
 * user apply one of them. It can also step through every listed language in turn, saving PNG
 * screenshots of the main window or of one of four popups. The constructor fills the combo box
 * from the manifest resource names, and each stepping handler reads that same list back from
 * ItemsSource. Stepping runs on a pool thread that sleeps between languages and hands every UI
 * change and capture to the dispatcher, since WPF controls and rendering belong to the UI thread.
 * The checkbox handlers only set static flags on ConstDefine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SetUp
{
    /// <summary>
    /// LanguageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LanguageWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name, so a property setter
        /// can call this with no argument. With no subscribers the event is null and nothing is
        /// raised.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Resolved once when the window is created; every screenshot folder is built under this
        /// path.
        /// </summary>
        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        public LanguageWindow()
        {
            this.InitializeComponent();
            // The combo box keeps this List<string> as ItemsSource, and the stepping handlers
            // enumerate that same list later, so the index i in their loops matches the combo box
            // order.
            cmbxLang.ItemsSource = GetResourceLanguageFiles();
        }

        /// <summary>
        /// Turns each embedded resource whose name starts with the prefix into a language name by
        /// cutting off the prefix and then the extension. For example, the prefix followed by
        /// "fr.xaml" yields "fr". The order follows GetManifestResourceNames, and with no matching
        /// resources the list is empty.
        /// </summary>
        public List<string> GetResourceLanguageFiles()
        {
            List<string> lst = new List<string>();
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            var prefix = "SetUp.Source.Language.";
            var matchingNames = resourceNames.Where(name => name.StartsWith(prefix));

            foreach (var item in matchingNames)
            {
                var tmpName = item.Substring(prefix.Length);
                tmpName = tmpName.Replace(System.IO.Path.GetExtension(tmpName), "");
                lst.Add(tmpName);
            }
            return lst;
        }

        /// <summary>
        /// Renders the window's visual tree into a bitmap sized from its Width and Height at 96
        /// DPI, so one device-independent unit becomes one pixel, and writes it out as PNG.
        /// FileMode.Create replaces an existing file of the same name, so a repeated run overwrites
        /// earlier shots. It touches the window, so it must run on the UI thread, which is why the
        /// loops wrap it in Dispatcher.Invoke.
        /// </summary>
        public void CaptureWindow(Window window, string filePath)
        {
            RenderTargetBitmap renderTarget = new RenderTargetBitmap(
                (int)window.Width, (int)window.Height, 96, 96,
                PixelFormats.Pbgra32);
            renderTarget.Render(window);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTarget));
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // With no selected item, SelectedItem is null and the language stays as it is.
            if (cmbxLang.SelectedItem == null)
                return;
            // The items are the plain strings from GetResourceLanguageFiles, so ToString gives the
            // language name itself.
            Commonlib.SystemInfoes.CurrentLanguageName = cmbxLang.SelectedItem.ToString();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Screenshots the window held in ConstDefine.mainWin once for each language, through
            // the stepping loop below.
            ShotWindow(ConstDefine.mainWin);
        }

        private void ShotWindow(Window win)
        {
            // IsChecked is a nullable bool, and an indeterminate (null) state counts as unchecked.
            // It is read once, before the loop starts, so toggling the box during a run does not
            // change that run.
            bool shot = cbxShot.IsChecked.HasValue && cbxShot.IsChecked.Value;
            // Screenshots go into a fixed subfolder of the desktop, created here if it is absent.
            var tmpPath = System.IO.Path.Combine(desktopPath, "zenridorScreenShot");

            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }
            // Seconds entered by the user, parsed with the current culture, become milliseconds:
            // "1" gives 1000 and "0.5" gives 500. Text that is not a number ends the click here,
            // after the folder exists but before any language is switched.
            if (!float.TryParse(textTimeSpan.Text, out float timeSpan))
                return;
            timeSpan *= 1000;
            // The as-cast yields null if ItemsSource holds something other than a string sequence,
            // and then no run starts.
            var list = cmbxLang.ItemsSource as IEnumerable<string>;
            if (list != null)
            {
                // The loop runs on a thread-pool thread so its Sleep calls do not freeze the
                // window; the click handler returns at once.
                Task.Run(() =>
                {
                    int i = 0;
                    foreach (var item in list)
                    {
                        // Invoke is synchronous, so the selection and the language are both set on
                        // the UI thread before the wait below begins. Because i is incremented
                        // only after Invoke returns, the lambda still sees this item's index.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            cmbxLang.SelectedIndex = i;
                            Commonlib.SystemInfoes.CurrentLanguageName = item;
                        }));

                        i++;
                        // The wait gives the UI time to show the new language before a capture;
                        // "1.5" gives 1500 ms. The cast drops any fraction of a millisecond.
                        System.Threading.Thread.Sleep((int)timeSpan);
                        if (shot)
                        {
                            // Files are named prefix + language + ".png", so prefix "main_" and
                            // language "fr" give "main_fr.png". txtPrefix is read at each capture,
                            // so editing it during a run affects only later files.
                            this.Dispatcher.Invoke(new Action(() => CaptureWindow(win, System.IO.Path.Combine(tmpPath, txtPrefix.Text + item + ".png"))));
                            // A fixed 500 ms pause after each capture, added on top of the user's
                            // interval.
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// 系统版本过低
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            bool shot = cbxShot.IsChecked.HasValue && cbxShot.IsChecked.Value;
            var tmpPath = System.IO.Path.Combine(desktopPath, "zenridorScreenShot");

            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }
            if (!float.TryParse(textTimeSpan.Text, out float timeSpan))
                return;
            timeSpan *= 1000;
            var list = cmbxLang.ItemsSource as IEnumerable<string>;
            if (list != null)
            {
                // Same stepping loop as ShotWindow. When shot is on, each language also gets its
                // own new popup, built after the switch so that its texts are looked up once the
                // new language is set.
                Task.Run(() =>
                {
                    int i = 0;
                    foreach (var item in list)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            cmbxLang.SelectedIndex = i;
                            Commonlib.SystemInfoes.CurrentLanguageName = item;
                        }));
                        
                        i++;
                        System.Threading.Thread.Sleep((int)timeSpan);
                        if (shot)
                        {
                            // Declared outside the dispatcher calls so the window created in one
                            // Invoke can be closed in a later one.
                            BaseWindow win = null;

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // Passes the title, the message, and the Exit and Cancel labels,
                                // followed by the remaining visibility and extra arguments exactly
                                // as shown.
                                win = new SetUp.Windows.PopUpWindow(Commonlib.LANBETECMethod.GetLanguageText("Tips_Error_SystemVersionOut_Title"),
                        Commonlib.LANBETECMethod.GetLanguageText("Tips_Error_SystemVersionOut2"),
                        Commonlib.LANBETECMethod.GetLanguageText("Btn_Exit"),
                        Commonlib.LANBETECMethod.GetLanguageText("Btn_Cancel"),
                        Visibility.Collapsed, Visibility.Collapsed, "", null, Visibility.Visible);
                                win.Show();
                                // Showing and capturing happen in the same dispatcher call, and
                                // the capture renders the popup itself rather than the main
                                // window.
                                CaptureWindow(win, System.IO.Path.Combine(tmpPath, txtPrefix.Text + item + ".png"));
                            }));

                            // The popup stays open for 500 ms and is then closed on the UI thread
                            // before the next language starts.
                            System.Threading.Thread.Sleep(500);
                            this.Dispatcher.Invoke(new Action(() => win.Close()));
                        }
                    }
                });
            }
        }
        /// <summary>
        /// 窗口覆盖一次
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            bool shot = cbxShot.IsChecked.HasValue && cbxShot.IsChecked.Value;
            var tmpPath = System.IO.Path.Combine(desktopPath, "zenridorScreenShot");

            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }
            if (!float.TryParse(textTimeSpan.Text, out float timeSpan))
                return;
            timeSpan *= 1000;
            var list = cmbxLang.ItemsSource as IEnumerable<string>;
            if (list != null)
            {
                // Same loop again, with PopUpWindowRun as the popup type.
                Task.Run(() =>
                {
                    int i = 0;
                    foreach (var item in list)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            cmbxLang.SelectedIndex = i;
                            Commonlib.SystemInfoes.CurrentLanguageName = item;
                        }));

                        i++;
                        System.Threading.Thread.Sleep((int)timeSpan);
                        if (shot)
                        {
                            BaseWindow win = null;

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // All four texts are fetched inside the UI call that follows the
                                // switch, so they come from the language just set.
                                string title = Commonlib.LANBETECMethod.GetLanguageText("TipWindow_Title");
                                string err = Commonlib.LANBETECMethod.GetLanguageText("Tips_IsCoverOld");
                                string btn1 = Commonlib.LANBETECMethod.GetLanguageText("Btn_Cancel");
                                string btn2 = Commonlib.LANBETECMethod.GetLanguageText("Btn_Install");

                                // The Cancel label goes first and the Install label second.
                                win = new SetUp.Windows.PopUpWindowRun(title, err, btn1, btn2, Visibility.Visible, Visibility.Collapsed, "", null);

                                win.Show();
                                CaptureWindow(win, System.IO.Path.Combine(tmpPath, txtPrefix.Text + item + ".png"));
                            }));

                            System.Threading.Thread.Sleep(500);
                            this.Dispatcher.Invoke(new Action(() => win.Close()));
                        }
                    }
                });
            }
        }
        /// <summary>
        /// 普通错误弹窗
        /// </summary>
        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            bool shot = cbxShot.IsChecked.HasValue && cbxShot.IsChecked.Value;
            var tmpPath = System.IO.Path.Combine(desktopPath, "zenridorScreenShot");

            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }
            if (!float.TryParse(textTimeSpan.Text, out float timeSpan))
                return;
            timeSpan *= 1000;
            var list = cmbxLang.ItemsSource as IEnumerable<string>;
            if (list != null)
            {
                // Same loop again; this popup is a PopUpWindow without a title.
                Task.Run(() =>
                {
                    int i = 0;
                    foreach (var item in list)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            cmbxLang.SelectedIndex = i;
                            Commonlib.SystemInfoes.CurrentLanguageName = item;
                        }));

                        i++;
                        System.Threading.Thread.Sleep((int)timeSpan);
                        if (shot)
                        {
                            BaseWindow win = null;

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                string btn1 = Commonlib.LANBETECMethod.GetLanguageText("Btn_Cancel");
                                string err = Commonlib.LANBETECMethod.GetLanguageText("Tips_SetupError");
                                string btn2 = Commonlib.LANBETECMethod.GetLanguageText("Btn_Confirm");

                                // The title is empty, and the Confirm label is passed before
                                // Cancel, the reverse of the order in which the strings were
                                // fetched.
                                win = new SetUp.Windows.PopUpWindow("", err, btn2, btn1, Visibility.Collapsed, Visibility.Collapsed, "", null,Visibility.Visible);

                                win.Show();
                                CaptureWindow(win, System.IO.Path.Combine(tmpPath, txtPrefix.Text + item + ".png"));
                            }));

                            System.Threading.Thread.Sleep(500);
                            this.Dispatcher.Invoke(new Action(() => win.Close()));
                        }
                    }
                });
            }
        }
        /// <summary>
        /// 杀进程弹窗
        /// </summary>
        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            bool shot = cbxShot.IsChecked.HasValue && cbxShot.IsChecked.Value;
            var tmpPath = System.IO.Path.Combine(desktopPath, "zenridorScreenShot");

            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }
            if (!float.TryParse(textTimeSpan.Text, out float timeSpan))
                return;
            timeSpan *= 1000;
            var list = cmbxLang.ItemsSource as IEnumerable<string>;
            if (list != null)
            {
                // Same loop as the previous handler's PopUpWindowRun case, differing only in the
                // message key.
                Task.Run(() =>
                {
                    int i = 0;
                    foreach (var item in list)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            cmbxLang.SelectedIndex = i;
                            Commonlib.SystemInfoes.CurrentLanguageName = item;
                        }));

                        i++;
                        System.Threading.Thread.Sleep((int)timeSpan);
                        if (shot)
                        {
                            BaseWindow win = null;

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                string btn1 = Commonlib.LANBETECMethod.GetLanguageText("Btn_Cancel");
                                string title = Commonlib.LANBETECMethod.GetLanguageText("TipWindow_Title");
                                string err = Commonlib.LANBETECMethod.GetLanguageText("Tips_IsKillingZenridor");
                                string btn3 = Commonlib.LANBETECMethod.GetLanguageText("Btn_Install");

                                // Cancel and Install labels are passed in that order, as in the
                                // earlier PopUpWindowRun handler.
                                win = new SetUp.Windows.PopUpWindowRun(title, err, btn1, btn3, Visibility.Visible, Visibility.Collapsed,"",null);

                                win.Show();
                                CaptureWindow(win, System.IO.Path.Combine(tmpPath, txtPrefix.Text + item + ".png"));
                            }));

                            System.Threading.Thread.Sleep(500);
                            this.Dispatcher.Invoke(new Action(() => win.Close()));
                        }
                    }
                });
            }
        }

        private void cbxHoldProgress_Checked(object sender, RoutedEventArgs e)
        {
            // Sets a static flag on ConstDefine that stays true until the box is unchecked; this
            // window never reads it.
            ConstDefine.HoldProgress = true;
        }

        private void cbxHoldProgress_Unchecked(object sender, RoutedEventArgs e)
        {
            ConstDefine.HoldProgress = false;
        }

        private void cbxHoldImageSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clears the flag that the Checked handler below sets; only other code reads it.
            ConstDefine.StopImageSwitch = false;   
        }

        private void cbxHoldImageSwitch_Checked(object sender, RoutedEventArgs e)
        {
            ConstDefine.StopImageSwitch = true;
        }
    }
}
