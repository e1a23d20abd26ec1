/*
 * Builds progress events for pipeline operations. Create looks the attribute type up in EventIds:
 * the get, commit and delete attributes yield the name of the matching behaviour interface, so
 * BehaviourCommitAttribute gives "IBehaviourCommit". Any other attribute falls back to its own
 * type name. Create never sets TypeSubject.
 */
using System;
using System.Collections.Generic;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Progress of a pipeline operation; EventId names the operation.
    /// </summary>
    public class NeptunePipelineEvent
    {
        private static readonly Dictionary<Type, string> EventIds = new Dictionary<Type, string>
        {
            { typeof(BehaviourGetAttribute), nameof(IBehaviourGet) },
            { typeof(BehaviourCommitAttribute), nameof(IBehaviourCommit) },
            { typeof(BehaviourDeleteAttribute), nameof(IBehaviourDelete) },
        };

        public string EventId { get; set; }
        public ProgressType ProgressType { get; set; }
        public Type TypeSubject { get; set; }
        public int CurrentProgress { get; set; }
        public int TotalProgress { get; set; }
        public List<object> Items { get; set; }

        /// <summary>
        /// items defaults to null and is stored as the same list reference.
        /// </summary>
        public static NeptunePipelineEvent Create<TAttribute>(ProgressType progressType, int current, int total, List<object> items = null) where TAttribute : Attribute
        {
            return new NeptunePipelineEvent
            {
                EventId = EventIds.GetValueOrDefault(typeof(TAttribute), typeof(TAttribute).Name),
                ProgressType = progressType,
                CurrentProgress = current,
                TotalProgress = total,
                Items = items,
            };
        }
    }
}
