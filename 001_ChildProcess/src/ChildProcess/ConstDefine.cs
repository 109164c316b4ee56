/*
 * Holds the app-wide window-corner switch. Setting it also copies the value into
 * SetCornerForWindowAttribute.IsGlobalEnabledCorner, so attributes follow it.
 */
namespace ChildProcess;

public class ConstDefine
{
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
}
