/*
 * Declares a callback delegate type that receives a single file path string.
 */
namespace VelriVo.FileMonitor
{
    public delegate void FileChangeCallback(string filePath);
}
