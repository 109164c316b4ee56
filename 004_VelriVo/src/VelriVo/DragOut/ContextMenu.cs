/*
 * Declares a two-value enum of callback message kinds and imports the shell's IAsyncOperation COM
 * interface by GUID as IUnknown-based, so its five methods must keep this declaration order to
 * match the vtable.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;


namespace VelriVo.DragOut
{
    enum CallbackMessageType
    {
        DownloadFile, //正在下载文件回调
        DragDropStatus //拖拽状态回调
    }
    [ComImport]
    [GuidAttribute("3D8B0590-F691-11d2-8EA9-006097DF5BD4")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAsyncOperation
    {
        void SetAsyncMode([In] int fDoOpAsync);
        void GetAsyncMode(out int pfIsOpAsync);
        void StartOperation([In] IBindCtx pbcReserved);
        void InOperation(out int pfInAsyncOp);
        void EndOperation([In] int hResult, [In] IBindCtx pbcReserved, [In] uint dwEffects);
    }
}
