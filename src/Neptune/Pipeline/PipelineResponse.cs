using System.Collections.Generic;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// What a pipeline run leaves: its messages and the context it ran on.
    /// </summary>
    public class PipelineResponse
    {
        public List<Message> Messages { get; set; } = new List<Message>();
        public object Context { get; set; }

        public T ContextAs<T>()
        {
            return (T)Context;
        }
    }
}
