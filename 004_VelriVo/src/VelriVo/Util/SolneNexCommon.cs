/*
 * Static helpers for native interop: reading a null-terminated UTF-8 string from a pointer,
 * testing whether a path names an existing file or folder, and copying a string into unmanaged
 * ANSI memory.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VelriVo.Util
{
    public static class SolneNexCommon
    {
        /// <summary>
        /// Reads a null-terminated UTF-8 string; a null pointer gives "".
        /// </summary>
        public static string Utf8PtrToString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return "";
            int length = 0;
            // Counts bytes up to the first zero byte, so the terminator itself is neither copied
            // nor decoded.
            while (Marshal.ReadByte(ptr, length) != 0)
                length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public static bool IsExistingFilePath(string path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) && (File.Exists(path) || Directory.Exists(path));
            }
            catch
            {
                // Any exception from the existence checks, such as one for a malformed path, is
                // reported as false.
                return false;
            }
        }

        /// <summary>
        /// The caller frees the result with Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr MarshalStringToHGlobalAnsi(string text)
        {
            // Null is sent as an empty string, so the caller gets a pointer to a lone zero byte
            // rather than IntPtr.Zero.
            return Marshal.StringToHGlobalAnsi(text ?? "");
        }
    }
}
