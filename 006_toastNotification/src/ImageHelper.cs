/*
 * Turns a base64 picture into a PNG named after a package in the user's roaming application-data
 * folder, and returns a path for the toast to show. Empty input, a name that resolves outside that
 * folder, or a failed save with no earlier file all fall back to a fixed dial icon path under the
 * app's base directory. An existing file is rewritten only when it can be opened exclusively;
 * otherwise the older picture is reused.
 */
using log4net;
using log4net.Config;
using System;
using System.IO;

namespace toastNotification
{
    public class ImageHelper
    {
        static readonly ILog log;
        static ImageHelper()
        {
            log = LogManager.GetLogger(typeof(ImageHelper));
            // Reads the log4net settings from the application's XML configuration once, before any
            // method of the class first logs.
            XmlConfigurator.Configure();
        }
        public static string GetImageToast(string base64Photo, string pkgName)
        {
            string imageFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string imagePath = System.IO.Path.Combine(imageFolder, pkgName + ".png");
            try
            {
                if (!string.IsNullOrEmpty(base64Photo))
                {
                    // Rejects names that climb out of the folder: pkgName "..\x" resolves to x.png
                    // in the parent folder, so the dial icon is returned and nothing is written.
                    if (!IsInsideFolder(imagePath, imageFolder))
                    {
                        log.Warn("GetImageToast invalid package name: " + pkgName);
                        return System.IO.Path.Combine(AppContext.BaseDirectory, "../src/assets/rcion/dialPhone.png");
                    }
                    if (System.IO.File.Exists(imagePath))
                    {
                        // A file held open elsewhere is left as it is, and its path is still
                        // returned, so the toast shows the older picture.
                        if (!IsFileLocked(imagePath))
                        {
                            SaveImage(base64Photo, imagePath);
                        }
                        return imagePath;
                    }
                    else
                    {
                        SaveImage(base64Photo, imagePath);
                        return imagePath;
                    }
                }
                else
                {
                    return System.IO.Path.Combine(AppContext.BaseDirectory, "../src/assets/rcion/dialPhone.png");
                }
            }
            catch (Exception ex)
            {
                log.Error("ShowToast error:" + ex.Message+" ");
                // A picture that was never written falls back to the dial icon.
                return System.IO.File.Exists(imagePath) ? imagePath : System.IO.Path.Combine(AppContext.BaseDirectory, "../src/assets/rcion/dialPhone.png");
            }
        }

        private static bool IsInsideFolder(string filePath, string folder)
        {
            string fullFolder = Path.GetFullPath(folder);
            // The trailing separator stops a prefix match on a sibling folder: folder C:\A accepts
            // C:\A\p.png but not C:\AB\p.png.
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private static void SaveImage(string base64String, string filePath)
        {
            // Bad base64 throws FormatException here before any file is touched, and
            // GetImageToast's catch then picks the path.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            System.IO.File.WriteAllBytes(filePath, imageBytes);
        }
        public static bool IsFileLocked(string filePath)
        {
            try
            {
                // FileShare.None makes the open fail with IOException while another handle holds
                // the file; a missing file also counts as locked, because FileNotFoundException is
                // an IOException.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // 如果没有抛出异常，则可以读取文件
                    return false;
                }
            }
            catch (IOException)
            {
                // 捕获到异常，文件被锁定
                return true;
            }

        }
    }
}
