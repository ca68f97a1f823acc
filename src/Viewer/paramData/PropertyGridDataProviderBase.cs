using System;
using System.Collections.Generic;

namespace paramData
{
    /// <summary>
    /// Base of the property grid's data providers: the instant data of its source object, the extra
    /// data some sources download later (none by default; a provider that has some overrides both and
    /// calls FireDownloadFinished when it is there), and whether another provider shows the same object.
    /// </summary>
    public abstract class PropertyGridDataProviderBase : IPropertyGridDataProvider
    {
        public event Action<IPropertyGridDataProvider> OnDownloadFinished;

        public abstract List<IParamData> GetInstantParamDatas();

        public virtual bool RequiresExtraDownload { get { return false; } }

        public virtual void DownloadExtraParamDatas()
        {
            FireDownloadFinished();
        }

        public abstract bool SourceObjectEquals(PropertyGridDataProviderBase other);

        protected void FireDownloadFinished()
        {
            if (OnDownloadFinished != null)
                OnDownloadFinished(this);
        }
    }
}
