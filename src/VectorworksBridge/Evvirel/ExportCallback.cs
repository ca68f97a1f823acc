/*
 * Declares the stdcall delegate types that native code passes in as function pointers. VWBridge
 * stores them and later calls back through them.
 */
using System;
using System.Runtime.InteropServices;



namespace Evvirel
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ExportCallback([MarshalAs(UnmanagedType.BStr)] String value);
    /// <summary>
    /// All four values are in/out, so the callee can both read and overwrite the caller's x, y, z
    /// and Angle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProjectOriginCallback([MarshalAs(UnmanagedType.R8), In, Out] ref double x,
                                      [MarshalAs(UnmanagedType.R8), In, Out] ref double y,
                                      [MarshalAs(UnmanagedType.R8), In, Out] ref double z,
                                      [MarshalAs(UnmanagedType.R8), In, Out] ref double Angle);
    /// <summary>
    /// The string arrives as a BSTR. The bool uses default delegate marshalling, which is a 4-byte
    /// Win32 BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ITOnMarkerViewCallback([MarshalAs(UnmanagedType.BStr)] String value, bool useSections);
}
