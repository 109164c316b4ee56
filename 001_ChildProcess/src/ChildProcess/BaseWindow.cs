/*
 * Abstract base for the process's windows; it handles language, layout direction and a language
 * screenshot test. The constructor initialises the language, keeps the window itself left-to-right
 * and mirrors only its Content for languages in MirrorLanguageList. OnContentChanged, Loaded and
 * ChangeLanguage reapply that direction. ChangeLanguage then calls the subclass's InitView to
 * refresh texts. When the test switch is on, RunLanguageTestCycleAndCaptureAsync walks through
 * every locale found as an embedded XML resource. For each one it re-runs ChangeLanguage, waits
 * for rendering, saves a PNG of the given element, and finally restores the starting language.
 */
using ChildProcess.Models;
using Commonlib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ChildProcess.Windows
{
    public abstract class BaseWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private const string LangTestEnvVar = "CHILDPROCESS_LANG_TEST";
        private const string LangTestAppSetting = "EnableChildProcessLangTest";
        private const string LangXmlResourcePrefix = "ChildProcess.Source.Language.";
        private const string LangXmlResourceSuffix = ".xml";
        /// <summary>
        /// Kept as one comma-joined string; IsMirrorLanguage tests a name against it with
        /// string.Contains.
        /// </summary>
        private const string MirrorLanguageList = "ar-AR,fa-IR,iw-IL,ug-CN,ur-PK";
        /// <summary>
        /// Matched case-insensitively by IsTallScriptLanguage.
        /// </summary>
        private static readonly string[] TallScriptLanguages = new[] { "my-MM", "th-TH", "lo-LA", "km-KH" };
        private static readonly FontFamily TallScriptFontFamily = new FontFamily("Myanmar Text, Nirmala UI, Leelawadee UI, 'Segoe UI', 'Microsoft YaHei UI', Arial");
        private static readonly object SupportedLocalesLock = new object();
        /// <summary>
        /// Static caches shared by all windows and filled on first use. The nullable type separates
        /// "not read yet" from a cached false.
        /// </summary>
        private static bool? _langTestEnabledCache;
        private static List<string> _supportedLocalesCache;
        public abstract void InitView();

        protected BaseWindow()
        {
            Loaded += BaseWindow_Loaded;
            SystemInfoes.InitLang();
            // The window stays left-to-right; only its Content is mirrored. At this point Content
            // may still be null, in which case OnContentChanged and Loaded apply the direction
            // later.
            FlowDirection = FlowDirection.LeftToRight;
            ApplyContentFlowDirection();
            try
            {
                // TryFindResource returns null for a missing key, and the as cast yields null for
                // a resource of another type.
                this.FontFamily = this.TryFindResource("LTHJ") as FontFamily;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the process-wide cached value, so every window sees the same answer and the
        /// setting is never re-read.
        /// </summary>
        protected bool IsLangTestEnabled
        {
            get
            {
                return GetLangTestEnabled();
            }
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Direction is applied before InitView, so content rebuilt by the subclass is laid out in
        /// the new direction.
        /// </summary>
        public void ChangeLanguage()
        {
            ApplyContentFlowDirection();
            this.InitView();
        }

        private void ApplyContentFlowDirection()
        {
            FlowDirection contentFlow = IsMirrorLanguage(SystemInfoes.CurrentLanguageName) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            if (this.Content is FrameworkElement contentElement)
                contentElement.FlowDirection = contentFlow;
        }

        private static bool IsMirrorLanguage(string languageName)
        {
            return !string.IsNullOrEmpty(languageName) && MirrorLanguageList.Contains(languageName);
        }

        private static bool IsTallScriptLanguage(string languageName)
        {
            if (string.IsNullOrEmpty(languageName))
                return false;

            for (int i = 0; i < TallScriptLanguages.Length; i++)
            {
                if (string.Equals(TallScriptLanguages[i], languageName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// For Myanmar, Thai, Lao and Khmer, each given TextBlock gets a taller fixed line height
        /// and a font fallback list. The line height is the larger of 1.9 times the font size and
        /// 26, so size 12 gives 26 and size 16 gives 30.4. For other languages, ClearValue removes
        /// these local values so style and inherited values apply again. Switching back from a
        /// tall-script language therefore undoes the change. Null entries are skipped.
        /// </summary>
        protected void ApplyTallScriptTextLayout(params TextBlock[] tips)
        {
            bool isTallScript = IsTallScriptLanguage(SystemInfoes.CurrentLanguageName);
            if (tips == null)
                return;

            foreach (TextBlock tip in tips)
            {
                if (tip == null)
                    continue;

                if (isTallScript)
                {
                    // 缅/泰/老/高棉文字基线较高，额外抬高显示区并明确字体，避免文字裁切。
                    double tipFontSize = tip.FontSize > 0 ? tip.FontSize : 14;
                    tip.LineHeight = Math.Max(tipFontSize * 1.9, 26);
                    tip.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                    tip.FontFamily = TallScriptFontFamily;
                }
                else
                {
                    tip.ClearValue(TextBlock.LineHeightProperty);
                    tip.ClearValue(TextBlock.LineStackingStrategyProperty);
                    tip.ClearValue(TextBlock.FontFamilyProperty);
                }
            }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            ApplyContentFlowDirection();
        }

        /// <summary>
        /// Does nothing unless the test switch is on and a capture root is given, or when no
        /// locales are embedded. Images go to a folder under C:\ChildProcessLangTest named after
        /// the sanitised tag and a run timestamp.
        /// </summary>
        protected async Task RunLanguageTestCycleAndCaptureAsync(FrameworkElement captureRoot, string windowTag)
        {
            if (!IsLangTestEnabled || captureRoot == null)
                return;

            List<string> supported = GetSupportedLocales();
            if (supported.Count == 0)
            {
                return;
            }

            string originalLang = SystemInfoes.CurrentLanguageName;
            string runStamp = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            string safeTag = string.IsNullOrWhiteSpace(windowTag) ? "Window" : windowTag;
            // Every character invalid in file names is replaced with '_', so the tag can be used
            // as part of a folder name.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                safeTag = safeTag.Replace(c, '_');
            }

            string outputDir = Path.Combine(@"C:\ChildProcessLangTest", $"{safeTag}_{runStamp}");
            Directory.CreateDirectory(outputDir);

            foreach (string locale in supported)
            {
                SystemInfoes.CurrentLanguageName = locale;
                ChangeLanguage();
                // The first await lets queued work down to Render priority run, so the new texts
                // are rendered. The second forces layout at ApplicationIdle, so the capture sees
                // final sizes rather than those of the previous locale.
                await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                await this.Dispatcher.InvokeAsync(() => { captureRoot.UpdateLayout(); }, DispatcherPriority.ApplicationIdle);

                // A null locale becomes "unknown", and path separators and ':' become '_' so the
                // name stays inside outputDir.
                string fileName = $"{(locale ?? "unknown").Replace(':', '_').Replace('/', '_').Replace('\\', '_')}_{runStamp}.png";
                string filePath = Path.Combine(outputDir, fileName);
                CaptureElementToPng(captureRoot, filePath);

                await Task.Delay(500);
            }

            // The original language is restored only when it was non-blank; otherwise the window
            // stays on the last locale tested.
            if (!string.IsNullOrWhiteSpace(originalLang))
            {
                SystemInfoes.CurrentLanguageName = originalLang;
                ChangeLanguage();
            }
        }

        /// <summary>
        /// Uses the same rule as the startup log: an environment value of "1" or "true" wins,
        /// otherwise the app setting is used. Any exception yields false. The result, including
        /// false, is cached for the rest of the process.
        /// </summary>
        private static bool GetLangTestEnabled()
        {
            if (_langTestEnabledCache.HasValue)
                return _langTestEnabledCache.Value;

            bool enabled = false;
            try
            {
                string env = Environment.GetEnvironmentVariable(LangTestEnvVar);
                if (!string.IsNullOrWhiteSpace(env))
                    enabled = env == "1" || env.Equals("true", StringComparison.OrdinalIgnoreCase);

                if (!enabled)
                {
                    string cfg = ConfigurationManager.AppSettings[LangTestAppSetting];
                    if (!string.IsNullOrWhiteSpace(cfg))
                        enabled = cfg == "1" || cfg.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                enabled = false;
            }

            _langTestEnabledCache = enabled;
            return enabled;
        }

        /// <summary>
        /// Turns manifest resource names into locale names by stripping the prefix and the .xml
        /// suffix. For example, "ChildProcess.Source.Language.en-US.xml" becomes "en-US". Blank
        /// names are dropped, case-insensitive duplicates removed, and the list sorted. The lock
        /// ensures it is built once, and every caller gets the same list instance.
        /// </summary>
        private static List<string> GetSupportedLocales()
        {
            lock (SupportedLocalesLock)
            {
                if (_supportedLocalesCache != null)
                    return _supportedLocalesCache;

                _supportedLocalesCache = (Assembly.GetExecutingAssembly().GetManifestResourceNames() ?? Array.Empty<string>())
                    .Where(n => n.StartsWith(LangXmlResourcePrefix, StringComparison.OrdinalIgnoreCase) &&
                                n.EndsWith(LangXmlResourceSuffix, StringComparison.OrdinalIgnoreCase))
                    .Select(n =>
                    {
                        string mid = n.Substring(LangXmlResourcePrefix.Length);
                        return mid.Substring(0, mid.Length - LangXmlResourceSuffix.Length);
                    })
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return _supportedLocalesCache;
            }
        }

        /// <summary>
        /// Pixel size is the element's DIP size times the DPI scale, rounded up. For example, 360
        /// DIPs at scale 1.5 gives 540 px at 144 dpi, so the image maps back to 360 DIPs. An
        /// element not yet laid out has zero size and is skipped. FileMode.Create overwrites an
        /// existing file.
        /// </summary>
        private static void CaptureElementToPng(FrameworkElement element, string filePath)
        {
            if (element == null)
                return;

            DpiScale dpi = VisualTreeHelper.GetDpi(element);
            int width = (int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX);
            int height = (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY);
            if (width <= 0 || height <= 0)
                return;

            double dpiX = 96 * dpi.DpiScaleX;
            double dpiY = 96 * dpi.DpiScaleY;
            var renderBitmap = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32);
            renderBitmap.Render(element);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                encoder.Save(stream);
            }
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyContentFlowDirection();
            try
            {
                var win = sender as Window;
                var type = win.GetType();
                // Passing true also returns SetCornerForWindowAttribute declared on base classes
                // of the concrete window type. Any failure while applying corners is swallowed so
                // loading continues.
                var SetCornerForWindowAttrs = type.GetCustomAttributes(typeof(SetCornerForWindowAttribute), true) as SetCornerForWindowAttribute[];
                foreach (var SetCornerForWindowAttr in SetCornerForWindowAttrs)
                {
                    SetCornerForWindowAttr.SetCorner(win);
                }
            }
            catch { }
        }
    }
}
