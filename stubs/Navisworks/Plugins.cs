// Stand-in for Navisworks' plug-in API (Autodesk.Navisworks.Api.Plugins): the attributes a ribbon command
// handler is declared with and its base class; the host asks CanExecuteCommand and calls ExecuteCommand
// when a button is pressed (PluginHost does that here).
using System;
using System.Linq;

namespace Autodesk.Navisworks.Api.Plugins
{
    public enum CallCanExecute { DocumentNotClear, AlwaysCallCanExecute }

    public abstract class Plugin
    {
        public string Id => GetType().GetCustomAttributes(typeof(PluginAttribute), false).Cast<PluginAttribute>().Select(a => a.Name + "." + a.DeveloperId).FirstOrDefault();
    }

    public class CommandState
    {
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsChecked { get; set; }
        public CommandState() { }
        public CommandState(bool enabled) { IsEnabled = enabled; IsVisible = true; }
    }

    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string commandId, params string[] parameters);
        public virtual CommandState CanExecuteCommand(string commandId) => new CommandState(true);
        public virtual bool CanExecuteRibbonTab(string ribbonTabId) => true;
        public virtual bool TryShowCommandHelp(string commandId) => false;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string Name { get; }
        public string DeveloperId { get; }
        public string ToolTip { get; set; }
        public string DisplayName { get; set; }
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RibbonLayoutAttribute : Attribute
    {
        public string Name { get; }
        public RibbonLayoutAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RibbonTabAttribute : Attribute
    {
        public string Id { get; }
        public string DisplayName { get; set; }
        public RibbonTabAttribute(string id) { Id = id; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StringsAttribute : Attribute
    {
        public string Name { get; }
        public StringsAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        public string Id { get; }
        public CallCanExecute CallCanExecute { get; set; }
        public string DisplayName { get; set; }
        public bool CanToggle { get; set; }
        public string Icon { get; set; }
        public string LargeIcon { get; set; }
        public bool LoadForCanExecute { get; set; }
        public string ShortcutWindowTypes { get; set; }
        public string ToolTip { get; set; }
        public CommandAttribute(string id) { Id = id; }
    }

    /// <summary>The host's side: presses a ribbon button of a command handler if its state allows (as Navisworks does).</summary>
    public static class PluginHost
    {
        public static int Press(CommandHandlerPlugin handler, string commandId)
        {
            // Press stands in for the host's ribbon. A command not declared by a CommandAttribute
            // throws. A disabled state gives -1 without running the command. The command's
            // CallCanExecute setting is not consulted, so CanExecuteCommand is asked even when the
            // document is clear. ExecuteCommand is always called with no parameters.
            if (!handler.GetType().GetCustomAttributes(typeof(CommandAttribute), false).Cast<CommandAttribute>().Any(c => c.Id == commandId))
                throw new ArgumentException("No such command: " + commandId);
            var state = handler.CanExecuteCommand(commandId);
            if (!state.IsEnabled)
                return -1;
            return handler.ExecuteCommand(commandId);
        }
    }
}

// Namespaces the plug-in imports whose members it does not call; each holds one of the host's types so
// the namespace exists.
namespace Autodesk.Navisworks.Api.Documents { public enum DocumentFileType { Nwd, Nwf, Nwc } }
namespace Autodesk.Navisworks.Api.DocumentParts { public interface IDocumentPart { } }
namespace Autodesk.Navisworks.Api.DataTools { public class DataTool { } }
namespace Autodesk.Navisworks.Api.Comparison { public enum ComparisonResult { Same, Different } }
