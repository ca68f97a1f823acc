using System;

namespace zenrovex
{
	/// <summary>
	/// A mode of the gallery screen (home folder, main gallery, minimized). ShowIn shows it in the
	/// screen; Dispose ends it. A persistent mode keeps its state while the gallery is hidden.
	/// </summary>
	public interface IZenrovexGalleryMode : IDisposable
	{
		void ShowIn(ZenrovexGalleryUI ui);
		bool IsPersistent { get; }
	}
}
