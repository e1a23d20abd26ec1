/*
 * Tests sync end to end: each test gives one or two SQLite-file stores their own SyncerController,
 * with every controller in the test sharing one MemoryServerInvoker. Each test then saves, deletes
 * and syncs in a set order and checks both the stores and each sync's result. The first test
 * carries new items, a field-level merge of concurrent edits, and a deletion between two stores.
 * The second checks that ForceDeltaUpdate rebuilds a delta for a local item the server never
 * received. Each test first sets the static sync configuration through TestSupport.InitSync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Store;
using quaritor.Neptune.Stubs;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.Controller;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using quaritor.Example;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class SyncTests
    {
        private static readonly TableOnlineNameMap Tables = new TableOnlineNameMap(TableMapInfo.From<TodoItem>("notes", "user_id"));

        private static async Task<TodoItem> Get(INeptuneStore store, string id)
        {
            // Looks up one id; SingleOrDefault gives null when the store returns no item and
            // throws if it returns more than one.
            return (TodoItem)(await store.GetAsync(typeof(TodoItem), new List<string> { id })).Items.SingleOrDefault();
        }

        [Fact]
        public async Task SyncCarriesNewItemsEditsAndDeletionsBetweenTwoStores()
        {
            TestSupport.InitSync(new MemoryServerInvoker());
            var user = new AccessCredentials { IdentityId = "user-1" };
            var storeA = TestSupport.FileStore();
            var storeB = TestSupport.FileStore();
            var syncA = new SyncerController<StoreDelta>(Tables, storeA);
            var syncB = new SyncerController<StoreDelta>(Tables, storeB);
            var steps = new List<int>();
            SyncResult heard = null;
            // Progress events are recorded only for syncA, and the assertions below read them
            // right after its first sync, so the list holds that sync's steps 0 to 4.
            syncA.OnEvents = e => steps.Add(e.CurrentProgress);
            syncA.OnSyncResult = result => heard = result;

            await Program.Save(storeA, new TodoItem { NId = "n1", Text = "t", Done = false, ModifiedAt = 100 }, new TodoItem { NId = "n2", Text = "u", ModifiedAt = 100 });
            // A pushes before B pulls, so B's first sync can receive n1 and n2.
            var pushed = await syncA.Sync<TodoItem>(user);
            var pulled = await syncB.Sync<TodoItem>(user);

            Assert.False(pushed.HasError);
            Assert.Equal(new[] { "n1", "n2" }, pushed.PushedIds.OrderBy(id => id));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, steps);
            Assert.Same(pushed, heard);
            // Once pushed, storeA's deltas are removed, so no StoreDelta ids remain.
            Assert.Empty(await storeA.GetNIds(typeof(StoreDelta)));
            Assert.Equal(new[] { "n1", "n2" }, pulled.UpdatedIds.OrderBy(id => id));
            Assert.Equal("t", (await Get(storeB, "n1")).Text);

            // Each side edits another field of n1, and B deletes n2.
            await Program.Save(storeA, new TodoItem { NId = "n1", Text = "t-a", Done = false, ModifiedAt = 200 });
            // A changes only Text and B changes only Done, so the expected final ("t-a", true)
            // shows that the merge keeps each side's field rather than one whole record.
            await Program.Save(storeB, new TodoItem { NId = "n1", Text = "t", Done = true, ModifiedAt = 300 });
            var deletion = Program.LocalPipeline(storeB);
            ((SyncDeltaCommitBehaviour<StoreDelta>)deletion.Behaviours[0]).UTCUnixTimStampNow = () => 400;
            await SyncExecuteBehaviours.DeleteAsync(deletion, new SyncOpData(typeof(TodoItem)) { Ids = { "n2" } });
            // The order matters: B pushes its edit and deletion, A merges them and pushes its own
            // edit, then B's second sync pulls A's Text change back.
            var pushedB = await syncB.Sync<TodoItem>(user);
            var mergedA = await syncA.Sync<TodoItem>(user);
            var mergedB = await syncB.Sync<TodoItem>(user);

            Assert.Contains("n2", pushedB.PushedIds);
            Assert.Contains("n2", mergedA.DeletedIds);
            Assert.Contains("n1", mergedB.UpdatedIds);
            foreach (var store in new[] { storeA, storeB })
            {
                var note = await Get(store, "n1");
                Assert.Equal(("t-a", true), (note.Text, note.Done));
                // n2 is gone from both stores, leaving only n1.
                Assert.Equal(new[] { "n1" }, await store.GetNIds(typeof(TodoItem)));
            }
        }

        [Fact]
        public async Task ForceDeltaUpdateGivesDeltasToLocalItemsTheServerLacks()
        {
            TestSupport.InitSync(new MemoryServerInvoker());
            // ForceDeltaUpdate asks the server without credentials, as the anonymous user.
            var anonymous = new AccessCredentials();
            var store = TestSupport.FileStore();
            var controller = new SyncerController<StoreDelta>(Tables, store);
            await Program.Save(store, new TodoItem { NId = "n1", Text = "on server", ModifiedAt = 100 });
            // This sync puts n1 on the server, so afterwards only n3 is a local item the server
            // lacks.
            await controller.Sync<TodoItem>(anonymous);
            // Commits n3 straight to the store rather than through Program.Save.
            await store.CommitAsync(typeof(TodoItem), new List<object> { new TodoItem { NId = "n3", Text = "local only", ModifiedAt = 100 } });

            await controller.ForceDeltaUpdate<TodoItem>();

            var delta = (StoreDelta)Assert.Single((await store.GetAsync(typeof(StoreDelta), null)).Items);
            Assert.Equal(("TodoItem-n3", "local only"), (delta.Id, delta.Updates["text"]));
        }
    }
}
