namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Marks a class whose methods run in a NeptunePipeline; the attribute on each method says
    /// for which operation it runs.
    /// </summary>
    public interface IBehaviour
    {
    }

    public interface IBehaviourGet : IBehaviour
    {
    }

    public interface IBehaviourCommit : IBehaviour
    {
    }

    public interface IBehaviourDelete : IBehaviour
    {
    }
}
