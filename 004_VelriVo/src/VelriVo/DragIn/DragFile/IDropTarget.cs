using System.Windows;

namespace VelriVo.DragIn.DragFile
{
    /// <summary>
    /// The same name also exists in VelriVo.DragIn.DragListen; the two are distinct types.
    /// </summary>
    public delegate void dragInfoCallBack(byte[] files);
    public delegate void dragPointCallBack(string json);
}
