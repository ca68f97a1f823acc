/*
 * Turns issue web API answers into RFI objects: FromJson reads one JSON object, and ListFromJson
 * reads a list that is either wrapped under "rfis" or given as a bare array, keeping only the
 * entries whose id parses.
 */
using System.Collections.Generic;
using LitJson;

namespace amazon.lib.MarkerWebAPI
{
    /// <summary>An RFI (request for information) of the Procore project linked to the cloud project.</summary>
    public class Rfi
    {
        public long? id;
        public string number;
        public string subject;
        public string status;

        public static Rfi FromJson(JsonData data)
        {
            if (data == null || !data.IsObject)
            {
                return null;
            }
            var rfi = new Rfi();
            long id;
            // The id stays null when "id" is absent, null, or its text isn't a long (a value such
            // as "12a" fails TryParse).
            if (data.ContainsKey("id") && data["id"] != null && long.TryParse(data["id"].ToString(), out id))
            {
                rfi.id = id;
            }
            // Absent or null text fields become empty strings rather than null.
            rfi.number = data.ContainsKey("number") && data["number"] != null ? data["number"].ToString() : string.Empty;
            rfi.subject = data.ContainsKey("subject") && data["subject"] != null ? data["subject"].ToString() : string.Empty;
            rfi.status = data.ContainsKey("status") && data["status"] != null ? data["status"].ToString() : string.Empty;
            return rfi;
        }

        public static List<Rfi> ListFromJson(JsonData data)
        {
            var list = new List<Rfi>();
            // An object without "rfis" falls through as itself, fails IsArray below and gives an
            // empty list.
            var items = data != null && data.IsObject && data.ContainsKey("rfis") ? data["rfis"] : data;
            if (items == null || !items.IsArray)
            {
                return list;
            }
            for (int i = 0; i < items.Count; i++)
            {
                var rfi = FromJson(items[i]);
                // Entries that are not objects, or that have no parsable id, are dropped.
                if (rfi != null && rfi.id.HasValue)
                {
                    list.Add(rfi);
                }
            }
            return list;
        }
    }

    /// <summary>A Procore user who manages RFIs (the one an elevated RFI is assigned to); a null id is the project's default.</summary>
    public class RfiManager
    {
        public long? id;
        public string name;
    }
}
