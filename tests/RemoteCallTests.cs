/*
 * Tests for the remote calls, made through whichever server invoker TestSupport.InitSync installs.
 * With an in-memory server paging two rows at a time, the first test resolves five deltas, gathers
 * a query across pages, asks for changes since a time, and fetches rows by id. The second test
 * scripts failing responses to show how transport errors and payload errors come back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Stubs;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using quaritor.Example;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class RemoteCallTests
    {
        [Fact]
        public async Task QueryGathersEveryPageAndGetReturnsTheRowsOfTheIds()
        {
            // With a page size of 2, any answer longer than two rows spans several pages.
            TestSupport.InitSync(new MemoryServerInvoker { PageSize = 2 });
            var user = new AccessCredentials { IdentityId = "u" };
            // Rows n0 to n4 get modified_at 0, 10, 20, 30, 40. Only n4 has a deleted-at value; the
            // others use -1.
            var deltas = Enumerable.Range(0, 5).Select(i => new DeltaDTO
            {
                NId = $"n{i}",
                Updates = new Dictionary<string, object> { { "text", $"t{i}" }, { "modified_at", 10 * i }, { "_deleted_at", i == 4 ? 40 : -1 } },
                UnixTimeStamps = new TimestampsDelta { { "text", 1 }, { "modified_at", 1 }, { "_deleted_at", 1 } },
            }).ToList();
            var resolved = await RemoteServiceResolver<StoreDelta>.SendToResolveTable("u", user, TableMapInfo.From<TodoItem>("notes", "user_id"), 0, deltas);
            Assert.True(resolved.Success);
            Assert.Equal(5, resolved.ReturnDeltaCount);

            var pages = 0;
            // The GT condition keeps modified_at > 10, which means n2, n3 and n4.
            var conditions = new[] { new { op = "GT", args = new object[] { "modified_at", 10 } } };
            var changed = await RemoteServiceQuery.QueryTableDataAsyncTask<DeltaDTO>("u", user, "notes", "user_id", "nid", null, new[] { "nid" }, conditions, (response, index, total, items) => pages++);
            Assert.Equal(new[] { "n2", "n3", "n4" }, changed.Items.Select(item => item.NId));
            // Three rows at two per page take two pages, and the progress callback runs once per
            // page.
            Assert.Equal(2, pages);
            var notDeleted = await UserTableQueries.QueryRemoteTableChangesSince<DeltaDTO>("u", user, new List<string> { "n2" }, 10, TableMapInfo.From<TodoItem>("notes", "user_id"));
            // Of the rows changed after 10, n2 is excluded by the id list and n4 carries a
            // deleted-at value, which leaves n3.
            Assert.Equal(new[] { "n3" }, notDeleted.Items.Select(item => item.NId));

            var rows = await RemoteServiceResolver<StoreDelta>.GetTableDataAsyncTask<TodoItem>(user, new List<string> { "n1", "n3" });
            // The rows come back in the order of the ids asked for.
            Assert.Equal(new[] { "t1", "t3" }, rows.Select(row => row.Text));
        }

        /// <summary>
        /// Answers each call with the next queued response.
        /// </summary>
        private class ScriptedInvoker : IServerInvoker
        {
            /// <summary>
            /// Dequeue throws when the queue is empty. A second, unscripted call would therefore
            /// fail the test, which is how it shows that nothing is sent again.
            /// </summary>
            public readonly Queue<InvokeResponse> Responses = new Queue<InvokeResponse>();
            public Task<InvokeResponse> Invoke(string apiFunction, AccessCredentials credentials, string payload) => Task.FromResult(Responses.Dequeue());
        }

        [Fact]
        public async Task FailedCallsComeBackAsErrorsWithoutBeingSentAgain()
        {
            var invoker = new ScriptedInvoker();
            // A nonzero Code reports a failure of the call itself.
            invoker.Responses.Enqueue(new InvokeResponse { Code = 5, Message = "down" });
            TestSupport.InitSync(invoker);
            var responses = await RemoteServiceResolver<StoreDelta>.GetTableDataAsyncTask<TodoItem>(null, new List<string> { "n1" }, new string[0]);
            // The call's code is passed back as the single response.
            Assert.Equal(5, Assert.Single(responses).Code);

            // This call succeeds, but its JSON payload carries an error code and message.
            invoker.Responses.Enqueue(new InvokeResponse { JsonPayload = "{\"ErrorCode\":3,\"ErrorMessage\":\"denied\"}" });
            var page = await RemoteServiceQuery.QueryTableDataAsyncTask<DeltaDTO>("u", null, "notes", "user_id", "nid");
            // The page takes the payload's ErrorCode and an empty Items array rather than null.
            Assert.Equal((3, 0), (page.ErrorCode, page.Items.Length));
        }
    }
}
