/*
 * Loads the stored deltas and syncable objects for the locally changed ids into the op data, so
 * later commit behaviours have something to send. It reads LocalChangedIds, which
 * FetchLocalDeltaIdsBehaviour sets earlier in the commit pipeline. That means it must run after
 * that behaviour.
 */
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Tools;

namespace quaritor.Neptune.Sync.Behaviours
{
    public class FetchLocalDeltasBehaviour<TStoreDelta>: IBehaviour
    {
        private readonly INeptuneStore _store;

        public FetchLocalDeltasBehaviour(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourCommit]
        public async Task CommitAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            pipeContext.AddMessage("FetchLocalDeltasBehaviour CommitAsync");
            // The deltas become SendToServerDeltas, the payload for the send behaviour that
            // follows.
            syncOpData.SendToServerDeltas = await SyncDeltaStoreUtil<TStoreDelta>.GetLocalStoredDeltas(_store, syncOpData.SubjectType, syncOpData.LocalChangedIds);
            // The syncable objects are loaded for the same id list, so both collections refer to
            // the same items.
            syncOpData.LocalSyncableObjects = await SyncDeltaStoreUtil<TStoreDelta>.GetLocalSyncableObjects(_store, syncOpData.SubjectType, syncOpData.LocalChangedIds);
            pipeContext.AddMessage($"LocalChangedIdsCount[{syncOpData.LocalChangedIds.Count}], LocalSyncableObjects[{syncOpData.LocalSyncableObjects.Count}], SentToServerDeltas[{syncOpData.SendToServerDeltas.Count}]");
        }

    }
}
