using System;
using System.Collections.Generic;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Base of the contexts that pipelines run on.
    /// </summary>
    public class BasePipelineContext
    {
        /// <summary>
        /// Handed on to the store with each commit.
        /// </summary>
        public object PropData { get; set; }
    }

    /// <summary>
    /// A context that carries the items of one subject type and their ids.
    /// </summary>
    public interface IItems
    {
        public Type SubjectType { get; }
        public List<object> Items { get; }
        public List<string> Ids { get; }
    }

    public enum ActionType
    {
        Get,
        Commit,
        Delete
    }

    public enum ProgressType
    {
        passes,
        Starting,
        Finishing
    }
}
