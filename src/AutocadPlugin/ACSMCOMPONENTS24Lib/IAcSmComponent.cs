/*
 * Declares a COM interop interface, bound by its GUID, that extends IAcSmPersist with a call
 * returning a type name marshaled from a BSTR.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ACSMCOMPONENTS24Lib
{
    /// <summary>
    /// TypeIdentifier makes this declaration type-equivalent to others carrying the same GUID.
    /// </summary>
    [ComImport]
    [Guid("50348BBF-D25A-4D6B-96AD-325E35219313")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IAcSmComponent : IAcSmPersist
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetTypeName();
    }
}
