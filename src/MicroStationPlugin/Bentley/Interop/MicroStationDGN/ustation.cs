/*
 * Declares the COM interfaces that the MicroStation DGN automation object model exposes to .NET.
 * An Application opens a design file by name or returns the active one, and reports its version
 * string. A DesignFile exposes its ModelReferences and can be closed, and each ModelReference can
 * be activated. The TypeIdentifier and Guid attributes make these type-equivalent local
 * declarations, so the runtime matches each one to the real COM type by its GUID.
 */
namespace Bentley.Interop.MicroStationDGN
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, Guid("DD0B3F5A-E246-4944-A3F8-EB55FE7C8CAC")]
    public interface Application
    {
        /// <summary>
        /// DesignFileName crosses as a BSTR. ReadOnly and V7Action are optional COM parameters, and
        /// MsdV7Action chooses how an older-format file is handled when it is opened.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        DesignFile OpenDesignFile([In, MarshalAs(UnmanagedType.BStr)] string DesignFileName, [In, Optional] bool ReadOnly, [In, Optional] MsdV7Action V7Action);

        DesignFile ActiveDesignFile {[return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

        string Version {[return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [ComImport, TypeIdentifier, Guid("7743AC1C-62A1-42F0-B42D-01B67A6F2E9C")]
    public interface DesignFile
    {
        ModelReferences Models {[return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

        [MethodImpl(MethodImplOptions.InternalCall)]
        void Close();
    }

    [ComImport, TypeIdentifier, Guid("BEA0A0D6-ACF6-4965-8666-02DFC9E1911B")]
    public interface ModelReferences : IEnumerable
    {
        /// <summary>
        /// IndexOrName is marshalled as a VARIANT, so a caller may pass either a numeric index or a
        /// model name to pick a model reference.
        /// </summary>
        ModelReference this[[In, MarshalAs(UnmanagedType.Struct)] object IndexOrName] {[return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [ComImport, Guid("D0529229-7C2D-48E0-B87C-6DFA583F47D4"), TypeIdentifier]
    public interface ModelReference
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Activate();
    }

    /// <summary>
    /// Each member carries an explicit number because the value is passed across COM as an integer
    /// and must match the automation library's numbering.
    /// </summary>
    [Serializable, TypeIdentifier("cf9f97bf-39f2-4b8e-835c-8be9e99daf5b", "Bentley.Interop.MicroStationDGN.MsdV7Action")]
    public enum MsdV7Action
    {
        AskUser = 0,
        UpgradeToV8 = 1,
        Workmode = 3
    }
}
