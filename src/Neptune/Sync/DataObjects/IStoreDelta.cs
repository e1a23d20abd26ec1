namespace quaritor.Neptune.Sync.DataObjects
{
    /// <summary>
    /// A Store impl friendly version of SyncDelta
    /// </summary>
    public interface IStoreDelta : IDeltaCommon
    {
        /// <summary>
        /// the target object ID they wish to sync
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The name of the table for Database Stores
        /// One to one with <c>TableIdKey</c>
        /// </summary>
        public string TableName { get; set; }
        
        /// <summary>
        /// The column name of the unique ID for Database Stores
        /// One to one with <c>TableName</c>
        /// </summary>
        public string TableIdKey { get; set; }

        /// <summary>
        /// The modified at of the target object,
        /// used for comparison
        /// </summary>
        public long ModifiedAt { get; set; }

        /// <summary>
        /// Sets a new change value for the sync delta
        /// These changes will be applied if the timestamps are applicable
        /// </summary>
        /// <param name="key">The field name of the value</param>
        /// <param name="value">The value to set on the target object</param>
        public void SetChange(string key, object value);
        
        /// <summary>
        /// Sets a new timestamp value for the delta
        /// This timestamp is used to compare with other deta objects at the clouds sync layer.
        /// The higher these values, the more new the changes
        /// 
        /// Can be set anywhere from the time a user selects to sync on the client device
        /// but also in other similar terms on the cloud when responding to the client device
        /// </summary>
        /// <param name="key">The TIMESTAMPS_* constant for the location of the timestamp</param>
        /// <param name="unixTime">When this action occurred</param>
        public void SetTimeStamp(string key, long unixTime);
    }
}
