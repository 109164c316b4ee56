/*
 * Declares COM interop interfaces for the Windows Shell automation objects FolderItem, FolderItems
 * and ShellWindows, with only the members shown, bound by GUID and dispatch id. TypeIdentifier
 * marks them as type-equivalent local definitions. Each interface GUID and member DispId must
 * therefore match the shell's type library for calls to reach the right member.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Shell32
{
    [ComImport]
    [TypeIdentifier]
    [DefaultMember("Name")]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    public interface FolderItem
    {
        /// <summary>
        /// DefaultMember on the interface makes Name the default property, reached through dispatch
        /// id 0.
        /// </summary>
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)][DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In][param: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)][DispId(0)] set; }

        [DispId(1610743812)]
        string Path { [MethodImpl(MethodImplOptions.InternalCall)][DispId(1610743812)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("744129E0-CBE5-11CE-8350-444553540000")]
    public interface FolderItems : System.Collections.IEnumerable
    {
        [DispId(1610743808)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)][DispId(1610743808)] get; }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743811)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem Item([In][Optional][MarshalAs(UnmanagedType.Struct)] object index);

        /// <summary>
        /// Dispatch id -4 is the standard new-enumerator member; the custom marshaler wraps the
        /// returned IEnumVARIANT as an IEnumerator so foreach works over the items.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();

    }
}


namespace SHDocVw
{
    [ComImport]
    [TypeIdentifier]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [DefaultMember("Item")]
    public interface IShellWindows : System.Collections.IEnumerable
    {
        [DispId(1610743808)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)][DispId(1610743808)] get; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Item([In][Optional][MarshalAs(UnmanagedType.Struct)] object index);

        /// <summary>
        /// Both location arguments are passed by reference as VARIANTs; besides the returned
        /// dispatch object, an int comes back through pHWND.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743816)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object FindWindowSW([In][MarshalAs(UnmanagedType.Struct)] ref object pvarloc, [In][MarshalAs(UnmanagedType.Struct)] ref object pvarlocRoot, [In] int swClass, out int pHWND, [In] int swfwOptions);
    }
}
