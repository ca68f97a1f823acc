/*
 * Declares a dual COM interface, bound by its GUID, with one call that opens an AcSmDatabase from
 * a file name and another that returns an IAcSmEnumDatabase.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ACSMCOMPONENTS24Lib
{
    [ComImport]
    [Guid("FF31D373-6F52-4E66-AFA3-2547DA803079")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IAcSmSheetSetMgr
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        AcSmDatabase OpenDatabase([In] [MarshalAs(UnmanagedType.BStr)] string filename, [In] bool bFailIfAlreadyOpen = true);
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IAcSmEnumDatabase GetDatabaseEnumerator();
    }
}
