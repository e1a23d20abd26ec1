/*
 * Turns the deltas the server sent back (RemoteDeltas) into subject objects, one per delta and in
 * delta order. Each delta is applied to the local syncable with the same id, or to a new instance
 * of SubjectType, through its path updates; then the id is set and the timestamps are merged. The
 * commit stage refills the existing Items list with the results, and the get stage assigns a new
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.DataObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Behaviours
{
	public class ProcessReturnDeltasForCommitBehaviour : IBehaviour
	{
		[BehaviourCommit]
		public async Task CommitAsync( SyncOpData syncOpData, PipeContext pipeContext )
		{
			// Process reads RemoteDeltas and LocalSyncableObjects, not Items, so clearing first
			// loses nothing and keeps the same list instance.
			syncOpData.Items.Clear();

			// no longer will be passed to store - process them so
			// the actual objects can be used.
			syncOpData.Items.AddRange( Process( syncOpData ) );

			pipeContext.AddMessage( $"ProcessReturnDeltasForCommitBehaviour CommitAsync {syncOpData.Items.Count}" );

			await Task.CompletedTask;
		}

		[BehaviourGet]
		public async Task GetAsync( SyncOpData context, PipeContext pipeContext )
		{
			context.Items = Process( context );

			pipeContext.AddMessage( $"ProcessReturnDeltasForGetBehaviour GetAsync {context.Items.Count}" );

			await Task.CompletedTask;
		}


		public List<object> Process( SyncOpData syncOpData )
		{
			// A null list counts as empty. With no remote deltas the result is empty, and with no
			// local syncables every delta gets a new object.
			var deltas = syncOpData.RemoteDeltas ?? new List<IStoreDelta>();
			var syncableObjects = syncOpData.LocalSyncableObjects ?? new List<ISyncableObject>();
			var returnObjects = new List<object>();

			foreach ( var storeDelta in deltas )
			{
				// When two deltas share an NId that matches a local object, that one instance is
				// updated twice and appears twice in the result.
				var syncableObject = GetOrCreate( syncOpData.SubjectType, syncableObjects, storeDelta.NId );
				returnObjects.Add( UpdateByJson( storeDelta, syncableObject ) );
			}

			return returnObjects;
		}

		private static ISyncableObject GetOrCreate( Type type, List<ISyncableObject> syncableObjects, string id )
		{
			// The first object whose id equals the delta's NId is used.
			var find = syncableObjects?.Find( x => NeptuneId.Value( x ) == id );
			if ( find == null )
			{
				// SubjectType needs a public parameterless constructor and must implement
				// ISyncableObject, or this line throws.
				find = (ISyncableObject) Activator.CreateInstance( type );
			}

			return find;
		}

		public object UpdateByJson( IStoreDelta delta, ISyncableObject syncable )
		{
			JsonPathPopulator.PopulateObjectWithJsonPaths( delta.Updates, syncable );

			// needs to be set after swap as the swap could otherwise overwrite it.
			NeptuneId.SetValue( syncable, delta.NId );
			// The object's timestamps are merged with the delta's rather than replaced by them.
			syncable.UnixTimeStamps = TimestampsDelta.Merge( syncable.UnixTimeStamps, delta.UnixTimeStamps );

			return syncable;
		}

		private static string ConvertChangeSetJsonify( Dictionary<string, object> changeSet )
		{
			var newtonsoftChangeSet = JsonConvert.SerializeObject( changeSet );
			// Removes every "$." in the serialized text, so a key "$.name" becomes "name".
			var convertedChangeRefsBySyncClass = newtonsoftChangeSet.Replace( "$.", "" );

			return convertedChangeRefsBySyncClass;
		}

		private static string ApplyNewtonSoftJsonPathsValuesToObject( Dictionary<string, object> changeSet, object obj )
		{
			var newtonsoftChangeSet = JsonConvert.SerializeObject( changeSet );

			// Keys are read as top-level member names, not paths, and merged into the existing
			// instance.
			JsonConvert.PopulateObject( newtonsoftChangeSet, obj );

			return newtonsoftChangeSet;
		}

		public string UpdateByQuery<T>( IStoreDelta delta )
		{
			var changeSet = delta.Updates;
			string query = "";

			var idName = SyncId.GetSyncIdName<T>();

			foreach ( var keyValuePair in changeSet )
			{
				// Builds one statement per change entry and joins them with no separator; an empty
				// change set gives "".
				query += $"UPDATE {delta.TableName} SET {keyValuePair.Key} = {keyValuePair.Value} WHERE {idName} = {delta.Id};";
			}

			return query;
		}
	}
}
