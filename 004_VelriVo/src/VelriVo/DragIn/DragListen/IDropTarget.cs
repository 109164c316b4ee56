using System.Windows;

namespace VelriVo.DragIn.DragListen
{
    /// <summary>
    /// The same name also exists in VelriVo.DragIn.DragFile; the two are distinct types.
    /// </summary>
    public delegate void dragInfoCallBack(byte[] files);
}
