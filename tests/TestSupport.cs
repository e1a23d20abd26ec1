/*
 * Shared setup for the sync tests. It registers the static sync configuration with a given server
 * invoker and the resolver and query function names, and it opens stores on new SQLite files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using quaritor.Neptune.Stores.Database.SQLLite;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using quaritor.Example;
using Xunit;

// NeptuneSync holds one static configuration, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quaritor.Neptune.Tests
{
    public static class TestSupport
    {
        /// <summary>
        /// Maps the resolver and query service ids to the names "resolver" and "query"; each call
        /// builds a new dictionary.
        /// </summary>
        public static Dictionary<string, string> FunctionMap() => new Dictionary<string, string>
        {
            { RemoteServiceResolver<StoreDelta>.SYNC_TABLE_RESOLVER_ID, "resolver" },
            { RemoteServiceQuery.SYNC_QUERY_TABLE_ID, "query" },
        };

        public static void InitSync(IServerInvoker invoker)
        {
            // Each test calls this before creating controllers, since the configuration is held
            // statically.
            NeptuneSync.Init(new SyncConfig(invoker, new PlainPayloadInjector(), typeof(StoreDelta), FunctionMap()));
        }

        /// <summary>
        /// A store on a new SQLite file.
        /// </summary>
        public static NeptuneSQL<SqliteConnection> FileStore(string path = null)
        {
            // Without a path, a GUID file name in the temp folder gives each call its own new
            // database.
            return Program.OpenStore(path ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        }
    }
}
