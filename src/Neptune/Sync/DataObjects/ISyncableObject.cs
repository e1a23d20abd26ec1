using quaritor.Neptune.Core;

namespace quaritor.Neptune.Sync.DataObjects
{
    /// <summary>
    /// INeptuneObject which has timestamps
    /// </summary>
    public interface ISyncableObject : INeptuneObject
    {
        /// <summary>
        /// Timestamps that are compared when deciding which changes are newer.
        /// </summary>
        public TimestampsDelta UnixTimeStamps { get; set; }
    }
}
