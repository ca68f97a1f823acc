/*
 * Declares the contracts for objects written to the binary export. Each object reports its type
 * tag and format version and writes itself to a BinaryWriter through Save. Components carry an id,
 * an owning scene object, a kind and a parent component. Flags is a bit set whose members are
 * meant to be combined.
 */
using System;
using System.IO;
using vim.Vimexp2;
using vimexp;
using amazon.lib;

namespace vim.Vimexp2
{
    public interface IVIMEXP_Object
    {
        VIMEXP_TYPE VIMEXP_object_type { get; }

        //Version of export format for given object
        UInt16 VIMEXP_object_version { get; }

        /// <summary>
        /// Write class to stream
        /// </summary>
        /// <returns>true if success</returns>
        Boolean Save( System.IO.BinaryWriter writer, vimexp.SceneDef sceneDef );
    }

    /// <summary>
    /// Each member takes its own bit, so POSITION | SCALE is 5 and NONE (0) means no bits are set.
    /// </summary>
    [Flags]
    enum Flags
    {
        NONE = 0,
        POSITION = 1 << 0,
        ROTATION = 1 << 1,
        SCALE = 1 << 2,
        PARENT = 1 << 3,
        PROPS = 1 << 4,
        TRANSLATION_AS_ORIGIN = 1 << 5
    }

    public interface IComponent
    {
        vimexp.Guid Id { get; }

        SceneObject m_Object { get; }

        ComponentType ComponentType { get; }

        IComponent Parent { get; }
    }
}

namespace vimexp
{
    public enum ComponentType
    {
        PROPS,
        POS,
        LIGHT,
        MATERIALS
    };
}
