/*
 * Builds the two incremental sync queries for a user table: rows changed since a timestamp that
 * are not deleted, and rows deleted since then. Both send condition lists through
 * RemoteServiceQuery with the table's keys, log each page that reports an error, and forward every
 * page to the optional callback.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Remote
{
	public static class UserTableQueries
	{
		public static async Task<QueryResponse<T>> QueryRemoteTableChangesSince<T>(string identityId,
			AccessCredentials accessCredentials, List<string> localChangedIds, long sinceTimeStamp,
			TableMapInfo tableMapInfo, System.Action<QueryResponse<T>, int, int> onQueryResponse = null)
		{
			// The conditions ask for MODIFIED_AT greater than sinceTimeStamp and DELETED_AT less
			// than MODIFIED_AT, so a row with DELETED_AT 200 and MODIFIED_AT 150 fails the second
			// condition.
			var conditions = new Condition[]
			{
				new Condition() { op = "GT", args = new object[] { SyncDTOFields.MODIFIED_AT, sinceTimeStamp } },
				new Condition() { op = "LT", args = new object[] { SyncDTOFields.DELETED_AT, SyncDTOFields.MODIFIED_AT } },
			};

			if ( localChangedIds != null && localChangedIds.Count > 0 )
			{
				// When local changes exist, rows the client changed itself are excluded as well,
				// so local edits are not overwritten.
				var op = new Condition() { op = "NIN", args = new object[] { tableMapInfo.SortKey, localChangedIds } };
				// Resize copies the two conditions into a longer array, so the NIN condition goes
				// last.
				System.Array.Resize( ref conditions, conditions.Length + 1 );
				conditions[conditions.Length - 1] = op;
			}

			return await RemoteServiceQuery.QueryTableDataAsyncTask<T>(identityId,accessCredentials,
				tableMapInfo.TableName,
				tableMapInfo.PrimaryKey,
				tableMapInfo.SortKey,
				null,
				new string[]{tableMapInfo.SortKey, SyncDTOFields.MODIFIED_AT},
				conditions, (response, index, total, items) =>
				{
					if ( response.ErrorCode != 0 )
					{
						Logger.Error("QueryRemoteTableChangesSince: Error: " + response.ErrorMessage);
					}

					onQueryResponse?.Invoke(response, index, total);
				});
		}

		public static async Task<QueryResponse<T>> QueryRemoteTableDeletedSince<T>(string identityId,
			AccessCredentials accessCredentials, long sinceTimeStamp,
			TableMapInfo tableMapInfo, System.Action<QueryResponse<T>, int, int> onQueryResponse = null)
		{
			// GTE is the complement of the changes query's LT, so a row whose DELETED_AT equals
			// its MODIFIED_AT, say both 300, counts as deleted here and not as changed.
			var conditions = new Condition[]
			{
				new Condition() { op = "GTE", args = new object[] { SyncDTOFields.DELETED_AT, SyncDTOFields.MODIFIED_AT } },
				new Condition() { op = "GT", args = new object[] { SyncDTOFields.MODIFIED_AT, sinceTimeStamp } },
			};

			return await RemoteServiceQuery.QueryTableDataAsyncTask<T>(identityId,accessCredentials,
				tableMapInfo.TableName,
				tableMapInfo.PrimaryKey,
				tableMapInfo.SortKey,
				null,
				new string[]{tableMapInfo.SortKey},
				conditions, (response, index, total, items) =>
				{
					if ( response.ErrorCode != 0 )
					{
						Logger.Error("QueryRemoteTableChangesSince: Error: " + response.ErrorMessage);
					}

					onQueryResponse?.Invoke(response, index, total);
				});
		}
	}
}
