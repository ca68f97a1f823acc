// Stand-in for AutoCAD's runtime (Autodesk.AutoCAD.Runtime): command and extension attributes, the
// add-in interface the host starts, and the runtime class names of objects (DXF names).
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoPerspective = 8,
        NoMultiple = 16,
        NoTileMode = 32,
        NoPaperSpace = 64,
        Session = 0x200000,
    }

    /// <summary>Marks a method the host registers as a command under GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    }

    /// <summary>The add-in's application object: the host calls Initialize when it loads the assembly.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public Type Type { get; }
        public ExtensionApplicationAttribute(Type type) { Type = type; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public Type Type { get; }
        public CommandClassAttribute(Type type) { Type = type; }
    }

    /// <summary>Runtime class of a database object: its class name and the DXF name it is saved under.</summary>
    public class RXClass
    {
        public string Name { get; }
        public string DxfName { get; }
        public RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
    }

    public class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public virtual void Dispose() { IsDisposed = true; }
    }

    public class RXObject : DisposableWrapper
    {
    }
}
