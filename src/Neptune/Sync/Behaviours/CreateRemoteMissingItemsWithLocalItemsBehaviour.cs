/*
 * Finds the items of the subject type that are stored locally but absent from the remote
 * changed-id list, and builds deltas for them by comparing each stored item with a blank new
 * instance. It then commits those deltas to the store under the delta type. The behaviour runs at
 * commit time and passes the id filtering and the delta building to the static support class. The
 * generic overloads of that class pass typeof(T) to the Type-based versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Store;

namespace quaritor.Neptune.Sync.Behaviours
{
    [PreBatchBehaviour]
    public class CreateRemoteMissingItemsWithLocalItemsBehaviour<TStoreDelta>: IBehaviour
    {
        private readonly INeptuneStore _store;

        public CreateRemoteMissingItemsWithLocalItemsBehaviour(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourCommit]
        [PreBatchBehaviour]
        public async Task CommitAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            // RemoteChangedIds must already be filled by an earlier behaviour. The result is every
            // local id not in that list: local [a, b, c] against remote [b] gives [a, c].
            var idsNotOnServer = await SyncRemoteMissingItemsSupport.GetFilteredIds(syncOpData.SubjectType, _store, syncOpData.RemoteChangedIds);
            // If every local id already appears remotely, only a message is logged and nothing is
            // committed.
            if (!idsNotOnServer.Any())
            {
                pipeContext.AddMessage($"No missing items found online\nRemoteIds: {syncOpData.RemoteChangedIds.Count()}");
                return;
            }
            var newDeltas = await SyncRemoteMissingItemsSupport.CreateRemoteMissingItemsWithLocalItems(syncOpData.SubjectType, _store, idsNotOnServer);
            pipeContext.AddMessage($"Created Deltas {newDeltas.Count()} for Items not found online and missing local Delta's\nRemoteIds: {syncOpData.RemoteChangedIds.Count()}");
            // Skips the store commit when building the deltas produced nothing.
            if (newDeltas.Count <= 0) return;
            // The deltas are committed under the TStoreDelta type, as a list of plain objects.
            await _store.CommitAsync(typeof(TStoreDelta), newDeltas.Cast<object>().ToList());
        }
    }

    public static class SyncRemoteMissingItemsSupport
    {
        public static async Task<List<string>> GetFilteredIds<T>(INeptuneStore store, List<string> filterIds)
        {
            return await GetFilteredIds(typeof(T), store, filterIds);
        }

        public static async Task<List<string>> GetFilteredIds(Type subjectType, INeptuneStore store, List<string> filterIds)
        {
            var localStoredIds = await store.GetNIds(subjectType).ConfigureAwait(false);
            // Except also drops duplicates, so local [a, a, b] against [b] gives [a].
            var ids = localStoredIds.Except(filterIds).ToList();
            // Returns either the filtered list or a new empty list, never null.
            if (ids.Any()) return ids;
            return new List<string>();
        }

        public static async Task<List<IStoreDelta>> CreateRemoteMissingItemsWithLocalItems<T>(INeptuneStore store, List<string> idsNotOnServer)
        {
            return await CreateRemoteMissingItemsWithLocalItems(typeof(T), store, idsNotOnServer);
        }

        public static async Task<List<IStoreDelta>> CreateRemoteMissingItemsWithLocalItems(Type subjectType, INeptuneStore store, List<string> idsNotOnServer)
        {
            var itemsResult = await store.GetAsync(subjectType, idsNotOnServer);
            // Creates one blank instance per fetched item through the parameterless constructor.
            // Activator.CreateInstance throws if subjectType has none.
            var dummyEmptyItems = itemsResult.Items.Select(x => System.Activator.CreateInstance(subjectType)).ToList();
            var noDeltas = new List<IStoreDelta>();
            // Passes the fetched items, a blank list of the same length and an empty
            // existing-delta list, so the deltas are built only from the item-versus-blank
            // comparison.
            return Delta.DeltaProcessUtils.ProcessItems(subjectType ,itemsResult.Items, dummyEmptyItems, noDeltas);
        }
    }
}
