using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Behaviours
{
	/// <summary>
	/// Util for fetching remote changes.
	/// For use in the client side in a standard commit
	/// </summary>
	public static class RemoteFetchUtil
	{
		/// <summary>
		/// Get all of the remote changes since the given timestamp.
		/// Updates the SyncOpData
		/// 
		/// Assumung the syncOpData has the following:-
		/// - IdentityId
		/// - Credentials
		/// - SinceTimestamp
		/// - TableMapInfo
		/// 
		/// Will populate the following in the syncOpData:-
		/// - RemoteChangedIds
		/// </summary>
		/// <param name="syncOpData"></param>
		/// <returns></returns>
		public static async Task<QueryResponse<DeltaDTO>> GetRemoteChangesSince( SyncOpData syncOpData )
		{
			// The local changed ids are passed to the query as well as used for the Except below,
			// so the response may include them.
			var response = await UserTableQueries.QueryRemoteTableChangesSince<DeltaDTO>(
				syncOpData.IdentityId, 
				syncOpData.Credentials, 
				syncOpData.LocalChangedIds,
				syncOpData.SinceTimeStamp, 
				syncOpData.TableMapInfo );

			var queriedIds = response.Items
				.Select( x => x.NId )
				.ToList();

			// Ids changed both locally and remotely are dropped here, so RemoteChangedIds holds
			// only ids changed remotely alone. Example: queried {a,b,c} with local {b} gives
			// {a,c}.
			syncOpData.RemoteChangedIds = queriedIds
				.Except( syncOpData.LocalChangedIds )
				.ToList();

			return response;
		}

		/// <summary>
		/// Same query without touching any SyncOpData; the caller handles filtering against local
		/// changes.
		/// </summary>
		public static async Task<QueryResponse<DeltaDTO>> GetRemoteChangesSince( string identityId, AccessCredentials credentials, List<string> localChangedIds, uint sinceTimeStamp, TableMapInfo tableMapInfo )
		{
			return await UserTableQueries.QueryRemoteTableChangesSince<DeltaDTO>(
				identityId,
				credentials,
				localChangedIds,
				sinceTimeStamp,
				tableMapInfo );
		}

		public static async Task<QueryResponse<DeltaDTO>> GetRemoteDeleteChangesSince( SyncOpData syncOpData )
		{
			var response = await UserTableQueries.QueryRemoteTableDeletedSince<DeltaDTO>(
				syncOpData.IdentityId,
				syncOpData.Credentials,
				syncOpData.SinceTimeStamp,
				syncOpData.TableMapInfo
				);

			var queriedIds = response.Items
				.Select( x => x.NId )
				.ToList();

			// Replaced, not merged, on each call.
			syncOpData.RemoteDeletedIds = queriedIds;
			// Deleted ids are appended to Ids without duplicates, so ids already present stay once
			// and in their original order.
			syncOpData.Ids.AddRange( queriedIds.Except( syncOpData.Ids ) );

			return response;
		}
	}
}
