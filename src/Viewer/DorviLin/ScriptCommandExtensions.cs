/*
 * Formats a script command as text: JUMP_OVERLAY commands add the overlay sheet's name and
 * viewport index after the type, and every other command type prints only its type.
 */
using System;
using UnityEngine;
using ralveto;
using Object = UnityEngine.Object;

namespace DorviLin
{
    public static class ScriptCommandExtensions
    {
        public static string ToString(this ScriptCommands.Command command)
        {
            switch (command.type)
            {
                case ScriptCommands.Command.CommandType.JUMP_OVERLAY:
                    return $"{command.type} {command.overlaySheet.sheetName} {command.overlaySheet.viewportIndex}";

                default:
                    return $"{command.type}";
            }
        }
    }
}
