/*
 * Field keys that SyncDeltaStoreUtil.DeleteAsync writes into the updates and timestamps of delete
 * deltas.
 */
namespace quaritor.Neptune.Sync
{
   public class SyncDTOFields
   {
      public const string MODIFIED_AT = "modified_at";
      public const string DELETED_AT = "_deleted_at";
   }
}
