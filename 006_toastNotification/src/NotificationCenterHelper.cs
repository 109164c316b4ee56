using log4net;
using log4net.Config;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace toastNotification;

/// <summary>
/// Opens the Windows notification panel by sending a keyboard shortcut, first clearing a per-user
/// policy that disables it.
/// </summary>
public class NotificationCenterHelper
{
    static readonly ILog log = LogManager.GetLogger(typeof(NotificationCenterHelper));

    // 注册表路径和键名
    private const string PolicyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Windows\Explorer";
    /// <summary>
    /// A DWORD of 1 disables the notification center; the code writes 0 to turn it back on.
    /// </summary>
    private const string DisableKey = "DisableNotificationCenter";

    // Windows API 常量
    private const int KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const int KEYEVENTF_KEYUP = 0x0002;
    private const int VK_LWIN = 0x5B;      // 左Win键
    private const int VK_A = 0x41;         // A键
    private const int VK_N = 0x4E;         // N键

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, IntPtr dwExtraInfo);

    /// <summary>
    /// 判断系统版本是否为Windows 11或更高（build >= 22000）
    /// </summary>
    public static bool IsWindows11OrHigher()
    {
        try
        {
            using var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var buildStr = regKey?.GetValue("CurrentBuildNumber")?.ToString();
            // A build number of 22000 or above is treated as Windows 11; a missing value becomes 0
            // and reads as Windows 10, and a non-numeric value falls back to OSVersion.
            return int.Parse(buildStr ?? "0") >= 22000;

        }
        catch
        {
            // 回退方案
            return Environment.OSVersion.Version.Build >= 22000;
        }
    }

    /// <summary>
    /// 打开操作中心
    /// 打开操作中心（Windows 10/11通用方法）
    /// </summary>
    public static int OpenNotificationCenter()
    {
        try
        {
            log.Debug("OpenNotificationCenter enter");
            // 检查并修复禁用操作中心的策略
            object disableValue = Registry.GetValue(PolicyPath, DisableKey, 0);
            // The cast assumes a DWORD; any other value type throws, and the method then returns
            // -1 without sending keys.
            if (disableValue != null && (int)disableValue == 1)
            {
                // 禁用操作中心的标志
                log.Info("OpenNotificationCenter start");
                Registry.SetValue(PolicyPath, DisableKey, 0, RegistryValueKind.DWord);
                // The policy change only takes effect after Explorer restarts; the shortcut is sent
                // once the new Explorer is idle, or after 10 s.
                RestartExplorer();
            }

            // Windows 11 opens the notification panel with Win+N, while Win+A opens quick settings
            // there; Windows 10 uses Win+A.
            if (IsWindows11OrHigher())
            {
                //模拟按下Win+N快捷键
                PressKeyCombo(VK_LWIN, VK_N);
                log.Debug("OpenNotificationCenter Win+N");
            }
            else
            {
                // 模拟按下Win+A快捷键
                PressKeyCombo(VK_LWIN, VK_A);
                log.Debug("OpenNotificationCenter Win+A");
            }
            log.Debug("OpenNotificationCenter exit");
            // Returns 0 on success and -1 on any exception.
            return 0;
        }
        catch (Exception ex)
        {
            log.Error(ex.Message);
            return -1;
        }

    }

    /// <summary>
    /// Keys are released in reverse order so the combination is seen as held; the 50 ms pause gives
    /// the system time to register the press.
    /// </summary>
    private static void PressKeyCombo(byte key1, byte key2)
    {
        // 按下第一个键
        keybd_event(key1, 0, KEYEVENTF_EXTENDEDKEY, IntPtr.Zero);

        // 按下第二个键
        keybd_event(key2, 0, KEYEVENTF_EXTENDEDKEY, IntPtr.Zero);

        // 短暂延迟确保操作被识别
        System.Threading.Thread.Sleep(50);

        // 释放第二个键
        keybd_event(key2, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, IntPtr.Zero);

        // 释放第一个键
        keybd_event(key1, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, IntPtr.Zero);
    }

    private static void RestartExplorer()
    {

        // 重启资源管理器进程
        using (Process kill = Process.Start("taskkill", "/f /im explorer.exe"))
        {
            kill?.WaitForExit();
        }

        using (Process explorer = Process.Start("explorer.exe"))
        {
            // An explorer.exe that hands over to a shell still running exits at once, and the
            // shortcut is then sent all the same.
            try { explorer?.WaitForInputIdle(10000); } catch (InvalidOperationException) { }
        }
    }
}
