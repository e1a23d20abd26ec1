using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using quaritor.Neptune.Store;
using quaritor.Neptune.Stores.Database.SQLLite;
using quaritor.Neptune.Sync.DataObjects;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class NeptuneSQLTests
    {
        [Fact]
        public async Task CommitsGetsAndDeletesRecordsInASQLiteFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var store = TestSupport.FileStore(path);
            var heard = new List<StoreResult>();
            store.StoreObserver.AddOnEventListener(heard.Add);

            var added = await store.CommitAsync(typeof(Note), new List<object> { new Note { NId = "a", Title = "one" }, new Note { NId = "b", Title = "two" } });
            var updated = await store.CommitAsync(typeof(Note), new List<object> { new Note { NId = "a", Title = "three" } });
            var delta = new StoreDelta { Id = "Note-a", NId = "a", TableName = "Note" };
            delta.SetChange("title", "three");
            delta.SetTimeStamp("title", 5);
            await store.CommitAsync(typeof(StoreDelta), new List<object> { delta, new StoreDelta { Id = "Other-a", NId = "a", TableName = "Other" } });

            Assert.Equal(2, added.Added.Count);
            Assert.Single(updated.Updated);
            Assert.Empty(updated.Added);

            // A second store on the same file reads what the first wrote.
            var reopened = TestSupport.FileStore(path);
            var notes = (await reopened.GetAsync(typeof(Note), new List<string> { "a" })).Items.Cast<Note>().ToList();
            Assert.Equal("three", Assert.Single(notes).Title);
            var deltas = (await reopened.GetAsync(typeof(StoreDelta), null, new WhereClauses("table_name = 'Note'"))).Items.Cast<StoreDelta>().ToList();
            Assert.Equal("three", Assert.Single(deltas).Updates["title"]);
            Assert.Equal(5, deltas[0].UnixTimeStamps["title"]);
            Assert.Equal(new[] { "a" }, await reopened.GetNIds<StoreDelta>(new WhereClauses("table_name = 'Note'")));
            Assert.Empty((await reopened.GetAsync(typeof(Note), new List<string>())).Items);

            var deleted = await store.DeleteAsync(typeof(Note), new List<string> { "a", "missing" });
            Assert.Equal("a", ((Note)Assert.Single(deleted.Items)).NId);
            Assert.Equal(new[] { "b" }, await store.GetNIds(typeof(Note)));
            Assert.Equal(5, heard.Count);
            Assert.Same(deleted, heard[3]);
        }

        [Fact]
        public async Task FailingOperationReachesTheCallerAndTheErrorLog()
        {
            var logged = new TaskCompletionSource<string>();
            var logError = NeptuneSQL<SqliteConnection>.LogError;
            NeptuneSQL<SqliteConnection>.LogError = message => logged.TrySetResult(message);
            try
            {
                var store = TestSupport.FileStore();
                var failure = await Assert.ThrowsAsync<SqliteException>(() => store.GetAsync(typeof(Note), null, new WhereClauses("no_such = 1")));
                Assert.Contains("no such column", failure.Message);
                Assert.Contains("no such column", await logged.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.Empty(await store.GetNIds(typeof(Note)));
            }
            finally
            {
                NeptuneSQL<SqliteConnection>.LogError = logError;
            }
        }
    }
}
