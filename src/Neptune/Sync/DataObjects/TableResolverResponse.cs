/*
 * Reply from the table resolver, generic over the type of delta it returns.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace quaritor.Neptune.Sync.DataObjects;

public class TableResolverResponse<TStoreDelta>
{
    /// <summary>
    /// Success depends only on Messages: it is true when the list is present and empty, and false
    /// for any message or a null list; Code is not consulted.
    /// </summary>
    public bool Success => Messages != null && !Messages.Any();

    [JsonProperty("errorCode")]
    public int Code { get; set; }

    [JsonProperty("deltas")]
    public List<TStoreDelta> Deltas {
        get;
        set;
    }
    
    [JsonProperty("returnDeltaCount")]
    public int ReturnDeltaCount { get; set; }
    
    [JsonProperty("processedIds")]
    public string[] ProcessedIds { get; set; }

    [JsonProperty("messages")]
    public List<string> Messages { get; set; } = new();
}
