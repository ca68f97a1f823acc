/*
 * Declares a COM enumerator interface whose Next call hands back an IAcSmComponent marshaled as a
 * COM interface pointer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ACSMCOMPONENTS24Lib
{
    /// <summary>
    /// IUnknown-based, so calls go through the vtable in declared order rather than through
    /// IDispatch.
    /// </summary>
    [TypeIdentifier]
    [ComImport]
    [Guid("18509CA0-169A-4554-B954-96179381382E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAcSmEnumComponent
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IAcSmComponent Next();
    }
}
