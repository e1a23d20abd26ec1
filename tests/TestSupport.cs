using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using quaritor.Neptune;
using quaritor.Neptune.Stores.Database.SQLLite;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using Xunit;

// NeptuneSync holds one static configuration, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quaritor.Neptune.Tests
{
    [SyncClass("Note")]
    public class Note : ISyncableObject
    {
        [NeptuneId, SyncId("nid"), JsonProperty("nid")]
        public string NId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("modified_at")]
        public long ModifiedAt { get; set; }

        [JsonProperty("timestamps")]
        public TimestampsDelta UnixTimeStamps { get; set; } = new TimestampsDelta();
    }

    public class PlainPayloadInjector : IPayloadInjector
    {
        public string InjectAppVersion(string payload) => payload;
        public string InjectNetVersion(string payload, int netVersion) => payload;
        public string InjectDeviceId(string payload) => payload;
        public string InjectOs(string payload) => payload;
        public string InjectBasics(string payload) => payload;
        public string InjectResponseType(string payload, int responseType = 0) => payload;
    }

    public static class TestSupport
    {
        public static Dictionary<string, string> FunctionMap() => new Dictionary<string, string>
        {
            { RemoteServiceResolver<StoreDelta>.SYNC_TABLE_RESOLVER_ID, "resolver" },
            { RemoteServiceQuery.SYNC_QUERY_TABLE_ID, "query" },
        };

        public static void InitSync(IServerInvoker invoker)
        {
            NeptuneSync.Init(new SyncConfig(invoker, new PlainPayloadInjector(), typeof(StoreDelta), FunctionMap()));
        }

        /// <summary>
        /// A store on a new SQLite file.
        /// </summary>
        public static NeptuneSQL<SqliteConnection> FileStore(string path = null)
        {
            path ??= Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            return new NeptuneSQL<SqliteConnection>(new ConnectionReference<SqliteConnection>(new SqliteConnection($"Data Source={path}")));
        }
    }
}
