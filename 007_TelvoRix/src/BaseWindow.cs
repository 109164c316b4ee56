/*
 * Abstract base for windows that sets right-to-left or left-to-right flow from the current
 * language and applies the "LTHJ" font resource when it exists. It also exposes two direction
 * properties that raise PropertyChanged for bindings. On load it applies every
 * SetCornerForWindowAttribute found on the concrete window type. ChangeLanguage reapplies the flow
 * direction and then calls the subclass's InitView so the view can rebuild after a language
 * switch.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Commonlib;
using Uninstall;

namespace TelvoRix
{
    /// <summary>
    /// BaseWindow
    /// </summary>
    public abstract class BaseWindow : Window,INotifyPropertyChanged
    {
        private string _flowDirection;
        private FlowDirection _direction;
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Both properties notify on every set, even when the value is unchanged. The constructor
        /// sets the window's own FlowDirection, not these properties.
        /// </summary>
        public string FflowDirectionStr
        {
            get { return _flowDirection; }
            set
            {
                _flowDirection = value;
                NotifyPropertyChanged("FflowDirectionStr");
            }
        }
        public FlowDirection FlowDirectionCurrent
        {
            get
            {
                return _direction;
            }
            set
            {
                _direction = value;
                NotifyPropertyChanged("FlowDirectionCurrent");
            }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public BaseWindow()
        {
            Loaded += BaseWindow_Loaded;
            // InitLang runs before the direction test so that CurrentLanguageName holds the
            // language being checked.
            SystemInfoes.InitLang();
            // This is a substring test against the comma-joined list. "fa-IR" matches, and so does
            // any name that appears inside the text, such as "ar".
            if ("ar-AR,fa-IR,iw-IL,ug-CN,ur-PK".Contains(SystemInfoes.CurrentLanguageName))
            {
                this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }
            else
            {
                this.FlowDirection = System.Windows.FlowDirection.LeftToRight;

            }
            try
            {
                // TryFindResource returns null when the key is missing, and the "as" cast also
                // gives null when the resource is not a FontFamily.
                this.FontFamily = this.TryFindResource("LTHJ") as FontFamily;
            }
            catch
            {

            }

        }

        /// <summary>
        /// 初始化
        /// </summary>
        public abstract void InitView();

        /// <summary>
        /// 加载完成
        /// </summary>
        /// <param name="sender">发送方</param>
        /// <param name="e">参数</param>
        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var win = sender as Window;
            try
            {
                //获取自定义属性
                var attrs = win.GetType().GetCustomAttributes(typeof(SetCornerForWindowAttribute), true) as SetCornerForWindowAttribute[];
                foreach (SetCornerForWindowAttribute attr in attrs)
                {
                    attr.SetCorner(win);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("[UI], SetCorner error, {0}", ex));
            }
        }
        public void ChangeLanguage()
        {
            if ("ar-AR,fa-IR,iw-IL,ug-CN,ur-PK".Contains(SystemInfoes.CurrentLanguageName))
            {
                this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }
            else
            {
                this.FlowDirection = System.Windows.FlowDirection.LeftToRight;

            }
            // InitView is called after the direction change so the subclass rebuilds its content
            // under the new layout direction.
            InitView();
        }
    }
}
