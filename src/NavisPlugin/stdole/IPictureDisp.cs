/*
 * Declares a local COM interop copy of the OLE picture dispatch interface, tied to the real type
 * by its GUID through TypeIdentifier type equivalence.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace stdole
{
    [ComImport, TypeIdentifier, Guid("7BF80981-BF32-101A-8BBB-00AA00300CAB")]
    [DefaultMember("Handle")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPictureDisp
    {
        /// <summary>
        /// DispId 0 makes Handle the default property.
        /// </summary>
        [DispId(0)]
        int Handle
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            get;
        }
    }
}
