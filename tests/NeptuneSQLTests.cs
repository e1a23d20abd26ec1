/*
 * Tests for the SQLite store built by TestSupport.FileStore. Commits report new rows as added and
 * existing keys as updated, and a second store opened on the same file reads the data back. Raw
 * where-clauses filter gets and id lists, a delete returns the rows it removed, and the observer
 * hears one result per store call. Numeric keys are matched from text ids, and a failing query is
 * both thrown to the caller and passed to the static error log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using quaritor.Neptune.Store;
using quaritor.Neptune.Stores.Database.SQLLite;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Example;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class NeptuneSQLTests
    {
        [Fact]
        public async Task CommitsGetsAndDeletesRecordsInASQLiteFile()
        {
            // A fresh GUID file name keeps each run on its own database file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var store = TestSupport.FileStore(path);
            var heard = new List<StoreResult>();
            store.StoreObserver.AddOnEventListener(heard.Add);

            var added = await store.CommitAsync(typeof(TodoItem), new List<object> { new TodoItem { NId = "a", Text = "one" }, new TodoItem { NId = "b", Text = "two" } });
            // Re-committing key "a" counts as an update and adds nothing.
            var updated = await store.CommitAsync(typeof(TodoItem), new List<object> { new TodoItem { NId = "a", Text = "three" } });
            var delta = new StoreDelta { Id = "TodoItem-a", NId = "a", TableName = "TodoItem" };
            delta.SetChange("text", "three");
            delta.SetTimeStamp("text", 5);
            // Both deltas share NId "a" but differ in table_name, which the later where-clauses
            // filter on.
            await store.CommitAsync(typeof(StoreDelta), new List<object> { delta, new StoreDelta { Id = "Other-a", NId = "a", TableName = "Other" } });

            Assert.Equal(2, added.Added.Count);
            Assert.Single(updated.Updated);
            Assert.Empty(updated.Added);

            // A second store on the same file reads what the first wrote.
            var reopened = TestSupport.FileStore(path);
            var notes = (await reopened.GetAsync(typeof(TodoItem), new List<string> { "a" })).Items.Cast<TodoItem>().ToList();
            Assert.Equal("three", Assert.Single(notes).Text);
            var deltas = (await reopened.GetAsync(typeof(StoreDelta), null, new WhereClauses("table_name = 'TodoItem'"))).Items.Cast<StoreDelta>().ToList();
            Assert.Equal("three", Assert.Single(deltas).Updates["text"]);
            // The per-field times stored with the delta survive the round trip through the file.
            Assert.Equal(5, deltas[0].UnixTimeStamps["text"]);
            Assert.Equal(new[] { "a" }, await reopened.GetNIds<StoreDelta>(new WhereClauses("table_name = 'TodoItem'")));
            // An empty id list gives no items, unlike null, which the delta get above uses to mean
            // no id filter.
            Assert.Empty((await reopened.GetAsync(typeof(TodoItem), new List<string>())).Items);

            // The unknown id "missing" is ignored. Only the row that existed is returned.
            var deleted = await store.DeleteAsync(typeof(TodoItem), new List<string> { "a", "missing" });
            Assert.Equal("a", ((TodoItem)Assert.Single(deleted.Items)).NId);
            Assert.Equal(new[] { "b" }, await store.GetNIds(typeof(TodoItem)));
            // The three commits come first, one result each, so the delete is the fourth. The
            // fifth comes from the GetNIds call on the same store.
            Assert.Equal(5, heard.Count);
            Assert.Same(deleted, heard[3]);
        }

        public class Book
        {
            /// <summary>
            /// NeptuneId marks the integer Id as the key.
            /// </summary>
            [NeptuneId, JsonProperty("id")]
            public int Id { get; set; }
        }

        [Fact]
        public async Task NumericKeysMatchTheIdsGivenAsText()
        {
            var store = TestSupport.FileStore();
            await store.CommitAsync(typeof(Book), new List<object> { new Book { Id = 1 }, new Book { Id = 2 }, new Book { Id = 3 } });

            Assert.Single((await store.CommitAsync(typeof(Book), new List<object> { new Book { Id = 2 } })).Updated);
            // The ids are given as text yet still match the integer keys 2 and 3.
            Assert.Equal(2, (await store.GetAsync(typeof(Book), new List<string> { "2", "3" })).Items.Count);
            await store.DeleteAsync(typeof(Book), new List<string> { "2" });
            // GetNIds returns the remaining keys as text.
            Assert.Equal(new[] { "1", "3" }, await store.GetNIds(typeof(Book)));
        }

        [Fact]
        public async Task FailingOperationReachesTheCallerAndTheErrorLog()
        {
            var logged = new TaskCompletionSource<string>();
            // LogError is static, so the original is saved here and put back in finally. Otherwise
            // the replacement would reach other tests.
            var logError = NeptuneSQL<SqliteConnection>.LogError;
            // TrySetResult tolerates the log being called more than once.
            NeptuneSQL<SqliteConnection>.LogError = message => logged.TrySetResult(message);
            try
            {
                var store = TestSupport.FileStore();
                // An unknown column in the where-clause surfaces as the SqliteException itself.
                var failure = await Assert.ThrowsAsync<SqliteException>(() => store.GetAsync(typeof(TodoItem), null, new WhereClauses("no_such = 1")));
                Assert.Contains("no such column", failure.Message);
                Assert.Contains("no such column", await logged.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                // The store still answers normally after a failed query.
                Assert.Empty(await store.GetNIds(typeof(TodoItem)));
            }
            finally
            {
                NeptuneSQL<SqliteConnection>.LogError = logError;
            }
        }
    }
}
