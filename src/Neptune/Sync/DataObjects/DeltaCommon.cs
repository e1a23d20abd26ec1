/*
 * Holds a delta's record id, its per-field timestamps and its changed values; both maps start
 * empty, so subclasses can write entries into them straight away.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace quaritor.Neptune.Sync.DataObjects;

public class DeltaCommon : IDeltaCommon
{    
    [JsonProperty("nid"), NeptuneId]
    public string NId { get; set; }
    
    [JsonProperty("timestamps")]
    public TimestampsDelta UnixTimeStamps { get; set; } = new();
    
    [JsonProperty("updates")]
    public Dictionary<string, object> Updates { get; set; } = new();
}
