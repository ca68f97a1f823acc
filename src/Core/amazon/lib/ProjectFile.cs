using System;

namespace amazon.lib {
    /// <summary>
    /// File within a project that we hold onto.
    /// </summary>
    public class ProjectFile {

        /// <summary>
        /// A scene (revision name) is constructed like
        /// "name/time-hash", for example "deck/2019-01-31T14:07:08Z-f4858220"
        /// where name is the name of this project file, and revision is the revision
        /// name/time-hash. The timestamp is first in the revision name so that one can
        /// sort by it. An altnernative would be to make a string where extension is first
        /// but this doesn't give one the ability to sort by date.
        /// </summary>
        const char SceneDelimiter = '/';

        /// <summary>
        /// For asset inheritance, one uses a delimiter to append a tag that describes the
        /// inherited files.
        /// </summary>
        const char Delimiter = '|';

        /// <summary>
        /// File name of this project file in the scene or out of it.
        /// </summary>
        public string name;

        /// <summary>
        /// Revision tag for this file.
        /// </summary>
        public string revision;

        /// <summary>
        /// Default ctor
        /// </summary>
        public ProjectFile() {
        }

        /// <summary>
        /// Construct a project file from a string in form name/revision
        /// </summary>
        /// <param name="str">string in form name/timestamp-hash</param>
        public ProjectFile(string str) {
            if (string.IsNullOrEmpty(str)) {
                throw new System.ArgumentException("Invalid argument to create File for Revision Control!");
            }

            // Exactly one '/' is allowed; a name or revision containing '/' throws, so ToString
            // output round-trips only for such values.
            var parts = str.Split(SceneDelimiter);
            if (parts.Length != 2) {
                throw new System.ArgumentException("Invalid argument to create File for Revision Control!");
            }

            // Either part may be empty, as with "deck/" or "/rev", since only the count of parts
            // is checked.
            this.name = parts[0];
            this.revision = parts[1];
        }


        /// <summary>
        /// Convert to a "name/revision" name.
        /// </summary>
        /// <returns>string</returns>
        public override string ToString() {
            // Null fields concatenate as empty, so a default-built instance yields "/".
            return name + SceneDelimiter + revision;
        }


        /// <summary>
        /// Make a name delimited with a extract timestamp from file dates, like deck|2019-01-31T14:07:08Z
        /// </summary>
        /// <param name="name">file name</param>
        /// <param name="date">file date</param>
        /// <returns>delimited string</returns>
        public static string MakeNameDate(string name, DateTime date) {
            // The "s" format is sortable, with no zone suffix, so "deck|2019-01-31T14:07:08" drops
            // the Kind of the date and reads back as unspecified.
            return name + Delimiter + date.ToString("s");
        }

        /// <summary>
        /// Make a name delimited with extract checksum, like deck|-1192893305
        /// </summary>
        /// <param name="name">file name</param>
        /// <param name="crc">file crc</param>
        /// <returns>delimited string</returns>
        public static string MakeNameCrc(string name, long crc) {
            // A negative checksum keeps its minus sign after the delimiter, as in
            // "deck|-1192893305".
            return name + Delimiter + crc;
        }

        /// <summary>
        /// Delimited concatonate where we use a simple additional section to keep things unique.
        /// </summary>
        public static string Concat(string str, string str2) {
            // Neither argument is escaped, so a '|' inside str2 changes what the extract methods
            // split off later.
            return str + Delimiter + str2;
        }

        /// <summary>
        /// Get the project name only out of "name/revision" construction.
        /// </summary>
        /// <param name="fullName">"project/changeset" string</param>
        /// <returns>"project" string</returns>
        public static string ExtractName(string fullName) {
            // The '|' suffix is tried first, so "deck/rev|tag" yields "deck/rev", not "deck"; '/'
            // is only used when no '|' exists.
            int iSpot = fullName.LastIndexOf(Delimiter);
            if (iSpot < 0) {
                iSpot = fullName.LastIndexOf(SceneDelimiter);
                if (iSpot < 0)
                    throw new System.ArgumentException(string.Format("Invalid argument to get project name for Revision Control: {0}", fullName));
            }

            // Split is at the last delimiter, so "a|b|c" gives "a|b". A delimiter at index 0
            // returns an empty name.
            return fullName.Substring(0, iSpot);
        }


        /// <summary>
        /// Extract extended parts of a filename.
        /// </summary>
        /// <param name="fullName">complete filename with extra parts</param>
        /// <param name="second">out of extra part</param>
        /// <returns>filename</returns>
        public static string ExtractNameAndSecond(string fullName, out string second) {
            int iSpot = fullName.LastIndexOf(Delimiter);
            if (iSpot < 0) {
                iSpot = fullName.LastIndexOf(SceneDelimiter);
                if (iSpot < 0)
                    throw new System.ArgumentException(string.Format("Invalid argument to get project name for Revision Control: {0}", fullName));
            }

            // A trailing delimiter leaves second empty; "deck|2019-01-31T14:07:08" gives
            // "2019-01-31T14:07:08".
            second = fullName.Substring(iSpot + 1);
            return fullName.Substring(0, iSpot);
        }

        /// <summary>
        /// Get the project name and date extension from "name/date" construction. If the second part
        /// is not a date, the returned date is the now date.
        /// </summary>
        /// <param name="fullName">date extended project name</param>
        /// <param name="date">out date</param>
        /// <returns>filename</returns>
        public static string ExtractNameAndDate(string fullName, out DateTime date) {
            string second;
            string str = ExtractNameAndSecond(fullName, out second);
            // TryParse uses the current culture. Any unparsable second part, including an empty
            // one or a checksum, falls back to local now rather than failing.
            if (!DateTime.TryParse(second, out date)) {
                date = DateTime.Now;
            }

            return str;
        }
    }
}
