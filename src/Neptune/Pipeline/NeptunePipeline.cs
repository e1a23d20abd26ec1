using System.Collections.Generic;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// An ordered list of behaviours and the rules for stopping a run of them.
    /// </summary>
    public class NeptunePipeline
    {
        public List<IBehaviour> Behaviours { get; }
        public string Id { get; set; }

        /// <summary>
        /// Stops the run at the first behaviour method that throws.
        /// </summary>
        public bool TerminateOnException { get; set; }

        /// <summary>
        /// Stops the run after a behaviour method that adds an error message.
        /// </summary>
        public bool TerminateOnMessageError { get; set; }
        public int BatchSize { get; set; }
        public int SequentialBatchSize { get; set; }

        public NeptunePipeline(params IBehaviour[] behaviours)
        {
            Behaviours = new List<IBehaviour>(behaviours);
        }
    }
}
