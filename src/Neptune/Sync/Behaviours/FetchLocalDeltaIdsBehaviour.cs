/*
 * Fills the op data's id lists before batching. For get and commit it reads the ids that have
 * local deltas. For delete it reads every stored id of the subject type. Each handler sets
 * LocalChangedIds, appends those ids to Ids and logs the list as JSON.
 */
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Tools;

namespace quaritor.Neptune.Sync.Behaviours
{
    [PreBatchBehaviour]
    public class FetchLocalDeltaIdsBehaviour<TStoreDelta>: IBehaviour
    {
        private readonly INeptuneStore _store;
        public FetchLocalDeltaIdsBehaviour(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourCommit]
        [PreBatchBehaviour]
        public async Task CommitAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            syncOpData.LocalChangedIds = await SyncDeltaStoreUtil<TStoreDelta>.GetLocalDeltaIds(_store, syncOpData.SubjectType);
            // Adds only ids not already in Ids, so ids gathered by earlier behaviours are not
            // repeated. Except also removes duplicates within the local list.
            syncOpData.Ids.AddRange(syncOpData.LocalChangedIds.Except(syncOpData.Ids));
            pipeContext.AddMessage($"CommitAsync [{syncOpData.LocalChangedIds.Count}] - {syncOpData.LocalChangedIds.Jsonify(true)}");
        }

        [BehaviourGet]
        [PreBatchBehaviour]
        public async Task GetAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {            
            var deltaIds = await SyncDeltaStoreUtil<TStoreDelta>.GetLocalDeltaIds(_store, syncOpData.SubjectType);      
            // Unlike the commit handler, this appends every delta id without checking Ids, so an
            // id already present can appear twice.
            syncOpData.Ids.AddRange(deltaIds);
            syncOpData.LocalChangedIds = deltaIds;
            pipeContext.AddMessage($"FetchDeltaIdBehaviour GetAsync {deltaIds.Count} - {deltaIds.Jsonify(true)}");
        }
        [BehaviourDelete]
        [PreBatchBehaviour]
        public async Task DeleteAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            // Uses all stored object ids, not just the ids that have deltas, so every local item
            // is a candidate in the delete phase.
            var localObjectIds = await _store.GetNIds(syncOpData.SubjectType);
            syncOpData.Ids.AddRange(localObjectIds);
            syncOpData.LocalChangedIds = localObjectIds;
            pipeContext.AddMessage($"FetchDeltaIdBehaviour DeleteAsync {localObjectIds.Count} - {localObjectIds.Jsonify(true)}");
        }
    }
}
