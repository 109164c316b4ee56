/*
 * Declares an internal class with only an empty constructor and no state.
 */
namespace CopyAndPaste
{
    class FileDescriptorMgr
    {
        public FileDescriptorMgr()
        {
        }
    }
}
