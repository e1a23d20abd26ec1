/*
 * Describes how a local type maps to a remote table, and indexes these descriptions by the type's
 * short name.
 */
using System;
using System.Collections.Generic;

namespace quaritor.Neptune.Sync.Remote
{
	public class TableMapInfo
	{
		public Type Type;
		public string TableName;
		public string PrimaryKey;
		public string SortKey;

		public static TableMapInfo From<T>( string tableName, string primaryKey )
		{
			return new TableMapInfo()
			{
				Type = typeof(T),
				TableName = tableName,
				PrimaryKey = primaryKey,
				SortKey = SyncId.GetSyncIdName<T>(),
			};
		}
	}

	public class TableOnlineNameMap : Dictionary<string, TableMapInfo>
	{
		public TableOnlineNameMap(params TableMapInfo[] mappings)
		{
			foreach ( var mapping in mappings )
			{
				// Type.Name has no namespace, so two mapped types with the same short name make
				// Add throw an ArgumentException.
				Add(mapping.Type.Name, mapping);
			}
		}
	}
}
