// Members of the sqlite-net fork that the suite was written against and that the served sqlite-net-pcl
// lacks: DropTable(Type), the row-update callback (the fork's SQLiteConnection.OnUpdateRow event, here
// AddUpdateRowHandler/RemoveUpdateRowHandler over sqlite3_update_hook) and GetNullTerminatedUtf8.
// The fork's [NoRowId] is the served [Table(name, WithoutRowId = true)].
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using SQLitePCL;

namespace SQLite
{
    /// <summary>A row of a table was inserted, updated or deleted: op is SQLITE_INSERT/UPDATE/DELETE,
    /// the names are null-terminated UTF-8 strings in native memory, valid during the call only.</summary>
    public delegate void UpdateRowHandler(int op, IntPtr pbase_name, IntPtr ptable_name, long rowid);

    public static class SQLiteConnectionExtensions
    {
        class UpdateHook
        {
            public readonly List<UpdateRowHandler> handlers = new List<UpdateRowHandler>();
            public delegate_update callback;
        }

        static readonly ConditionalWeakTable<SQLiteConnection, UpdateHook> hooks = new ConditionalWeakTable<SQLiteConnection, UpdateHook>();

        public static int DropTable(this SQLiteConnection dbc, Type type)
        {
            return dbc.DropTable(dbc.GetMapping(type));
        }

        public static void AddUpdateRowHandler(this SQLiteConnection dbc, UpdateRowHandler handler)
        {
            UpdateHook hook = hooks.GetValue(dbc, c => new UpdateHook());
            lock (hook)
            {
                hook.handlers.Add(handler);
                if (hook.callback != null)
                    return;
                hook.callback = OnUpdate;
                raw.sqlite3_update_hook(dbc.Handle, hook.callback, hook);
            }
        }

        public static void RemoveUpdateRowHandler(this SQLiteConnection dbc, UpdateRowHandler handler)
        {
            UpdateHook hook;
            if (!hooks.TryGetValue(dbc, out hook))
                return;
            lock (hook)
            {
                hook.handlers.Remove(handler);
                if (hook.handlers.Count > 0 || hook.callback == null)
                    return;
                hook.callback = null;
                raw.sqlite3_update_hook(dbc.Handle, (delegate_update)null, null);
            }
        }

        static unsafe void OnUpdate(object user_data, int type, utf8z database, utf8z table, long rowid)
        {
            UpdateHook hook = (UpdateHook)user_data;
            UpdateRowHandler[] handlers;
            lock (hook)
                handlers = hook.handlers.ToArray();
            fixed (byte* pdatabase = database)
            fixed (byte* ptable = table)
            {
                foreach (UpdateRowHandler handler in handlers)
                    handler(type, (IntPtr)pdatabase, (IntPtr)ptable, rowid);
            }
        }

        public static byte[] GetNullTerminatedUtf8(string s)
        {
            int length = Encoding.UTF8.GetByteCount(s);
            byte[] bytes = new byte[length + 1];
            Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
            return bytes;
        }
    }
}
