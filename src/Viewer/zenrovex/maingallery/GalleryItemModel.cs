using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using zenrovex.treetrace;

namespace zenrovex.maingallery
{
	/// <summary>
	/// What the gallery items of the three services share: identity, texts, the file link and
	/// opening a file (downloaded through the service, then shown by the system's viewer).
	/// </summary>
	public abstract class GalleryItemModel : IMainGalleryItemModel
	{
		protected GalleryItemModel(string provider, string id, string title, bool isFolder, DateTime? modified, long? size)
		{
			Provider = provider;
			ItemId = id;
			Title = title ?? string.Empty;
			IsFolder = isFolder;
			ModifiedDate = modified;
			Size = isFolder ? null : size;
			Id = NN<IMainGalleryItemId>.TryCreate(new MainGalleryItemId(provider, id)).Value;
		}

		public string Provider { get; }
		public string ItemId { get; }
		public NN<IMainGalleryItemId> Id { get; }
		public string Title { get; }
		public bool IsFolder { get; }
		public DateTime? ModifiedDate { get; }
		public long? Size { get; }

		public abstract bool IsAvailableOffline { get; }
		public virtual bool CanBeAvailableOffline => true;
		public abstract string WebUrl { get; }
		public abstract void SetAvailableOffline(bool value);
		public abstract BaseOpenData GetFolderOpenData();
		public abstract void OpenContainingFolder();

		/// <summary>The path to the item; items of the shown folder share the folder's own path.</summary>
		public virtual PathSource GetPathSource(IPathSourceProvider provider)
		{
			return provider.GetOwnPathSource();
		}

		public ElementWithTitle Convert(TreeTraceItemConverter converter)
		{
			return converter != null ? converter.Convert(this) : new SelectedItemElement(Title, IsFolder);
		}

		protected NN<IZenrovex>? FindZenrovex()
		{
			var found = ZenrovexHelper.CDEs.Find(z => z.nn.Provider() == Provider);
			return found.nn != null ? found : (NN<IZenrovex>?)null;
		}

		public ZenrovexFileLink? TryGetFileLink()
		{
			if (IsFolder)
				return null;
			var zenrovex = FindZenrovex();
			if (!zenrovex.HasValue)
				return null;
			return new ZenrovexFileLink(zenrovex.Value, ItemId);
		}

		/// <summary>Downloads the file (or takes it from the cache) and opens it; the revision is not chosen here.</summary>
		public void OpenFile(IRevisionItem revision)
		{
			if (IsFolder)
				return;
			var zenrovex = FindZenrovex();
			if (!zenrovex.HasValue || LoadedProject.Instance == null)
			{
				MessageBoxPopup.Instance.ShowWarning(UserText.UnknownError);
				return;
			}
			bool started = zenrovex.Value.nn.RequestFileDownload(LoadedProject.Instance, ItemId, (result, path, name, version, ext) =>
			{
				if (!result.IsOk || string.IsNullOrEmpty(path))
				{
					MessageBoxPopup.Instance.ShowWarning(GalleryTexts.GetErrorText(result));
					return;
				}
				UnityHelpers.OpenURL(new Uri(path).AbsoluteUri);
			});
			if (!started)
				MessageBoxPopup.Instance.ShowWarning(UserText.UnknownError);
		}

		public void OpenAsDocument()
		{
			OpenFile(null);
		}
	}

	/// <summary>Texts the gallery shows for failed requests.</summary>
	public static class GalleryTexts
	{
		public static string GetErrorText(ResultInfo result)
		{
			if (loader.Helper.IsNoLoginResult(result.res))
				return UserText.loginInformationHasExpired;
			if (loader.Helper.IsNoAccessResult(result.res))
				return UserText.AccessDeniedReason;
			if (loader.Helper.IsOfflineResult(result.res))
				return UserText.NoInternetConnection;
			return string.IsNullOrEmpty(result.user_info) ? UserText.UnknownError : result.user_info;
		}

		/// <summary>The action offered with the error: sign in again, or retry.</summary>
		public static string GetErrorActionText(ResultInfo result)
		{
			return UserText.Retry;
		}
	}
}
