// Stand-in for the Windows-only members of Microsoft.Toolkit.Uwp.Notifications that the toast code
// uses. The toolkit's netstandard1.4 build, which has no such members, builds the toast content.
using System;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public static class ToastContentExtensions
    {
        /// <summary>The XML that the toolkit built, as a document the platform takes.</summary>
        public static XmlDocument GetXml(this ToastContent content)
        {
            var document = new XmlDocument();
            document.LoadXml(content.GetContent());
            return document;
        }
    }

    public sealed class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; internal set; }

        public ValueSet UserInput { get; internal set; }
    }

    public static class ToastNotificationManagerCompat
    {
        /// <summary>Raised when a toast is activated from the action centre.</summary>
        public static event Action<ToastNotificationActivatedEventArgsCompat> OnActivated;

        internal static void Activate(string argument, ValueSet userInput)
        {
            OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argument, UserInput = userInput ?? new ValueSet() });
        }
    }
}
