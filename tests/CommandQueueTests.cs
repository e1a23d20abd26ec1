/*
 * Tests for the command queue, written with xunit. Each test first starts an async command that
 * waits on a gate, so every later command stays in the waiting list. The test then checks or edits
 * that list, installs a completion watcher with Drained, and opens the gate. The asserts pin down
 * the run order, which places pushed commands behind can't-skip ones, and show that failures are
 * reported without stopping the queue. They also show which queries count the running command and
 * which count only waiting ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quaritor.Mediation.CommandPattern;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class CommandQueueTests
    {
        /// <summary>
        /// Starts an async command that waits on the returned gate, so later commands stay queued.
        /// </summary>
        private static TaskCompletionSource StartBlockingCommand(CommandQueue queue, List<string> ran, string id = "first")
        {
            // The command does not finish until the test calls SetResult on this gate. Until then
            // every command added after it waits in the upcoming list.
            var gate = new TaskCompletionSource();
            queue.AddAsyncAndRun(id, async () =>
            {
                await gate.Task;
                // Because this add comes after the await, the blocking id appears in ran only once
                // the gate has been released.
                ran.Add(id);
            });
            return gate;
        }

        /// <summary>
        /// Each call replaces OnCommandComplete. Call it before releasing the gate so the handler
        /// is in place before the queued commands finish.
        /// </summary>
        private static Task Drained(CommandQueue queue)
        {
            var done = new TaskCompletionSource();
            // The task completes on the first completion after which no commands remain.
            // TrySetResult lets any later callbacks pass without throwing.
            queue.OnCommandComplete = _ => { if (queue.TotalCommands == 0) done.TrySetResult(); };
            // The ten-second bound turns a queue that never empties into a TimeoutException, so
            // the test fails instead of hanging.
            return done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task RunsCommandsInOrderWithPriorityAheadOfSkippableButNotCannotSkip()
        {
            var queue = new CommandQueue();
            var ran = new List<string>();
            var gate = StartBlockingCommand(queue, ran);
            queue.AddAndRun("locked", () => ran.Add("locked"), cannotSkip: true);
            queue.AddAsyncAndRun("async", async () => { await Task.Yield(); ran.Add("async"); });
            queue.AddAndRun("locked2", () => ran.Add("locked2"), cannotSkip: true);
            queue.AddAndRun("plain", () => ran.Add("plain"));
            queue.PushAndRun("pushed", () => ran.Add("pushed"));
            queue.PushAsyncAndRun("pushedAsync", async () => { await Task.Yield(); ran.Add("pushedAsync"); });

            // The commands were added as locked, async, locked2 and plain, then pushed, then
            // pushedAsync. Both pushes land after locked2, the last can't-skip entry, and ahead of
            // plain. The later push goes in front of the earlier one. The running "first" command
            // is not listed.
            Assert.Equal(new[] { "locked", "async", "locked2", "pushedAsync", "pushed", "plain" }, queue.GetAllUpcomingCommands());
            // PeekUpcoming returns the head of the waiting list without removing it.
            Assert.Equal("locked", queue.PeekUpcoming().SubjectId);
            var drained = Drained(queue);
            gate.SetResult();
            await drained;

            // Sync and async commands run in exactly the listed order, each one after the command
            // before it.
            Assert.Equal(new[] { "first", "locked", "async", "locked2", "pushedAsync", "pushed", "plain" }, ran);
            // Once everything has run, PeekUpcoming gives null.
            Assert.Null(queue.PeekUpcoming());
        }

        [Fact]
        public async Task FailingCommandIsReportedAndTheQueueGoesOn()
        {
            var queue = new CommandQueue();
            var ran = new List<string>();
            var errors = new List<string>();
            // Only the first line of ErrorMessage is kept, so the assertion does not depend on
            // anything the message carries after it.
            queue.ErrorNotifier = (response, id) => errors.Add($"{id}:{response.Success}:{response.ErrorMessage.Split('\n')[0]}");
            var gate = StartBlockingCommand(queue, ran);
            queue.AddAndRun("sync", () => throw new InvalidOperationException("sync broke"));
            queue.AddAsyncAndRun("async", async () => { await Task.Yield(); throw new InvalidOperationException("async broke"); });
            queue.AddAndRun("after", () => ran.Add("after"));
            var drained = Drained(queue);
            gate.SetResult();
            await drained;

            // A synchronous throw and a faulted async task are both reported, in queue order, with
            // Success false.
            Assert.Equal(new[] { "sync:False:sync broke", "async:False:async broke" }, errors);
            // Failed commands add nothing to ran, but "after" still runs.
            Assert.Equal(new[] { "first", "after" }, ran);
        }

        [Fact]
        public async Task QueriesAndRemovalsAnswerFromTheWaitingCommands()
        {
            var queue = new CommandQueue();
            var ran = new List<string>();
            // The running command shares the id "x" with two of the waiting ones.
            var gate = StartBlockingCommand(queue, ran, "x");
            foreach (var id in new[] { "x", "y", "x", "z", "w" })
            {
                queue.AddAndRun(id, () => ran.Add(id));
            }

            // There are two waiting "x" commands plus the running one, which gives 3.
            Assert.Equal(3, queue.NumCommandsWithId("x"));
            Assert.True(queue.Contains("x"));
            queue.RemoveCommandsById("x");
            // RemoveCommandsById drops both waiting "x" entries. The count of 1 left over is the
            // running command, yet Contains now reports false, so Contains looks only at waiting
            // commands.
            Assert.Equal(1, queue.NumCommandsWithId("x"));
            Assert.False(queue.Contains("x"));
            // After the removal the list is y, z, w, so index 1 removes z.
            queue.RemoveCommandAtIndex(1);
            Assert.Equal(new[] { "y", "w" }, queue.GetAllUpcomingCommands());
            Assert.Equal(new HashSet<string> { "y", "w" }, queue.UpcomingCommands);
            // Two entries remain, so index 2 is one past the end.
            Assert.Throws<ArgumentOutOfRangeException>(() => queue.RemoveCommandAtIndex(2));
            queue.Clear();
            Assert.Empty(queue.UpcomingCommands);
            // After Clear the count is zero even though "x" is still running behind the gate.
            Assert.Equal(0, queue.TotalCommands);

            var drained = Drained(queue);
            gate.SetResult();
            await drained;
            // Cleared commands never run. Only the one that was already running finishes.
            Assert.Equal(new[] { "x" }, ran);
        }
    }
}
