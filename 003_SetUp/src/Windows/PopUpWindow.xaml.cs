using System;
using System.Windows;
using ChildProcess;

namespace SetUp.Windows
{
    /// <summary>
    /// A message with one or two buttons, an optional link and an optional close button.
    /// Pressed tells the caller which button closed it.
    /// </summary>
    [SetCornerForWindow("bdRoot", "8")]
    public partial class PopUpWindow : TelvoRix.BaseWindow
    {
        /// <summary>0 when closed without a button, 1 or 2 for the first or second button.</summary>
        public int Pressed { get; private set; }

        private readonly Action linkAction;

        public PopUpWindow(string title, string message, string firstButton, string secondButton,
            Visibility secondButtonVisibility, Visibility linkVisibility, string linkText, Action linkAction,
            Visibility closeVisibility)
        {
            InitializeComponent();
            this.linkAction = linkAction;
            txtTitle.Text = title;
            txtMessage.Text = message;
            btnFirst.Content = firstButton;
            btnSecond.Content = secondButton;
            btnSecond.Visibility = secondButtonVisibility;
            txtLink.Text = linkText;
            txtLink.Visibility = linkVisibility;
            btnClose.Visibility = closeVisibility;
        }

        /// <summary>The texts are the caller's, already in the current language.</summary>
        public override void InitView()
        {
        }

        private void First_Click(object sender, RoutedEventArgs e) => CloseWith(1);

        private void Second_Click(object sender, RoutedEventArgs e) => CloseWith(2);

        private void Close_Click(object sender, RoutedEventArgs e) => CloseWith(0);

        private void Link_Click(object sender, RoutedEventArgs e) => linkAction?.Invoke();

        private void CloseWith(int pressed)
        {
            Pressed = pressed;
            Close();
        }
    }

    /// <summary>
    /// A PopUpWindow that must be answered with one of its buttons: it has no close button.
    /// </summary>
    [SetCornerForWindow("bdRoot", "8")]
    public class PopUpWindowRun : PopUpWindow
    {
        public PopUpWindowRun(string title, string message, string firstButton, string secondButton,
            Visibility secondButtonVisibility, Visibility linkVisibility, string linkText, Action linkAction)
            : base(title, message, firstButton, secondButton, secondButtonVisibility, linkVisibility, linkText, linkAction,
                Visibility.Collapsed)
        {
        }
    }
}
