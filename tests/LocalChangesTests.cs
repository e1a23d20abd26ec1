using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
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
            var pipeline = new NeptunePipeline(new SyncDeltaCommitBehaviour<StoreDelta>(store), new SyncStoreBehaviour(store));

            await SyncExecuteBehaviours.Commit<Note>(pipeline, new SyncOpData(typeof(Note))
            {
                Items = { new Note { NId = "n1", Title = "t", Body = "b", ModifiedAt = 100 }, new Note { NId = "n2", Title = "u", ModifiedAt = 100 } }
            });
            // n1 gets a new title; n2 comes again unchanged.
            var response = await SyncExecuteBehaviours.Commit<Note>(pipeline, new SyncOpData(typeof(Note))
            {
                Items = { new Note { NId = "n1", Title = "t2", Body = "b", ModifiedAt = 200 }, new Note { NId = "n2", Title = "u", ModifiedAt = 100 } }
            });

            Assert.DoesNotContain(response.Messages, m => m.Error);
            var notes = (await store.GetAsync(typeof(Note), null)).Items.Cast<Note>().OrderBy(n => n.NId).ToList();
            Assert.Equal(new[] { "t2", "u" }, notes.Select(n => n.Title));
            Assert.Equal(200, notes[0].UnixTimeStamps["title"]);
            var deltas = (await store.GetAsync(typeof(StoreDelta), null)).Items.Cast<StoreDelta>().OrderBy(d => d.Id).ToList();
            Assert.Equal(new[] { "Note-n1", "Note-n2" }, deltas.Select(d => d.Id));
            Assert.Equal("t2", deltas[0].Updates["title"]);
            Assert.Equal(200, deltas[0].UnixTimeStamps["title"]);
            Assert.Equal("b", deltas[0].Updates["body"]);
            Assert.Equal(100, deltas[0].UnixTimeStamps["body"]);
            Assert.Equal(-1L, deltas[0].Updates[SyncDTOFields.DELETED_AT]);

            var behaviour = (SyncDeltaCommitBehaviour<StoreDelta>)pipeline.Behaviours[0];
            behaviour.UTCUnixTimStampNow = () => 300;
            await SyncExecuteBehaviours.DeleteAsync(pipeline, new SyncOpData(typeof(Note)) { Ids = { "n1" } });

            Assert.Equal(new[] { "n2" }, await store.GetNIds(typeof(Note)));
            var deleteDelta = (StoreDelta)Assert.Single((await store.GetAsync(typeof(StoreDelta), new List<string> { "Note-n1" })).Items);
            Assert.Equal(300L, deleteDelta.Updates[SyncDTOFields.DELETED_AT]);
            Assert.Equal(300, deleteDelta.UnixTimeStamps[SyncDTOFields.DELETED_AT]);
        }
    }
}
