/*
 * Declares local COM interop views of two sheet set interfaces: a manager that opens a sheet set
 * database from a file name or returns an enumerator, and that enumerator, which yields databases
 * one at a time and can restart. ComImport with TypeIdentifier lets the runtime match these
 * declarations to the real COM interfaces by GUID, so the GUIDs and member signatures must stay
 * unchanged.
 */
namespace ACSMCOMPONENTS22Lib {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Dispatch-based interface, so calls go through IDispatch rather than a managed
    /// implementation.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("E309863E-E18F-4372-9D16-B22A12481417")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface IAcSmEnumDatabase {
        
        /// <summary>
        /// InternalCall leaves the body to the runtime's COM bridge, and the result is marshaled
        /// back as a COM interface pointer typed as AcSmDatabase.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        AcSmDatabase Next();
        
        /// <summary>
        /// Restarts the enumeration so the next call to Next begins again from the start.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Reset();
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("9FF14A23-4053-4DB1-B547-5AB4F732FB4D")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface IAcSmSheetSetMgr {
        
        /// <summary>
        /// The file name is marshaled as a BSTR, and bFailIfAlreadyOpen is true when a caller omits
        /// it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        AcSmDatabase OpenDatabase([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string filename, [System.Runtime.InteropServices.InAttribute()] bool bFailIfAlreadyOpen = true);
        
        /// <summary>
        /// Returns an IAcSmEnumDatabase, which is walked with Next and Reset.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        IAcSmEnumDatabase GetDatabaseEnumerator();
    }
}
