/*
 * A base for WPF user controls that applies the current language when loaded and links keyboard
 * focus with mouse hover. On Loaded, ChangeLanguage sets text direction, font and XML language
 * from Commonlib.SystemInfoes.CurrentLanguageName, then calls the subclass's InitView. ActionEvent
 * sends a synthetic left MouseUp to DefaultButtonEle. The UE_ handlers make hovering an element
 * focus it, and make focus changes raise MouseEnter and MouseLeave.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace SetUp.Windows
{
    public abstract class BaseControl : UserControl, INotifyPropertyChanged
    {
        public BaseControl()
        {
            Loaded += BaseControl_Loaded;
        }

        /// <summary>
        /// Subclasses build or refresh their content here; it runs after every language change,
        /// including the first one on load.
        /// </summary>
        public abstract void InitView();

        public void ChangeLanguage()
        {
            var lang = Commonlib.SystemInfoes.CurrentLanguageName;
            if (!string.IsNullOrEmpty(lang))
            {
                // A substring search in this comma-joined list picks right-to-left languages; for
                // example "fa-IR" gives RightToLeft and "en-US" gives LeftToRight.
                if ("ar-AR,fa-IR,iw-IL,ug-CN,ur-PK".Contains(lang))
                {
                    FlowDirection = System.Windows.FlowDirection.RightToLeft;
                }
                else
                {
                    FlowDirection = System.Windows.FlowDirection.LeftToRight;
                }
                try
                {
                    // Any exception from the LTHJ font lookup is swallowed so the language switch
                    // continues.
                    FontFamily = TryFindResource("LTHJ") as FontFamily;
                }
                catch
                {
                }
                Language = XmlLanguage.GetLanguage(Commonlib.SystemInfoes.CurrentLanguageName);
            }
            // This runs even when the language name is empty, and Dispatcher.Invoke runs InitView
            // synchronously on the control's UI thread.
            Dispatcher.Invoke(() => InitView());
        }

        private void BaseControl_Loaded(object sender, RoutedEventArgs e)
        {
            ChangeLanguage();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public UIElement DefaultButtonEle { get; set; }

        public UIElement DefaultFocusEle { get; set; }

        /// <summary>
        /// Does nothing if DefaultButtonEle is unset, and any exception from its MouseUp handlers
        /// is swallowed.
        /// </summary>
        public void ActionEvent()
        {
            if (DefaultButtonEle != null)
            {
                try
                {
                    MouseButtonEventArgs eventArg = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                    {
                        RoutedEvent = MouseUpEvent
                    };
                    DefaultButtonEle.RaiseEvent(eventArg);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Moving the pointer over an element gives it keyboard focus.
        /// </summary>
        public void UE_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                UIElement ue = sender as UIElement;
                if (ue != null)
                {
                    ue.Focus();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raising MouseEnter lets hover handlers and styles also react to keyboard focus.
        /// </summary>
        public void UE_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                UIElement ue = sender as UIElement;
                if (ue != null)
                {
                    var arg = new MouseEventArgs(Mouse.PrimaryDevice, 0);
                    arg.RoutedEvent = MouseEnterEvent;
                    ue.RaiseEvent(arg);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mirrors the handler above, raising MouseLeave when focus leaves.
        /// </summary>
        public void UE_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                UIElement ue = sender as UIElement;
                if (ue != null)
                {
                    var arg = new MouseEventArgs(Mouse.PrimaryDevice, 0);
                    arg.RoutedEvent = MouseLeaveEvent;
                    ue.RaiseEvent(arg);
                }
            }
            catch
            {
            }
        }
    }
}
