/*
 * Holds a check box identifier in a static field, shared rather than per instance.
 */
namespace Evvirel
{
    public struct CheckBoxId
    {
        public static string checkBoxId;
    }
}
