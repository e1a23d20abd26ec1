/*
 * Runs a two-device to-do sync demo. It configures NeptuneSync with an in-memory server invoker
 * and a payload injector that leaves payloads unchanged. It then opens one SQLite-backed
 * NeptuneSQL store per device in a fresh temporary folder and gives each store a SyncerController
 * over the same table map. Local edits go through LocalPipeline, so each save or delete is
 * recorded as a delta before it reaches the store. Sync then exchanges those deltas for the
 * signed-in user. Init is called first, before any store or controller is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using quaritor.Neptune;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Stores.Database.SQLLite;
using quaritor.Neptune.Stubs;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.Controller;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;

namespace quaritor.Example
{
    /// <summary>
    /// The synced subject: a to-do item.
    /// </summary>
    [SyncClass("TodoItem")]
    public class TodoItem : ISyncableObject
    {
        [NeptuneId, SyncId("nid"), JsonProperty("nid")]
        public string NId { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("done")]
        public bool Done { get; set; }

        /// <summary>
        /// Unix seconds. The demo gives later edits larger values: now + 60 for the phone and now +
        /// 120 for the laptop.
        /// </summary>
        [JsonProperty("modified_at")]
        public long ModifiedAt { get; set; }

        /// <summary>
        /// Starts as an empty TimestampsDelta, so a newly built item never carries null here.
        /// </summary>
        [JsonProperty("timestamps")]
        public TimestampsDelta UnixTimeStamps { get; set; } = new TimestampsDelta();
    }

    /// <summary>
    /// This app adds nothing to its payloads.
    /// </summary>
    public class PlainPayloadInjector : IPayloadInjector
    {
        /// <summary>
        /// Each method returns the payload untouched, so requests reach the invoker exactly as the
        /// sync library built them.
        /// </summary>
        public string InjectAppVersion(string payload) => payload;
        public string InjectNetVersion(string payload, int netVersion) => payload;
        public string InjectDeviceId(string payload) => payload;
        public string InjectOs(string payload) => payload;
        public string InjectBasics(string payload) => payload;
        public string InjectResponseType(string payload, int responseType = 0) => payload;
    }

    /// <summary>
    /// Two devices, each with its own SQLite file, kept in step through one stand-in server.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            // MemoryServerInvoker ignores the function name and picks its work from the payload: a
            // "deltas" field resolves, "logIds" fetches by id, and anything else is a paged query.
            NeptuneSync.Init(new SyncConfig(new MemoryServerInvoker(), new PlainPayloadInjector(), typeof(StoreDelta),
                new Dictionary<string, string>
                {
                    { RemoteServiceResolver<StoreDelta>.SYNC_TABLE_RESOLVER_ID, "sync-table-resolver" },
                    { RemoteServiceQuery.SYNC_QUERY_TABLE_ID, "sync-table-query" },
                }));
            // CreateTempSubdirectory makes a new uniquely named folder, so both database files
            // start empty on every run.
            var folder = Directory.CreateTempSubdirectory("neptune-example").FullName;
            var phone = OpenStore(Path.Combine(folder, "phone.db"));
            var laptop = OpenStore(Path.Combine(folder, "laptop.db"));
            var tables = new TableOnlineNameMap(TableMapInfo.From<TodoItem>("todo_items", "user_id"));
            var user = new AccessCredentials { IdentityId = "example-user" };
            // Both controllers share one table map, but each writes to its own store.
            var phoneSync = new SyncerController<StoreDelta>(tables, phone);
            var laptopSync = new SyncerController<StoreDelta>(tables, laptop);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            Console.WriteLine("The phone adds two items; both devices sync.");
            // Both items go in one commit; neither nid is stored yet, so the store reports both as
            // Added.
            await Save(phone, new TodoItem { NId = "milk", Text = "Buy milk", ModifiedAt = now },
                new TodoItem { NId = "call", Text = "Call Ann", ModifiedAt = now });
            Print("phone", await phoneSync.Sync<TodoItem>(user));
            Print("laptop", await laptopSync.Sync<TodoItem>(user));

            Console.WriteLine("The phone ticks milk off, the laptop rewords it and deletes call; both sync.");
            // Same nid as the first save, so the commit counts it as Updated, and INSERT OR
            // REPLACE overwrites the phone's row.
            await Save(phone, new TodoItem { NId = "milk", Text = "Buy milk", Done = true, ModifiedAt = now + 60 });
            await Save(laptop, new TodoItem { NId = "milk", Text = "Buy oat milk", ModifiedAt = now + 120 });
            // Deleting through the pipeline, not through the store directly, lets the delta
            // behaviour record the deletion as well. The collection initializer adds "call" to the
            // existing Ids list.
            await SyncExecuteBehaviours.DeleteAsync(LocalPipeline(laptop), new SyncOpData(typeof(TodoItem)) { Ids = { "call" } });
            Print("laptop", await laptopSync.Sync<TodoItem>(user));
            Print("phone", await phoneSync.Sync<TodoItem>(user));
            // The phone pushed its change at the step above, after the laptop's first sync, so the
            // laptop syncs again to receive it.
            Print("laptop", await laptopSync.Sync<TodoItem>(user));

            await PrintItems("phone", phone);
            await PrintItems("laptop", laptop);
        }

        public static NeptuneSQL<SqliteConnection> OpenStore(string path)
        {
            // The connection is not opened here; NeptuneSQL opens it before its first queued
            // operation.
            return new NeptuneSQL<SqliteConnection>(new ConnectionReference<SqliteConnection>(new SqliteConnection($"Data Source={path}")));
        }

        /// <summary>
        /// Local saves and deletes go through this pipeline, so each change is recorded as a delta.
        /// </summary>
        public static NeptunePipeline LocalPipeline(INeptuneStore store)
        {
            // Behaviours run in list order, so the delta is recorded before the store is changed.
            // TerminateOnException is left false, so a throwing delta step does not stop the store
            // step.
            return new NeptunePipeline(new SyncDeltaCommitBehaviour<StoreDelta>(store), new SyncStoreBehaviour(store));
        }

        public static Task<PipelineResponse> Save(INeptuneStore store, params TodoItem[] items)
        {
            return SyncExecuteBehaviours.Commit<TodoItem>(LocalPipeline(store), new SyncOpData(typeof(TodoItem)) { Items = items.Cast<object>().ToList() });
        }

        private static void Print(string device, SyncResult result)
        {
            Console.WriteLine($"  {device} synced: pushed [{string.Join(", ", result.PushedIds)}] updated [{string.Join(", ", result.UpdatedIds)}] deleted [{string.Join(", ", result.DeletedIds)}]");
            foreach (var error in result.PipelineMessagesWithErrors)
            {
                Console.WriteLine($"  {device} error {error.Code}: {error.Text}");
            }
        }

        private static async Task PrintItems(string device, INeptuneStore store)
        {
            var items = (await store.GetAsync(typeof(TodoItem), null)).Items.Cast<TodoItem>();
            Console.WriteLine($"{device} holds: {string.Join("; ", items.Select(item => $"{item.NId} \"{item.Text}\" done={item.Done}"))}");
        }
    }
}
