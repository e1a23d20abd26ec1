/*
 * An in-memory SQL store with blocking helpers. Each instance has its own connection to a private
 * SQLite :memory: database. Get and AddRange block until their queued store operation finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using quaritor.Neptune.Stores.Database.SQLLite;

namespace quaritor.Neptune.Stores.Memory
{
    /// <summary>
    /// An in-memory store: a NeptuneSQL over its own in-memory SQLite database.
    /// </summary>
    public class NeptuneCache : NeptuneSQL<SqliteConnection>
    {
        public NeptuneCache() : base(new ConnectionReference<SqliteConnection>(new SqliteConnection("Data Source=:memory:")))
        {
        }

        public List<object> Get(Type type, List<string> ids)
        {
            // Null ids reads every record of the type.
            return GetAsync(type, ids).GetAwaiter().GetResult().Items;
        }

        public void AddRange(IEnumerable<object> items, Type type)
        {
            // The commit's StoreResult is discarded.
            CommitAsync(type, items.ToList()).GetAwaiter().GetResult();
        }
    }
}
