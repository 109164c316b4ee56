using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using ChildProcess;

namespace SetUp
{
    /// <summary>
    /// Settings and switches shared by the installer and the uninstaller.
    /// </summary>
    public class ConstDefine
    {
        /// <summary>
        /// The product's name: its folder under Program Files, its TEMP folder and its uninstall key.
        /// </summary>
        public const string ExeName = "Zenridor";

        public static string UninstallKey => @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ExeName + @"\";

        public static string DefaultInstallPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ExeName);

        /// <summary>
        /// 设置是否启用窗口圆角
        /// </summary>
        public static bool IsEnabledWindowCorner
        {
            get => _isEnabledWindowCorner;
            set
            {
                _isEnabledWindowCorner = value;
                SetCornerForWindowAttribute.IsGlobalEnabledCorner = value;
            }
        }
        private static bool _isEnabledWindowCorner = true;

        /// <summary>Started by /S or /update: no question before covering an earlier install.</summary>
        public static bool IsUpdate { get; set; }

        /// <summary>Started by /quiet: no window and no question.</summary>
        public static bool IsQuiet { get; set; }

        public static bool AllowDcs { get; set; } = true;

        /// <summary>
        /// The window that LanguageWindow's "Main window" button captures. Kept as object so the
        /// plain members of this class load without WPF.
        /// </summary>
        public static Window mainWin { get => (Window)_mainWin; set => _mainWin = value; }
        private static object _mainWin;

        /// <summary>Set from LanguageWindow: the progress bar stops moving while it is true.</summary>
        public static bool HoldProgress { get; set; }

        /// <summary>Set from LanguageWindow: the installer's picture stops switching.</summary>
        public static bool StopImageSwitch { get; set; }

        /// <summary>The install folder read from the uninstall key.</summary>
        public static string InstallPath { get; set; }

        /// <summary>The install folder the uninstaller was started for.</summary>
        public static string DelPath { get; set; }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, uint dwFlags);
    }
}
