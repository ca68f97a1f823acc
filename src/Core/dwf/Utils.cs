/*
 * Runs the callback once for each attribute of the current element, with the reader on that
 * attribute, then returns the reader to the element.
 */
using System.Xml;

namespace dwf
{
    internal static class Utils
    {
        public static void parseAttributes(XmlReader reader, System.Action action)
        {
            while (reader.MoveToNextAttribute())
            {
                action.Invoke();
            }
            reader.MoveToElement(); // back up to element
        }
    }
}
