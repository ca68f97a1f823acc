/*
 * Collects indented text lines that describe the consumer tree and joins them with newlines.
 * AddTab and RemoveTab move the current depth, and each Add records its text at that depth.
 */
using aux;
using System.Collections.Generic;

namespace input2
{
    public class Input2Log
    {
        private struct TabString
        {
            string text;
            int tabs;

            public TabString(int tabs, string text)
            {
                this.tabs = tabs;
                this.text = text;
            }

            public override string ToString()
            {
                var s = "";

                for (int i = 0; i < tabs; i++)
                {
                    s += "\t";
                }

                // Top-level lines are wrapped in asterisks as headers: depth 0 with "Main" gives
                // *Main*. An empty top-level line stays empty.
                if (tabs == 0 && text != string.Empty)
                {
                    s += "*" + text + "*";
                }
                else
                {
                    s += text;
                }

                return s;
            }

        }
        /// <summary>
        /// Depth applied to the next Add. Callers pair each AddTab with a RemoveTab.
        /// </summary>
        private int tabs;
        List<TabString> log = new List<TabString>();

        public Input2Log()
        {

        }

        public void AddTab()
        {
            tabs++;
        }

        public void Add(string text)
        {
            log.Add(new TabString(tabs, text));
        }

        public void RemoveTab()
        {
            tabs--;
        }

        public override string ToString()
        {
            return log.FormStringGeneric("\n");
        }
    }
}
