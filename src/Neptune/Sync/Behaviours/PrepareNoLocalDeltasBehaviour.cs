using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Delta;
using quaritor.Neptune.Sync.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Behaviours
{
	/// <summary>
	/// Prepare the deltas that have no local changes in them before they go to the remote.
	/// </summary>
	public class PrepareNoLocalDeltasBehaviour : IBehaviour
	{
		// syncOpData.RemoteChangedIds - ids which have update deltas on the remote server

		// if there are changed ids on the remote that have no local changes then 
		// 		we need to send a send a blank delta up to the server so the server can process that delta with no updates.
		//      we need to create blank empty deltas on the client side that only have the NId and the Timestamps (empty) for this.

		private readonly INeptuneStore _store;

		public PrepareNoLocalDeltasBehaviour( INeptuneStore store )
		{
			_store = store;
		}

		[BehaviourGet]
		public async Task GetAsync( SyncOpData syncOpData, PipeContext pipeContext )
		{
			// Remote ids that have deltas
			var remoteDeltaIds = syncOpData.RemoteChangedIds;

			// All local ids of that type which have deltas
			var localDeltaIds = await GetLocalDeltaIds( _store, syncOpData.SubjectType );

			// local Ids that are covered by this op,  intersected with remote covered by the op
			var idsWithLocalChanges = localDeltaIds.Intersect( remoteDeltaIds ).ToList();

			// Get known local changes from the store.
			var localSyncables = await GetKnownLocalSyncableObjectsSyncInfo( syncOpData.SubjectType, remoteDeltaIds );

			// Remote ids that have no local change count
			var idsWithNoLocalChanges = remoteDeltaIds.Except( idsWithLocalChanges ).ToList();

			// Create deltas for the remote ids that have no local changes, so they can be processed at the server
			var dummyDeltas = CreateEmptyResolverDeltasForRemoteResolving( syncOpData.SubjectType, idsWithNoLocalChanges, localSyncables );
			// update the object timestamp ( this is used by update strategies and won't be present in empty deltas )
			MergeKnownTimeStampsIntoLocalDeltaTimeStamps( dummyDeltas, localSyncables );

			// Falls back to an empty list so later steps never meet a null LocalSyncableObjects.
			syncOpData.LocalSyncableObjects = localSyncables?.Values?.ToList() ?? new List<ISyncableObject>();
			// This assignment replaces SendToServerDeltas, so whatever it held before is
			// discarded.
			syncOpData.SendToServerDeltas = dummyDeltas;

			var message = $"syncOpRemoteIds[{syncOpData.RemoteChangedIds.Count}] remoteIds[{remoteDeltaIds.Count}] localSyncables[{localSyncables.Count}], dummyDeltas[{dummyDeltas.Count}]";
			pipeContext.AddMessage( message );
		}

		/// <summary>
		/// Get known local syncables
		/// - Get the actual objects from the local store
		/// </summary>
		/// <param name="subjectType"></param>
		/// <param name="ids"></param>
		/// <returns></returns>
		private async Task<Dictionary<string, ISyncableObject>> GetKnownLocalSyncableObjectsSyncInfo( Type subjectType, List<string> ids )
		{
			var syncId = SyncId.GetSyncIdName( subjectType );

			var sResult = await _store.GetAsync( subjectType, ids );
			var syncables = sResult.Items;

			// ToDictionary throws if the store returns two objects with the same NId.
			return syncables.ToDictionary( x => NeptuneId.Value( x ), y => y as ISyncableObject );
		}

		private async Task<List<string>> GetLocalDeltaIds( INeptuneStore store, Type subjectType )
		{
			var className = SyncClass.GetSyncClassName( subjectType );

			// The class name is placed straight into the where clause text, so the clause depends
			// on exactly what GetSyncClassName returns.
			var deltaIds = await store.GetNIds( NeptuneSync.StoreDeltaType,
				new WhereClauses(
					$"table_name = '{className}'" ) );
			return deltaIds
				.Select( x => NeptuneId.Value( x ) )
				.ToList();
		}

		// Create deltas for the remote ids that have no local changes, so they can be processed at the server
		private List<IStoreDelta> CreateEmptyResolverDeltasForRemoteResolving( Type subjectType, List<string> idsWithNoLocalChanges, Dictionary<string, ISyncableObject> knownSyncables )
		{
			var dummyDeltas = new List<IStoreDelta>();
			foreach ( var id in idsWithNoLocalChanges )
			{
				// An id the store doesn't hold gives a null object, and the delta then carries -1
				// as its client timestamp.
				var syncableObject = knownSyncables.TryGetValue( id, out var x ) ? x : null;

				var tableName = SyncClass.GetSyncClassName( subjectType );
				var idName = SyncId.GetSyncIdName( subjectType );

				var clientLocalTimeStamp = syncableObject?.ModifiedAt ?? -1;

				var delta = DeltaLib.CreateDelta( tableName, idName, id, clientLocalTimeStamp );
				// Cleared so the delta carries no field updates, only its id and timestamps.
				delta.Updates.Clear();

				// Every timestamp is set to -1 for this subject type, then merged with whatever
				// the new delta already holds.
				var latestTimeStamps = TimestampsDelta.Create( subjectType, -1 );
				delta.UnixTimeStamps = TimestampsDelta.Merge( delta.UnixTimeStamps, latestTimeStamps );

				dummyDeltas.Add( delta );
			}

			return dummyDeltas;
		}

		private void MergeKnownTimeStampsIntoLocalDeltaTimeStamps( List<IStoreDelta> deltas, Dictionary<string, ISyncableObject> localSyncables )
		{
			foreach ( var delta in deltas )
			{
				// The object's own timestamps are merged over the delta's -1 placeholders, so
				// update strategies see the stored values. An unknown id keeps its placeholders.
				var syncableObject = localSyncables.TryGetValue( delta.NId, out var x ) ? x : null;

				var deltaTimeStamps = delta.UnixTimeStamps;
				var syncableTimeStamps = syncableObject?.UnixTimeStamps ?? new TimestampsDelta();

				delta.UnixTimeStamps = syncableTimeStamps.Merge( deltaTimeStamps );
			}
		}
	}
}
