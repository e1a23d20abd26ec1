namespace quaritor.Neptune.Core
{
    /// <summary>
    /// An object kept by Neptune.
    /// </summary>
    public interface INeptuneObject
    {
        /// <summary>
        /// Unix time of the object's last change.
        /// </summary>
        public long ModifiedAt { get; }
    }
}
