/*
 * Maps a file type or extension to a frozen WPF image for its icon, with a generic icon as
 * fallback. GetIconSource first turns the input into a resource file name through
 * ResolveIconFileName and the IconMap table. It then builds a bitmap from the application's packed
 * resources through CreateIconSource. If that load throws, it logs the failure and loads the
 * default icon instead. The class holds no mutable state, so the shared table is only read after
 * static initialization.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ChildProcess.Models
{
    /// <summary>
    /// Static, stateless helper: each call resolves and loads afresh, and each call returns a new
    /// bitmap instance.
    /// </summary>
    public static class FileIconResolver
    {
        /// <summary>
        /// Pack URI root for resources built into the application assembly; a resolved file name is
        /// appended directly, so it must end in a slash.
        /// </summary>
        private const string IconBaseUri = "pack://application:,,,/Source/imgs/file_icon/";
        /// <summary>
        /// Keys are bare extensions without a dot, plus a few category words such as "folder",
        /// "image", "video", "music" and "other", so callers may pass either. Many keys share one
        /// file, and any key not listed falls back to default_icon.png. The comparer ignores case,
        /// matching the lower-casing done in ResolveIconFileName.
        /// </summary>
        private static readonly Dictionary<string, string> IconMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "files", "file_icon_win.png" },
            { "folder", "file_icon_win.png" },
            { "directory", "file_icon_win.png" },
            { "image", "image_palceholder.png" },
            { "video", "avi_icon.png" },
            { "txt", "txt_icon.png" },
            { "xml", "txt_icon.png" },
            { "lrc", "lrc_icon.png" },
            { "chm", "txt_icon.png" },
            { "ebk2", "txt_icon.png" },
            { "wbk3", "txt_icon.png" },
            { "mobi", "txt_icon.png" },
            { "epub", "txt_icon.png" },
            { "html", "html_icon.png" },
            { "htm", "html_icon.png" },
            { "mp3", "mp3_icon.png" },
            { "music", "mp3_icon.png" },
            { "mpga", "mp3_icon.png" },
            { "m4a", "mp3_icon.png" },
            { "wav", "mp3_icon.png" },
            { "amr", "mp3_icon.png" },
            { "awb", "mp3_icon.png" },
            { "wma", "mp3_icon.png" },
            { "ogg", "mp3_icon.png" },
            { "oga", "mp3_icon.png" },
            { "aac", "mp3_icon.png" },
            { "mka", "mp3_icon.png" },
            { "flac", "mp3_icon.png" },
            { "mid", "mp3_icon.png" },
            { "midi", "mp3_icon.png" },
            { "xmf", "mp3_icon.png" },
            { "rtttl", "mp3_icon.png" },
            { "smf", "mp3_icon.png" },
            { "imy", "mp3_icon.png" },
            { "rtx", "mp3_icon.png" },
            { "ota", "mp3_icon.png" },
            { "mxmf", "mp3_icon.png" },
            { "ape", "mp3_icon.png" },
            { "mp2", "mp3_icon.png" },
            { "cue", "mp3_icon.png" },
            { "ra", "mp3_icon.png" },
            { "dts", "mp3_icon.png" },
            { "omc3", "mp3_icon.png" },
            { "alm3", "mp3_icon.png" },
            { "alm4", "mp3_icon.png" },
            { "dsf", "mp3_icon.png" },
            { "dff", "mp3_icon.png" },
            { "ec3", "mp3_icon.png" },
            { "o_alm4", "mp3_icon.png" },
            { "o_alm5", "mp3_icon.png" },
            { "o_alm6", "mp3_icon.png" },
            { "o_alm7", "mp3_icon.png" },
            { "avi", "avi_icon.png" },
            { "dl", "avi_icon.png" },
            { "dif", "avi_icon.png" },
            { "dv", "avi_icon.png" },
            { "fli", "avi_icon.png" },
            { "m4v", "avi_icon.png" },
            { "ts", "avi_icon.png" },
            { "mpeg", "avi_icon.png" },
            { "mpg", "avi_icon.png" },
            { "mpe", "avi_icon.png" },
            { "mp4", "avi_icon.png" },
            { "vob", "avi_icon.png" },
            { "qt", "avi_icon.png" },
            { "mov", "avi_icon.png" },
            { "mxu", "avi_icon.png" },
            { "webm", "avi_icon.png" },
            { "lsf", "avi_icon.png" },
            { "lsx", "avi_icon.png" },
            { "mkv", "avi_icon.png" },
            { "mng", "avi_icon.png" },
            { "asf", "avi_icon.png" },
            { "asx", "avi_icon.png" },
            { "wm", "avi_icon.png" },
            { "wmv", "avi_icon.png" },
            { "wmx", "avi_icon.png" },
            { "wvx", "avi_icon.png" },
            { "movie", "avi_icon.png" },
            { "wrf", "avi_icon.png" },
            { "navi", "avi_icon.png" },
            { "3gp", "avi_icon.png" },
            { "ram", "avi_icon.png" },
            { "flv", "avi_icon.png" },
            { "f4v", "avi_icon.png" },
            { "rmvb", "avi_icon.png" },
            { "rm", "avi_icon.png" },
            { "qsv", "avi_icon.png" },
            { "mpeg1", "avi_icon.png" },
            { "mpeg2", "avi_icon.png" },
            { "divx", "avi_icon.png" },
            { "xvid", "avi_icon.png" },
            { "mod", "avi_icon.png" },
            { "3g2", "avi_icon.png" },
            { "jpg", "image_palceholder.png" },
            { "jpeg", "image_palceholder.png" },
            { "gif", "image_palceholder.png" },
            { "png", "image_palceholder.png" },
            { "bmp", "image_palceholder.png" },
            { "wbmp", "image_palceholder.png" },
            { "webp", "image_palceholder.png" },
            { "dng", "image_palceholder.png" },
            { "cr2", "image_palceholder.png" },
            { "nef", "image_palceholder.png" },
            { "nrw", "image_palceholder.png" },
            { "arw", "image_palceholder.png" },
            { "rw2", "image_palceholder.png" },
            { "orf", "image_palceholder.png" },
            { "raf", "image_palceholder.png" },
            { "pef", "image_palceholder.png" },
            { "srw", "image_palceholder.png" },
            { "gltf", "image_palceholder.png" },
            { "glb", "image_palceholder.png" },
            { "heic", "image_palceholder.png" },
            { "pdf", "pdf_icon.png" },
            { "doc", "doc_icon.png" },
            { "docx", "doc_icon.png" },
            { "dotx", "doc_icon.png" },
            { "docm", "doc_icon.png" },
            { "dotm", "doc_icon.png" },
            { "wps", "doc_icon.png" },
            { "wpss", "doc_icon.png" },
            { "wpt", "doc_icon.png" },
            { "xls", "xls_icon.png" },
            { "xlsx", "xls_icon.png" },
            { "excl", "xls_icon.png" },
            { "et", "xls_icon.png" },
            { "ett", "xls_icon.png" },
            { "ets", "xls_icon.png" },
            { "xltx", "xls_icon.png" },
            { "xlsm", "xls_icon.png" },
            { "xltm", "xls_icon.png" },
            { "ppt", "ppt_icon.png" },
            { "pot", "ppt_icon.png" },
            { "ppa", "ppt_icon.png" },
            { "pps", "ppt_icon.png" },
            { "pwz", "ppt_icon.png" },
            { "dpt", "ppt_icon.png" },
            { "pptm", "ppt_icon.png" },
            { "ppsm", "ppt_icon.png" },
            { "potm", "ppt_icon.png" },
            { "dps", "ppt_icon.png" },
            { "dpss", "ppt_icon.png" },
            { "pptx", "ppt_icon.png" },
            { "xmind", "xmind_icon.png" },
            { "7z", "7z_icon.png" },
            { "rar", "rar_icon.png" },
            { "jar", "jar_icon.png" },
            { "zip", "zip_icon.png" },
            { "gz", "gz_icon.png" },
            { "tgz", "gz_icon.png" },
            { "dwg", "dwg_icon.png" },
            { "dwt", "dwg_icon.png" },
            { "dxf", "dwg_icon.png" },
            { "key", "key_icon.png" },
            { "pages", "pages_icon.png" },
            { "numbers", "numbers_icon.png" },
            { "md", "md_icon.png" },
            { "apk", "apk_icon.png" },
            { "vcf", "vcf_icon.png" },
            { "theme", "theme_icon.png" },
            { "torrent", "torrent_icon.png" },
            { "ics", "ics_icon.png" },
            { "vcs", "ics_icon.png" },
            { "vmsg", "vmsg_icon.png" },
            { "psd", "psd_icon.png" },
            { "ai", "ai_icon.png" },
            { "exe", "exe_icon.png" },
            { "dmg", "dmg_icon.png" },
            { "vsd", "vsd_icon.png" },
            { "vsdm", "vsd_icon.png" },
            { "vsdx", "vsd_icon.png" },
            { "vss", "vsd_icon.png" },
            { "vst", "vsd_icon.png" },
            { "vstm", "vsd_icon.png" },
            { "vstx", "vsd_icon.png" },
            { "js", "js_icon.png" },
            { "ofd", "ofd_icon.png" },
            { "mdb", "programming.png" },
            { "accdb", "programming.png" },
            { "db", "programming.png" },
            { "css", "programming.png" },
            { "c", "programming.png" },
            { "cpp", "programming.png" },
            { "java", "programming.png" },
            { "py", "programming.png" },
            { "php", "programming.png" },
            { "ini", "programming.png" },
            { "json", "programming.png" },
            { "yaml", "programming.png" },
            { "vue", "programming.png" },
            { "jsx", "programming.png" },
            { "tsx", "programming.png" },
            { "default", "default_icon.png" },
            { "other", "default_icon.png" }
        };

        /// <summary>
        /// Never returns null for a load failure of the mapped icon, because it retries with the
        /// default icon; if that second load also throws, the exception reaches the caller.
        /// </summary>
        public static ImageSource GetIconSource(string iconType)
        {
            // For example " .MP4" is normalized to "mp4" and resolves to "avi_icon.png", while
            // "xyz" resolves to "default_icon.png".
            string fileName = ResolveIconFileName(iconType);

            try
            {
                // Exceptions from a missing or undecodable resource surface here, because
                // CreateIconSource decodes eagerly at EndInit.
                return CreateIconSource(fileName);
            }
            catch (Exception ex)
            {
                // Logs the resolved file name rather than the caller's raw input, so the entry
                // shows which resource failed.
                ChildProcessLog.Info("FileIconResolver", "load icon failed: " + fileName + ", " + ex.Message);
                // This fallback sits outside the try block, so it is not itself guarded.
                return CreateIconSource("default_icon.png");
            }
        }

        /// <summary>
        /// Builds one BitmapImage from a file name relative to IconBaseUri, using the BeginInit and
        /// EndInit pair that BitmapImage requires before its properties are applied.
        /// </summary>
        private static ImageSource CreateIconSource(string fileName)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(IconBaseUri + fileName, UriKind.Absolute);
            // OnLoad decodes the whole image at EndInit instead of on first render, so load errors
            // are thrown inside GetIconSource's try block.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the bitmap read-only, which lets it be used from threads other than
            // the one that created it and avoids change tracking.
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Normalizes free-form input into a table key and always returns a file name, never null.
        /// </summary>
        private static string ResolveIconFileName(string iconType)
        {
            // Null, empty or whitespace-only input becomes "default", which the table maps to
            // default_icon.png. Trim runs before TrimStart, so " ..Txt " becomes "txt". A dot
            // followed by a space, as in ". txt", leaves " txt", which matches no key.
            string normalizedType = string.IsNullOrWhiteSpace(iconType)
                ? "default"
                : iconType.Trim().TrimStart('.').ToLowerInvariant();

            // Declared separately because the out argument is written into it by TryGetValue.
            string fileName;
            // A miss returns the same file as the "default" and "other" keys, so an unknown type
            // and an explicit default look alike to the caller.
            return IconMap.TryGetValue(normalizedType, out fileName)
                ? fileName
                : "default_icon.png";
        }
    }
}
