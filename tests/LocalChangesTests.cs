using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Stores.Memory;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using quaritor.Example;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class LocalChangesTests
    {
        [Fact]
        public async Task CommitStoresItemsWithMergedDeltasAndDeleteLeavesDeleteDeltas()
        {
            TestSupport.InitSync(new LambdaServerInvoker());
            var store = TestSupport.FileStore();
            var pipeline = Program.LocalPipeline(store);

            // The first commit stores both items at time 100. The second commit changes only n1's
            // text.
            await SyncExecuteBehaviours.Commit<TodoItem>(pipeline, new SyncOpData(typeof(TodoItem))
            {
                Items = { new TodoItem { NId = "n1", Text = "t", Done = true, ModifiedAt = 100 }, new TodoItem { NId = "n2", Text = "u", ModifiedAt = 100 } }
            });
            // n1 gets a new title; n2 comes again unchanged.
            var response = await SyncExecuteBehaviours.Commit<TodoItem>(pipeline, new SyncOpData(typeof(TodoItem))
            {
                Items = { new TodoItem { NId = "n1", Text = "t2", Done = true, ModifiedAt = 200 }, new TodoItem { NId = "n2", Text = "u", ModifiedAt = 100 } }
            });

            Assert.DoesNotContain(response.Messages, m => m.Error);
            var notes = (await store.GetAsync(typeof(TodoItem), null)).Items.Cast<TodoItem>().OrderBy(n => n.NId).ToList();
            Assert.Equal(new[] { "t2", "u" }, notes.Select(n => n.Text));
            // Only text changed, so its time on the stored item moves to the second commit's 200.
            Assert.Equal(200, notes[0].UnixTimeStamps["text"]);
            var deltas = (await store.GetAsync(typeof(StoreDelta), null)).Items.Cast<StoreDelta>().OrderBy(d => d.Id).ToList();
            // n2 keeps the delta from its first commit even though the second commit brought no
            // change.
            Assert.Equal(new[] { "TodoItem-n1", "TodoItem-n2" }, deltas.Select(d => d.Id));
            Assert.Equal("t2", deltas[0].Updates["text"]);
            Assert.Equal(200, deltas[0].UnixTimeStamps["text"]);
            Assert.Equal(true, deltas[0].Updates["done"]);
            // done was unchanged in the second commit, so it keeps the time 100 from the first.
            Assert.Equal(100, deltas[0].UnixTimeStamps["done"]);
            // -1 in the deleted-at field marks an item that has not been deleted.
            Assert.Equal(-1L, deltas[0].Updates[SyncDTOFields.DELETED_AT]);

            // The clock of the delta behaviour is replaced so the delete time is a fixed 300.
            var behaviour = (SyncDeltaCommitBehaviour<StoreDelta>)pipeline.Behaviours[0];
            behaviour.UTCUnixTimStampNow = () => 300;
            await SyncExecuteBehaviours.DeleteAsync(pipeline, new SyncOpData(typeof(TodoItem)) { Ids = { "n1" } });

            // The delete removes n1 from the item table, and n2 stays.
            Assert.Equal(new[] { "n2" }, await store.GetNIds(typeof(TodoItem)));
            var deleteDelta = (StoreDelta)Assert.Single((await store.GetAsync(typeof(StoreDelta), new List<string> { "TodoItem-n1" })).Items);
            Assert.Equal(300L, deleteDelta.Updates[SyncDTOFields.DELETED_AT]);
            // The delete delta records 300 both as the deleted-at value and as that field's time.
            Assert.Equal(300, deleteDelta.UnixTimeStamps[SyncDTOFields.DELETED_AT]);
        }

        [Fact]
        public async Task CommitThroughACacheStoresTheSameDeltaAsWithout()
        {
            TestSupport.InitSync(new LambdaServerInvoker());
            var stored = new List<string>();
            // The first pass runs with a null cache and the second with a cache. Both must end in
            // the same delta.
            foreach (var cache in new[] { null, new NeptuneCache() })
            {
                var store = TestSupport.FileStore();
                // k is saved straight to the store at time 10, bypassing the delta behaviour.
                await Program.Save(store, new TodoItem { NId = "k", Text = "K", ModifiedAt = 10 });
                // The delta behaviour comes before the store behaviour, so it sees each commit
                // before the store writes it.
                var pipeline = new NeptunePipeline(new SyncDeltaCommitBehaviour<StoreDelta>(store, cache), new SyncStoreBehaviour(store));
                var get = new SyncOpData(typeof(TodoItem)) { Ids = { "k" } };

                // A get fills the cache; the second commit diffs against what the first left there.
                var responses = new List<PipelineResponse> { await SyncExecuteBehaviours.Get(pipeline, get) };
                responses.Add(await SyncExecuteBehaviours.Commit<TodoItem>(pipeline, new SyncOpData(typeof(TodoItem)) { Items = { new TodoItem { NId = "k", Text = "K", Done = true, ModifiedAt = 20 } } }));
                responses.Add(await SyncExecuteBehaviours.Get(pipeline, get));
                responses.Add(await SyncExecuteBehaviours.Commit<TodoItem>(pipeline, new SyncOpData(typeof(TodoItem)) { Items = { new TodoItem { NId = "k", Text = "K2", Done = true, ModifiedAt = 30 } } }));

                Assert.DoesNotContain(responses.SelectMany(r => r.Messages), m => m.Error);
                if (cache != null)
                {
                    // The cache ends up holding the item from the last commit.
                    Assert.Equal("K2", ((TodoItem)Assert.Single(cache.Get(typeof(TodoItem), get.Ids))).Text);
                }

                var delta = (StoreDelta)Assert.Single((await store.GetAsync(typeof(StoreDelta), null)).Items);
                // Worked times: nid never changes after the save at 10. done goes false→true at
                // 20. text goes K→K2 at 30, which is also the last commit's modified_at.
                // Deleted-at stays -1.
                Assert.Equal(new TimestampsDelta { { "nid", 10 }, { "text", 30 }, { "modified_at", 30 }, { SyncDTOFields.DELETED_AT, -1 }, { "done", 20 } }, delta.UnixTimeStamps);
                stored.Add(JsonConvert.SerializeObject(delta));
            }

            // Serialized deltas from the two passes must match exactly.
            Assert.Equal(stored[0], stored[1]);
        }
    }
}
