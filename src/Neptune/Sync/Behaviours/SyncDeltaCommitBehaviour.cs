using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Stores.Memory;

namespace quaritor.Neptune.Sync.Behaviours
{
	public class SyncDeltaCommitBehaviour<TStoreDelta> : IBehaviour
	{
		private INeptuneStore _store;
		private readonly NeptuneCache _cache;

		/// <summary>
		/// Getter for the timestamp to use when deleting
		/// </summary>
		public Func<uint> UTCUnixTimStampNow { get; set; } = () => (uint) DateTime.UtcNow.ToUnixTime();

		public SyncDeltaCommitBehaviour( INeptuneStore store, NeptuneCache cache = null )
		{
			_store = store;
			_cache = cache;
		}

        public void SetStore( INeptuneStore store)
        {
            _store = store;
        }

		[BehaviourCommit]
		public async Task CommitAsync( IItems context, PipeContext pipeContext )
		{
			// The originals are the items' last saved state, read from the cache when one is given;
			// deltas always come from and go to _store.
			var ids = context.Items.Select( x => NeptuneId.Value( x ) ).ToList();
			var deltas = _cache == null
				? await SyncDeltaStoreUtil<TStoreDelta>.CreateDeltaFromOriginalStoreItemAsync( _store, context.SubjectType, context.Items )
				: SyncDeltaStoreUtil<TStoreDelta>.CreateDeltaItems( context.SubjectType, _cache.Get( context.SubjectType, ids ),
					await SyncDeltaStoreUtil<TStoreDelta>.GetLocalStoredDeltas( _store, context.SubjectType, ids ), context.Items );

			var result = await _store.CommitAsync( typeof(TStoreDelta), deltas.Cast<object>().ToList() );

			// The cache is updated only after the store commit completes, so a commit that throws
			// leaves the cache untouched.
			_cache?.AddRange( context.Items, context.SubjectType );

			pipeContext.AddMessage( $"Deltas Updated[{deltas.Count}] StoreAdded[{result.Added?.Count ?? 0}] StoreUpdated[{result.Updated?.Count ?? 0}]" );
		}

		[BehaviourDelete]
		public async Task DeleteAsync( IItems context, PipeContext pipeContext )
		{
			// Every id in one delete call shares the same timestamp. The getter can be replaced to
			// fix the time.
			var utcModifiedTime = UTCUnixTimStampNow();

			await SyncDeltaStoreUtil<TStoreDelta>.DeleteAsync( _store, context.SubjectType, context.Ids, utcModifiedTime );
		}

		[BehaviourGet]
		public async Task GetAsync( IItems context, PipeContext pipeContext )
		{
			if ( _cache == null )
			{
				return;
			}

			// The cache holds the subject items themselves.
			var cachedItems = _cache.Get( context.SubjectType, context.Ids );

			var cachedIds = cachedItems.Select( x => NeptuneId.Value( x ) ).ToList();
			var missingIds = context.Ids.Except( cachedIds ); // Get the items that are not in the cache
			if ( missingIds?.Count() <= 0 )
			{
				return;
			}

			// Get items from store
			var sr = await _store.GetAsync( context.SubjectType, context.Ids );
			if ( sr.Items?.Count <= 0 || sr.Items == null )
			{
				return;
			}

			_cache.AddRange( sr.Items, context.SubjectType ); // put them in the cache
		}
	}
}
