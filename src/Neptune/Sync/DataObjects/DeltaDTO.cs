/*
 * A delta without the store's bookkeeping fields, built from any store delta by a JSON round trip.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace quaritor.Neptune.Sync.DataObjects;

public class DeltaDTO : IDeltaCommon
{
    [NeptuneId, JsonProperty("nid")]
    public string NId { get; set; }
    
    [JsonProperty("timestamps")]
    public TimestampsDelta UnixTimeStamps { get; set; }

    [JsonProperty("updates")]
    public Dictionary<string, object> Updates { get; set; }

    /// <summary>
    /// Serializes the delta and reads it back as this type, so only nid, timestamps and updates
    /// survive and members such as id or table_name are dropped; Updates values come back as
    /// Json.NET's own representations, for example whole numbers as long.
    /// </summary>
    public static DeltaDTO FromStoreDelta(IStoreDelta delta)
    {
        var jsonStoreDelta = JsonConvert.SerializeObject(delta);
        return JsonConvert.DeserializeObject<DeltaDTO>(jsonStoreDelta);
    }
}
