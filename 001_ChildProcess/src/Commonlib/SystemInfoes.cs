/*
 * Keeps process-wide language settings. The text language, when set, also becomes CurrentCulture
 * and raises LanguageChanged. A separate picture language is cached from the Windows user UI
 * language. InitLang seeds the text language from the UI culture only if nothing was set before.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Commonlib;

public class SystemInfoes
{
    // 声明GetUserDefaultUILanguage方法
    [DllImport("Kernel32.dll", EntryPoint = "GetUserDefaultUILanguage", CharSet = CharSet.Auto)]
    private static extern ushort GetUserDefaultUILanguage();

    // 存储语言设置
    private static string currentLanguage;


    /// <summary>
    /// 语言变更事件
    /// </summary>
    public static event LanguageChangedEvent LanguageChanged;

    /// <summary>
    /// 当前程序集的语言环境
    /// </summary>
    public static string CurrentLanguageName
    {
        get => currentLanguage;
        set
        {
            currentLanguage = value;
            
            // This runs before the event, so handlers already see the new culture. The false flag
            // ignores the user's overrides of the culture's settings.
            CultureInfo.CurrentCulture = new CultureInfo(currentLanguage, false);

            LanguageChanged?.Invoke();
        }
    }


    /// <summary>
    /// 当前图片类型的语言环境
    /// </summary>
    public static string CurrentLanguageNameForPic { get; set; }

    /// <summary>
    /// 初始化语言设定
    /// </summary>
    public static void InitLang()
    {
        if (string.IsNullOrEmpty(CurrentLanguageName))
            // 初始化语言
            CurrentLanguageName = CultureInfo.CurrentUICulture.Name;
    }


    /// <summary>
    ///     获取当前系统语言（用于图片）
    /// </summary>
    public static string GetCurrentLanguageForPic()
    {
        if (!string.IsNullOrEmpty(CurrentLanguageNameForPic))
            return CurrentLanguageNameForPic;
        // Computed once and cached: ID 2052 maps to zh-CN, and any other ID to en-US.
        CurrentLanguageNameForPic = GetUserDefaultUILanguage() == 2052 ? "zh-CN" : "en-US";
        return CurrentLanguageNameForPic;
    }

    #region 委托和事件

    public delegate void LanguageChangedEvent();

    #endregion
}
