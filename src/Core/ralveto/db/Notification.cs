using System;
using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// Used for message passing from libvim into the viewer UI.
    /// Messages are just appended (when a notification-producing event happens).
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// 64-bit key, so the append-only log does not run out of ids.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public Int64 id { get; set; }
        public String uuid { get; set; }
        /// <summary>
        /// Holds a TypeEnum value stored as a plain integer.
        /// </summary>
        public Int32 type { get; set; }
        public DateTime created { get; set; }
        /// <summary>
        /// Set once the viewer has shown the message.
        /// </summary>
        public bool readed { get; set; }
        public byte[] body { get; set; }

        public enum TypeEnum
        {            
            MarkerError = 0,           
        }        
    }
}
