namespace CopyAndPaste
{
    /// <summary>
    /// The paste helpers' logger name: FileDescriptor logs under this type.
    /// </summary>
    public class CopyAndPasteDLL
    {
    }

    /// <summary>
    /// What a paste tells the host when a file's contents are asked for.
    /// </summary>
    public class CallbackMessage
    {
        public int TaskId { get; set; }
        public int FileStatus { get; set; }
        public bool isshowtransmit { get; set; }
    }
}
