/*
 * Typed key-value row: each ProjectPropType key has one row, with separate columns for int,
 * string, bool, DateTime and blob values.
 */
using System;
using SQLite;

namespace ralveto.db
{
    public class ProjectProp
    {
        [PrimaryKey]
        public ProjectPropType id { get; set; }
        public int asInt { get; set; }
        public string asString { get; set; }
        public bool asBool { get; set; }
        public DateTime asDateTime { get; set; }
        public byte[] asBlob { get; set; }
    }
}
