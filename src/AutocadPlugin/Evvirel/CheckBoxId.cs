/*
 * Holds one static string that is shared rather than stored per instance.
 */
using System;

namespace Evvirel
{
    public struct CheckBoxId
    {
        public static String checkBoxId;
    }
}
