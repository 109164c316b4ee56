/*
 * Declares, as an attribute on a window class, which named Border gets a corner radius, and
 * applies that radius when SetCorner is called with a window. A nullable global switch overrides
 * each attribute's IsEnabledCorner unless the attribute opts out.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ChildProcess;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class SetCornerForWindowAttribute : Attribute
{
    private readonly string _borderName;
    private readonly CornerRadius _cornerRadius;

    /// <summary>
    /// 全局启用
    /// </summary>
    public static bool? IsGlobalEnabledCorner { get; set; } = null;

    /// <summary>
    /// 忽略全局启用
    /// </summary>
    public bool IsIgnoreGlobalEnable { get; set; } = false;

    /// <summary>
    /// 是否启用圆角
    /// </summary>
    public bool IsEnabledCorner { get; set; } = true;

    public SetCornerForWindowAttribute(string borderName, string cornerRadiusStr)
    {
        _borderName = borderName;

        // Unparsable text leaves _cornerRadius at its default, which is zero on every side.
        if (double.TryParse(cornerRadiusStr, out var cornerRadius))
        {
            _cornerRadius = new CornerRadius(cornerRadius);
        }
    }

    public void SetCorner(Window window)
    {
        // Null global means each attribute decides for itself; for example, global false with
        // IsIgnoreGlobalEnable false gives radius 0.
        var isEnabled = IsGlobalEnabledCorner == null
            ? IsEnabledCorner :
            (IsIgnoreGlobalEnable ? IsEnabledCorner : IsGlobalEnabledCorner.Value);

        if (window.FindName(_borderName) is Border border)
        {
            border.CornerRadius = isEnabled ? _cornerRadius : new CornerRadius(0);
        }
    }
}
