/*
 * Turns the shell thumbnail of a local file or folder into a data-URI string of at most 40 KB of
 * image bytes. GetSystemFileThumbnail checks the path and asks the shell for a 256x256 thumbnail.
 * The WPF BitmapSource is converted to a GDI+ Bitmap through an in-memory PNG. EncodeUnderLimit
 * then tries PNG at shrinking square sizes, and JPEG at falling quality if no PNG fits. Any
 * failure along the way gives an empty string.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.WindowsAPICodePack.Shell;

namespace VelriVo.DragOut
{
    public class ThumbnailGenerate
    {
        public static string GetSystemFileThumbnail(string localFilePath)
        {


            // Null, empty or whitespace-only input returns "" before the file system is touched.
            if (string.IsNullOrWhiteSpace(localFilePath))
            {
                return "";
            }


            try
            {
                // 获取本地文件完整的路径
                string fullPath = Path.GetFullPath(localFilePath);

                // 检查文件或目录是否存在
                if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                {
                    return "";
                }

                // Goes to the console, not the log4net logger used elsewhere.
                Console.WriteLine("GetSystemFileThumbnail: "+fullPath);
                // 使用ShellObject获取文件或目录的详细信息
                using (ShellObject shellObject = ShellObject.FromParsingName(fullPath))
                {


                    // 获取缩略图
                    ShellThumbnail shellThumbnail = shellObject.Thumbnail;

                    // 设置缩略图大小为256*256
                    shellThumbnail.CurrentSize = new System.Windows.Size(256, 256); // 可以根据需要调整尺寸

                    BitmapSource bitmapSource = null;

                    // First asks for a real thumbnail only. If that throws, it retries with
                    // Default, which lets the shell fall back to the icon. An exception from the
                    // retry reaches the outer catch and yields "".
                    try
                    {
                        shellThumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly;
                        bitmapSource = shellThumbnail.BitmapSource;
                    }
                    catch
                    {
                        shellThumbnail.FormatOption = ShellThumbnailFormatOption.Default;
                        bitmapSource = shellThumbnail.BitmapSource;
                    }
                    if (bitmapSource == null)
                    {
                        return "";
                    }

                    // 将BitmapSource转换为Bitmap
                    using (Bitmap bitmap = BitmapSourceToBitmap(bitmapSource))
                    {
                        if (bitmap == null)
                        {
                            return "";
                        }
                        // The 40 * 1024 = 40960 limit applies to the raw image bytes. The Base64
                        // text is larger: 40960 bytes becomes at most 54616 characters, plus the
                        // prefix.
                        return EncodeUnderLimit(bitmap,40 * 1024);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here, so control falls through to return "".
                Console.WriteLine("Exception occurred: " + ex);
            }

            return "";
        }


        /// <summary>
        /// Encodes to PNG and decodes again, so the alpha channel survives the move from the WPF
        /// bitmap type to GDI+.
        /// </summary>
        private static Bitmap BitmapSourceToBitmap(BitmapSource bitmapSource)
        {
            if (bitmapSource == null) return null;

            using (MemoryStream ms = new MemoryStream())
            {
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                encoder.Save(ms);
                ms.Position = 0;

                // A Bitmap read from a stream needs that stream for its whole life, so the caller
                // gets a copy that owns its pixels.
                using (Bitmap bitmap = new Bitmap(ms))
                {
                    return new Bitmap(bitmap);
                }
            }
        }


        /// <summary>
        /// Stretches the source to exactly width x height, so a non-square thumbnail is distorted.
        /// The caller owns and disposes the result.
        /// </summary>
        private static Bitmap ResizeBitmap(Bitmap source, int width, int height)
        {
            // Premultiplied ARGB keeps transparency for the PNG pass.
            var dest = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            dest.SetResolution(source.HorizontalResolution, source.VerticalResolution);

            using (var g = Graphics.FromImage(dest))
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrap = new ImageAttributes())
                {
                    // Mirrored wrapping gives bicubic sampling real pixels beyond the edges.
                    // Without it, sampling blends with the transparent outside and leaves faint
                    // borders.
                    wrap.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0,
                        source.Width, source.Height, GraphicsUnit.Pixel, wrap);
                }
            }

            return dest;
        }



        // 核心压缩逻辑
        private static string EncodeUnderLimit(Bitmap source, int maxBytes)
        {
            // 尺寸降档序列（根据需求调整）
            int[] sizes = { 255, 192, 128, 96, 64 };



            // 优先尝试PNG（无损）
            foreach (var size in sizes)
            {
                // Sizes run from 255 down to 64, and the first PNG that fits wins. For example, if
                // the 255 PNG is 52 KB and the 192 PNG is 31 KB, the 192 PNG is returned.
                using (var resized = ResizeBitmap(source, size, size))
                using (var ms = new MemoryStream())
                {
                    resized.Save(ms, ImageFormat.Png);
                    var bytes = ms.ToArray();

                    if (bytes.Length <= maxBytes)
                    {
                        return $"data:image/png;base64,{Convert.ToBase64String(bytes)}";
                    }
                }
            }

            // 如果PNG仍不达标，尝试JPEG（有损）
            var jpegEncoder = GetEncoder(ImageFormat.Jpeg);
            // long values select the EncoderParameter(Encoder, long) constructor. Size is the
            // outer loop, so a larger size at low quality beats a smaller size at high quality:
            // 255 at quality 20 is tried before 192 at quality 90.
            long[] qualities = { 90, 80, 70, 60, 50, 40, 30, 20 };

            foreach (var size in sizes)
            {
                using (var resized = ResizeBitmap(source, size, size))
                {
                    foreach (var quality in qualities)
                    {
                        using (var ms = new MemoryStream())
                        using (var encoderParams = new EncoderParameters(1))
                        {
                            encoderParams.Param[0] = new EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality,
                                quality
                            );

                            // Each size may take up to eight encodes, so the pass runs at most 5 x
                            // 8 = 40 JPEG encodes.
                            resized.Save(ms, jpegEncoder, encoderParams);
                            var bytes = ms.ToArray();

                            if (bytes.Length <= maxBytes)
                            {
                                return $"data:image/jpeg;base64,{Convert.ToBase64String(bytes)}";
                            }
                        }
                    }
                }
            }

            // Reached only when even 64x64 at quality 20 exceeds the limit.
            return "";
        }




        // 获取图像编码器
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Matches each installed encoder's FormatID against the format GUID, returning the
            // first match or null if none is found.
            var codecs = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < codecs.Length; i++)
            {
                if (codecs[i].FormatID == format.Guid)
                    return codecs[i];
            }
            return null;
        }
    }
}
