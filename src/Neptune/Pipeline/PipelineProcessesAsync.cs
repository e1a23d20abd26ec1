/*
 * Runs one pipeline operation over a context by reflection. For each behaviour in list order, it
 * takes the public methods carrying the operation's attribute or [BehaviourDo], ordered by
 * metadata token. It awaits each one with the context and one PipeContext shared by the whole run.
 * After each method, RunMethod decides whether the run goes on. Either way, the response carries
 * every message so far and the same context object.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace quaritor.Neptune.Pipeline
{
    public static class PipelineProcessesAsync
    {
        /// <summary>
        /// Runs, behaviour by behaviour in the pipeline's order, each method marked with
        /// operationAttribute or [BehaviourDo], awaiting it with (context, PipeContext).
        /// </summary>
        public static async Task<PipelineResponse> ProcessPipelineOperation(Type operationAttribute, NeptunePipeline pipeline, object context)
        {
            var pipeContext = new PipeContext();
            foreach (var behaviour in pipeline.Behaviours)
            {
                var methods = behaviour.GetType().GetMethods()
                    .Where(m => m.IsDefined(operationAttribute, true) || m.IsDefined(typeof(BehaviourDoAttribute), true))
                    .OrderBy(m => m.MetadataToken);
                foreach (var method in methods)
                {
                    if (!await RunMethod(pipeline, behaviour, method, context, pipeContext))
                    {
                        return new PipelineResponse { Messages = pipeContext.Messages, Context = context };
                    }
                }
            }

            return new PipelineResponse { Messages = pipeContext.Messages, Context = context };
        }

        /// <summary>
        /// Runs one method; false when the pipeline's rules stop the run after it.
        /// </summary>
        private static async Task<bool> RunMethod(NeptunePipeline pipeline, IBehaviour behaviour, MethodInfo method, object context, PipeContext pipeContext)
        {
            var messageCount = pipeContext.Messages.Count;
            try
            {
                // Each selected method must take exactly (context, PipeContext) and return a Task.
                // A wrong signature or a non-Task result throws here and is handled below like any
                // other failure.
                await (Task)method.Invoke(behaviour, new[] { context, pipeContext });
            }
            catch (Exception e)
            {
                // Method.Invoke wraps a thrown exception in TargetInvocationException, so the
                // inner exception's message is the one reported.
                var exception = e is TargetInvocationException { InnerException: not null } ? e.InnerException : e;
                pipeContext.AddError(-1, $"{behaviour.GetType().Name}.{method.Name} Exception {exception.Message}");
                // The error is recorded with code -1 either way; the run continues only when
                // TerminateOnException is false.
                return !pipeline.TerminateOnException;
            }

            // Only messages added by this method count. With 2 messages before it and one new
            // error, Skip(2) finds that error and the run stops when TerminateOnMessageError is
            // set.
            return !(pipeline.TerminateOnMessageError && pipeContext.Messages.Skip(messageCount).Any(m => m.Error));
        }
    }
}
