/*
 * Supplies property-grid params at once, plus RequiresExtraDownload, DownloadExtraParamDatas and
 * OnDownloadFinished, which passes the provider back, for params fetched later.
 */
using System;
using System.Collections.Generic;

namespace paramData {
	public interface IPropertyGridDataProvider {
		List<IParamData> GetInstantParamDatas();
		bool RequiresExtraDownload { get; }
		void DownloadExtraParamDatas();
		event Action<IPropertyGridDataProvider> OnDownloadFinished;
		bool SourceObjectEquals(PropertyGridDataProviderBase other);
	}
}
