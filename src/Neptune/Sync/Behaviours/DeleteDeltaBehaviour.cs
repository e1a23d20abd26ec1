/*
 * Deletes the local delta records for the locally changed ids during the do phase, and logs a
 * count when the store reports deletions. Each record key is the sync class name, a hyphen and the
 * item id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Tools;

namespace quaritor.Neptune.Sync.Behaviours
{
    public class DeleteDeltaBehaviour<TStoreDelta>: IBehaviour
    {
        private readonly INeptuneStore _store;

        public DeleteDeltaBehaviour(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourDo]
        public async Task DoAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            var tableName = SyncClass.GetSyncClassName(syncOpData.SubjectType);
            // For example, class name "Note" and id "42" give the key "Note-42".
            var ids = syncOpData.LocalChangedIds.Select(x=> tableName +"-" + x ).ToList();
            var result = await _store.DeleteAsync(typeof(TStoreDelta), ids);
            if (result.Items?.Count > 0)
            {
                pipeContext.AddMessage($"DeleteDeltaBehaviour {result.Items.Count} deleted");
            }
        }
    }
}
