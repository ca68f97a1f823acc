/*
 * Declares row types that sqlite-net maps to tables of a scene database, plus helpers that detect
 * the property-table layout, tune a connection and recreate the table set. GetPropVer picks v3
 * when a PropertyKeysValues3 table has columns. GetTables builds the list for a version, and
 * InitTables drops and then recreates every listed table, which erases its rows.
 */
using SQLite;
using System.Collections.Generic;

namespace ralveto.db
{
	public class ObjectsInSceneHierarchy
	{
		public long EvvirelId { get; set; }
		public string Guid { get; set; }
		public long ParentObject { get; set; }
		public long Properties { get; set; }
		public string AuthoringToolId { get; set; }
		public uint BlobId { get; set; }
	}
	public class ObjIfcGuid
	{
		public long EvvirelId { get; set; }
		public string IfcGuid { get; set; }
	}
	/// <summary>
	/// SQLite requires a primary key on WITHOUT ROWID tables, so each class marked this way
	/// declares one and rows are stored ordered by it.
	/// </summary>
	[Table("ObjectData", WithoutRowId = true)]
	public class ObjectData
	{
		[PrimaryKey]
		public uint Id { get; set; }
		public byte[] data { get; set; }
	}
	[Table("ObjectPropertiesHierarchy", WithoutRowId = true)]
	public class ObjectPropertiesHierarchy
	{
		[PrimaryKey]
		public long Id { get; set; }
		public long ParentProperties { get; set; }
	}
	public class PropertyKeysValues
	{
		public long Id { get; set; }
		public uint GroupKeyId { get; set; }
		public uint KeyId { get; set; }
		public uint ValueId { get; set; }
	}
	public class Properties
	{
		public long PropId { get; set; }
		public uint gkvId { get; set; }
	}
	public class PropertyKeysValues3
	{
		[PrimaryKey]
		public uint Id { get; set; }
		public uint GroupKeyId { get; set; }
		public uint KeyId { get; set; }
		public uint ValueId { get; set; }
	}
	[Table("StringsDictionary", WithoutRowId = true)]
	public class StringsDictionary
	{
		[PrimaryKey]
		public uint Id { get; set; }
		public string Value { get; set; }
	}
	public class UserPropertyKeysValues
	{
		public string Guid { get; set; }
		public uint GroupKeyId { get; set; }
		public uint KeyId { get; set; }
		public uint ValueId { get; set; }
	}

	public class GridData
	{
		public string name { get; set; }
		public byte[] data { get; set; }
	}


	public class LevelData
	{
		[PrimaryKey]
		public int Id { get; set; }
		public byte[] data { get; set; }
	}
	public static class Utils
	{

		/// <summary>
		/// A missing table reports no columns, so the result falls back to v2.
		/// </summary>
		public static PropVer GetPropVer(SQLiteConnection db)
		{
			List<SQLiteConnection.ColumnInfo> cis = db.GetTableInfo("PropertyKeysValues3");
			return (cis != null && cis.Count > 0) ? PropVer.v3 : PropVer.v2;
		}

		/// <summary>
		/// Trades durability for speed: synchronous OFF skips syncing to disk, and temp_store keeps
		/// temporary data in memory. page_size only takes effect before the database is first
		/// written. The transaction is left open, so the caller must commit it.
		/// </summary>
		public static void TuneAndStart(SQLite.SQLiteConnection dbProps)
		{
			var com = dbProps.CreateCommand("PRAGMA page_size=4096");
			com.ExecuteNonQuery();
			com = dbProps.CreateCommand("PRAGMA synchronous=OFF");
			com.ExecuteNonQuery();
			com = dbProps.CreateCommand("PRAGMA temp_store=MEMORY");
			com.ExecuteNonQuery();

			dbProps.BeginTransaction();//start writing here

		}

		/// <summary>
		/// Order: fixed tables, then customTypes, then the version's property tables. v3 adds
		/// PropertyKeysValues3 and Properties; otherwise PropertyKeysValues is added.
		/// </summary>
		internal static List<System.Type> GetTables(ralveto.db.PropVer prop_ver, List<System.Type> customTypes = null)
		{
			List<System.Type> tables = new List<System.Type>{ typeof(ObjectsInSceneHierarchy),
						typeof(ObjectPropertiesHierarchy),
						typeof(ObjectData),
						typeof(StringsDictionary),
						typeof(GridData),
						typeof(LevelData)
			};
			if (customTypes != null)
				tables.AddRange(customTypes);
			if (prop_ver == PropVer.v3)
			{
				tables.Add(typeof(ralveto.db.PropertyKeysValues3));
				tables.Add(typeof(ralveto.db.Properties));
			}
			else
				tables.Add(typeof(ralveto.db.PropertyKeysValues));

			return tables;
		}

		/// <summary>
		/// Drops every listed table before creating any; tables of the other version are not in the
		/// list and are not dropped.
		/// </summary>
		public static void InitTables(SQLiteConnection dbc, PropVer prop_ver = db.PropVer.v3, List<System.Type> customTypes = null)
		{
			var tables = ralveto.db.Utils.GetTables(prop_ver, customTypes);
			foreach (var table in tables)
			{
				dbc.DropTable(table);
			}
			foreach (var table in tables)
			{
				dbc.CreateTable(table);
			}
		}

	}
}
