// Stand-in for the Windows API Code Pack's shell thumbnail (Microsoft.WindowsAPICodePack.Shell),
// which no registry serves. It has no shell to ask: a picture file is decoded and scaled by WPF,
// and anything else has no thumbnail.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum ShellThumbnailFormatOption
    {
        Default,
        ThumbnailOnly,
        IconOnly,
    }

    public class ShellObject : IDisposable
    {
        private ShellObject(string path)
        {
            Thumbnail = new ShellThumbnail(path);
        }

        public ShellThumbnail Thumbnail { get; }

        public static ShellObject FromParsingName(string parsingName)
        {
            if (!File.Exists(parsingName) && !Directory.Exists(parsingName))
                throw new ArgumentException("No shell item at " + parsingName, nameof(parsingName));
            return new ShellObject(parsingName);
        }

        public void Dispose()
        {
        }
    }

    public class ShellThumbnail
    {
        private readonly string path;

        internal ShellThumbnail(string path)
        {
            this.path = path;
        }

        public Size CurrentSize { get; set; } = new Size(96, 96);

        public ShellThumbnailFormatOption FormatOption { get; set; }

        /// <summary>
        /// The picture scaled to fit CurrentSize; throws when the item is no picture.
        /// </summary>
        public BitmapSource BitmapSource
        {
            get
            {
                if (FormatOption == ShellThumbnailFormatOption.IconOnly || Directory.Exists(path))
                    throw new InvalidOperationException("No thumbnail for " + path);
                BitmapFrame frame = BitmapFrame.Create(new Uri(Path.GetFullPath(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                double scale = Math.Min(CurrentSize.Width / frame.PixelWidth, CurrentSize.Height / frame.PixelHeight);
                var scaled = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                scaled.Freeze();
                return scaled;
            }
        }
    }
}
