/*
 * Holds a single process-wide static string field.
 */
namespace Evvirel
{
    public struct CheckBoxId
    {
        public static string checkBoxId;
    }
}
