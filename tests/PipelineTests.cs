/*
 * Tests for PipelineProcessesAsync.ProcessPipelineOperation. It walks the behaviours in order, and
 * for each one runs the method marked with the requested operation's attribute, then its
 * BehaviourDo method. Messages added through PipeContext are collected into the response together
 * with the context. An exception or an error message becomes one error entry. The pipeline's
 * terminate flags decide whether behaviours after the failure still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Example;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class PipelineTests
    {
        /// <summary>
        /// Each call is recorded in the shared list and as a pipe message, so the test can compare
        /// the run order with the response messages.
        /// </summary>
        private class Recorder : IBehaviour
        {
            private readonly string _name;
            private readonly List<string> _calls;

            public Recorder(string name, List<string> calls)
            {
                _name = name;
                _calls = calls;
            }

            [BehaviourCommit]
            public Task CommitAsync(SyncOpData context, PipeContext pipeContext) => Record("commit", pipeContext);

            [BehaviourGet]
            public Task GetAsync(SyncOpData context, PipeContext pipeContext) => Record("get", pipeContext);

            [BehaviourDo]
            public Task DoAsync(SyncOpData context, PipeContext pipeContext) => Record("do", pipeContext);

            private Task Record(string step, PipeContext pipeContext)
            {
                _calls.Add($"{_name}.{step}");
                pipeContext.AddMessage($"{_name}.{step}");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Throwing has only a Do method. It throws after a yield, so the failure arrives as a
        /// faulted task rather than a synchronous throw.
        /// </summary>
        private class Throwing : IBehaviour
        {
            [BehaviourDo]
            public async Task DoAsync(SyncOpData context, PipeContext pipeContext)
            {
                await Task.Yield();
                throw new InvalidOperationException("boom");
            }
        }

        /// <summary>
        /// Erring reports an error code and text through AddError without throwing. It has only a
        /// commit method.
        /// </summary>
        private class Erring : IBehaviour
        {
            [BehaviourCommit]
            public Task CommitAsync(SyncOpData context, PipeContext pipeContext)
            {
                pipeContext.AddError(7, "bad");
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task RunsTheOperationsMethodsAndDoMethodsInOrder()
        {
            var calls = new List<string>();
            var pipeline = new NeptunePipeline(new Recorder("a", calls), new Recorder("b", calls));
            var context = new SyncOpData(typeof(TodoItem));

            var response = await PipelineProcessesAsync.ProcessPipelineOperation(typeof(BehaviourCommitAttribute), pipeline, context);

            // Each behaviour finishes its commit and do before the next one starts. The Get
            // methods are not called for a commit operation.
            Assert.Equal(new[] { "a.commit", "a.do", "b.commit", "b.do" }, calls);
            Assert.Equal(calls, response.Messages.Select(m => m.Text));
            // The response hands back the same context object that was passed in.
            Assert.Same(context, response.ContextAs<SyncOpData>());
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(false, false)]
        public async Task ExceptionsAndErrorMessagesStopTheRunWhereThePipelineSays(bool throwing, bool terminate)
        {
            var calls = new List<string>();
            IBehaviour failing = throwing ? new Throwing() : new Erring();
            // Only the flag matching the failure kind gets the test's terminate value. The other
            // flag is always false.
            var pipeline = new NeptunePipeline(new Recorder("a", calls), failing, new Recorder("b", calls))
            {
                TerminateOnException = throwing && terminate,
                TerminateOnMessageError = !throwing && terminate,
            };

            var response = await PipelineProcessesAsync.ProcessPipelineOperation(typeof(BehaviourCommitAttribute), pipeline, new SyncOpData());

            // With terminate, b never runs after the failing behaviour. Without it, b still runs
            // both of its steps.
            Assert.Equal(terminate ? new[] { "a.commit", "a.do" } : new[] { "a.commit", "a.do", "b.commit", "b.do" }, calls);
            // Either kind of failure yields exactly one error message rather than an exception
            // escaping to the caller.
            var error = Assert.Single(response.Messages, m => m.Error);
            Assert.Contains(throwing ? "boom" : "bad", error.Text);
        }
    }
}
