/*
 * Declares a dual COM interface, matched by its GUID, that enumerates AcSmDatabase objects; the
 * runtime forwards each call to the native object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ACSMCOMPONENTS24Lib
{
    [ComImport]
    [Guid("05F995EC-1FE5-4876-8581-EF49A9CEE7BD")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IAcSmEnumDatabase
    {
        /// <summary>
        /// Next hands back the database as a COM interface pointer, not a copied value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        AcSmDatabase Next();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Reset();
    }
}
