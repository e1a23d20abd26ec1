/*
 * A delta as stored locally: it adds the table it belongs to, the row key and the modification
 * time, plus setters that write single entries into the inherited maps.
 */
using Newtonsoft.Json;


namespace quaritor.Neptune.Sync.DataObjects;

public class StoreDelta : DeltaCommon, IStoreDelta
{
    [JsonProperty("id")]
    public string Id { get; set; }
    
    [JsonProperty("table_name")]
    public string TableName { get; set; }
    
    [JsonProperty("table_id_key")]
    public string TableIdKey { get; set; }
    
    [JsonProperty("modified_at")]
    public long ModifiedAt { get; set; }

    /// <summary>
    /// Indexer assignment adds the key or overwrites its entry, so repeated calls for one key keep
    /// the last value; SetChange behaves the same way.
    /// </summary>
    public void SetTimeStamp(string key, long unixTime)
    {
        UnixTimeStamps[key] = unixTime;   
    }
    
    public void SetChange(string key, object value)
    {
        Updates[key] = value;   
    }

}
