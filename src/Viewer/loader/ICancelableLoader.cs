namespace loader
{
    /// <summary>
    /// A loader that can be stopped: after Cancel its handler is never called.
    /// </summary>
    public interface ICancelableLoader<DATA> : ILoader<DATA>, ICancelable
    {
    }
}
