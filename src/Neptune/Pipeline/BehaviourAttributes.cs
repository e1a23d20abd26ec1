using System;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// The method runs when the pipeline runs the get operation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class BehaviourGetAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class BehaviourCommitAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class BehaviourDeleteAttribute : Attribute
    {
    }

    /// <summary>
    /// The method runs whatever operation the pipeline runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class BehaviourDoAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a behaviour, or one of its methods, as work done before the items are handled.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class PreBatchBehaviourAttribute : Attribute
    {
    }
}
