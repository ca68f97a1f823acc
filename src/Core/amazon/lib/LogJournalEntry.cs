/*
 * Holds one journal record of a nick, a user and an action, stamped with the local time when it is
 * created, and renders itself as JSON through LitJson.
 */
using LitJson;
using System;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace amazon.lib
{
    [Obfuscation(Exclude = true)]
    class LogJournalEntry
    {
        public string nick;
        public string user;
        public string action;

        DateTime date;

        public static string ver = "v0.241";

        public LogJournalEntry()
        {
            // The stamp is local time, so it depends on the machine's time zone.
            date = DateTime.Now;
        }

        public DateTime GetDate()
        {
            return date;
        }

        public override string ToString()
        {
            return JsonMapper.ToJson(this);
        }
    }
}
