using System.Collections.Generic;

namespace quaritor.Neptune.Store
{
    /// <summary>
    /// What a store operation did: the records it read or deleted, and the ones a commit added or
    /// updated.
    /// </summary>
    public class StoreResult
    {
        public List<object> Items { get; set; } = new List<object>();
        public List<object> Added { get; set; } = new List<object>();
        public List<object> Updated { get; set; } = new List<object>();
    }
}
