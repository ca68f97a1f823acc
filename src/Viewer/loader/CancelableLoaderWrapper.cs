using System;

namespace loader
{
    /// <summary>
    /// Makes any loader cancelable: the answer of a cancelled load is dropped. One load per wrapper.
    /// </summary>
    public class CancelableLoaderWrapper<DATA> : ICancelableLoader<DATA>
    {
        readonly ILoader<DATA> loader;
        bool canceled;

        public CancelableLoaderWrapper(ILoader<DATA> loader)
        {
            this.loader = loader;
        }

        public void Load(Action<DATA> loadHandler)
        {
            loader.Load(data =>
            {
                if (!canceled && loadHandler != null)
                {
                    loadHandler(data);
                }
            });
        }

        public void Cancel()
        {
            canceled = true;
        }
    }
}
