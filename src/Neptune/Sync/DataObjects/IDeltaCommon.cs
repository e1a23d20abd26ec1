using System.Collections.Generic;

namespace quaritor.Neptune.Sync.DataObjects
{
    /// <summary>
    /// A shared default delta object
    /// </summary>
    public interface IDeltaCommon
    {
        /// <summary>
        /// The neptune object ID tied to this delta
        /// </summary>
        public string NId { get; set; }
        
        /// <summary>
        /// The unix timestamp
        /// These define when operations occurred in Neptune
        /// </summary>
        public TimestampsDelta UnixTimeStamps { get; set; }
        
        /// <summary>
        /// The updated values for the sync process
        /// String key is in form of ObjectType.PropertyName
        /// </summary>
        public Dictionary<string, object> Updates { get; set; }
    }
}
