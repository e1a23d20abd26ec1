/*
 * Builds, stores and queries delta records for synced objects, with TStoreDelta as the type that
 * deltas are saved and read under. A delta key joins the sync class name and the object id with a
 * hyphen, so a Note with id 42 maps to Note-42. Creating deltas loads the stored originals and any
 * existing deltas and passes them to DeltaProcessUtils without saving; CommitDeltasAsync saves
 * them. Deletes record one delta per id before the items are removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Delta;

namespace quaritor.Neptune.Sync.Tools
{
   public static class SyncDeltaStoreUtil<TStoreDelta>
   {
      public static Task<List<IStoreDelta>> CreateDeltaFromOriginalStoreItemAsync<TSubject>(INeptuneStore store, List<TSubject> items)
      {
         return CreateDeltaFromOriginalStoreItemAsync(store, typeof(TSubject), items.Cast<object>().ToList());
      }

      public static async Task<List<IStoreDelta>> CreateDeltaFromOriginalStoreItemAsync(INeptuneStore store, 
                                                             System.Type subjectType, List<object> items)
      {
         var itemIds = items.Select(x => NeptuneId.Value(x)).ToList();
         var deltaIds = itemIds.Select(x => $"{SyncClass.GetSyncClassName(subjectType)}-{x}").ToList();

         // Original Items
         var originalItemsResult = await store.GetAsync(subjectType, itemIds);
         // Loaded from the store by the same ids, so these are the currently stored versions of
         // the incoming items.
         var originalItems = originalItemsResult.Items;

         //Get local Deltas
         var result = await store.GetAsync(typeof(TStoreDelta), deltaIds);
         var existingDeltas = result.Items.Cast<IStoreDelta>().ToList();

         // Returns deltas that are not yet saved; call CommitDeltasAsync to persist them.
         return DeltaProcessUtils.ProcessItems(subjectType, items, originalItems, existingDeltas);
      }

      public static async Task CommitDeltasAsync(INeptuneStore store, List<IStoreDelta> deltas)
      {
         await store.CommitAsync(typeof(TStoreDelta), deltas.Cast<object>().ToList());
      }

      public static List<IStoreDelta> CreateDeltaItems(System.Type subjectType, List<object> originalItems, 
                                                       List<IStoreDelta> existingDeltas, List<object> updatedItems)
      {
         // Reorders its arguments for ProcessItems, which takes the updated items first, then the
         // originals, then the existing deltas.
         return DeltaProcessUtils.ProcessItems(subjectType, updatedItems, originalItems, 
                                                           existingDeltas);
      }


      // Delete is soft delete still tracks the deletes with deltas
      public static async Task DeleteAsync<TSubject>(INeptuneStore store, List<string> ids, long utcModifiedTime)
      {
         await DeleteAsync(store, typeof(TSubject), ids, utcModifiedTime);
      }

      public static async Task DeleteAsync(INeptuneStore store, System.Type subjectType, 
                                           List<string> ids, long utcModifiedTime)
      {
         // The class name and id member name are resolved once per call; GetSyncIdName throws if
         // the subject type has no member with SyncIdAttribute.
         var tableName = SyncClass.GetSyncClassName(subjectType);
         var idName = SyncId.GetSyncIdName(subjectType);

         var deleteDeltas = new List<IStoreDelta>();
         foreach (var id in ids)
         {
            var delta = DeltaLib.CreateDelta(tableName, idName, id, utcModifiedTime);
            // The deleted and modified times are both set to utcModifiedTime, in the updates and
            // in the timestamp map, so the delta marks the record as deleted at that moment.
            delta.Updates[SyncDTOFields.DELETED_AT] = utcModifiedTime;
            delta.Updates[SyncDTOFields.MODIFIED_AT] = utcModifiedTime;
            delta.UnixTimeStamps[SyncDTOFields.DELETED_AT] = utcModifiedTime;
            delta.UnixTimeStamps[SyncDTOFields.MODIFIED_AT] = utcModifiedTime;
            deleteDeltas.Add(delta);
         }

         // Persist Delete Delta
         await store.CommitAsync(typeof(TStoreDelta), deleteDeltas.Cast<object>().ToList());
         // This runs after the deltas are committed, so if that commit throws, no items are
         // removed.
         await store.DeleteAsync(subjectType, ids);
      }

      // Get local Deltas
      public static async Task<List<IStoreDelta>> GetLocalStoredDeltas(INeptuneStore store, System.Type subjectType, List<string> ids)
      {
         var pkIds = ids.Select(x => $"{SyncClass.GetSyncClassName(subjectType)}-{x}").ToList();

         var sResult = await store.GetAsync(typeof(TStoreDelta), pkIds);
         return sResult.Items.Cast<IStoreDelta>().ToList();
      }

      // Get Subject which may be needed for inteneria.
      public static async Task<List<ISyncableObject>> GetLocalSyncableObjects(INeptuneStore store, System.Type subjectType, 
                                                                               List<string> localChangedIds)
      {
         // Every returned item must implement ISyncableObject, or the cast below throws
         // InvalidCastException.
         var subjectItemsToProcessForLater = await store.GetAsync(subjectType, localChangedIds);

         return subjectItemsToProcessForLater.Items.Cast<ISyncableObject>().ToList();
      }

      public static async Task<List<string>> GetLocalDeltaIds(INeptuneStore store, System.Type subjectType)
      {
         // Fetches only ids, through GetNIds, filtered on table_name equal to the subject's sync
         // class name.
         return await store.GetNIds<TStoreDelta>
                                              (new WhereClauses(new[] { $"table_name = '{SyncClass.GetSyncClassName(subjectType)}'" }));
      }

      public static async Task<List<string>> GetLocalDeltaObjectIds(INeptuneStore store, System.Type subjectType)
      {
         // Passes no id list and filters only by table_name, then returns the NId of each delta
         // that comes back.
         var result = await store.GetAsync(typeof(TStoreDelta), null,
                                                new WhereClauses(new[] { $"table_name = '{SyncClass.GetSyncClassName(subjectType)}'" }));

         var deltaItems = result.Items.Cast<IStoreDelta>().ToList();
         return deltaItems.Select(x => x.NId).ToList();
      }
   }
}
