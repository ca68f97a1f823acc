using System;
using System.Collections.Generic;
using amazon.lib;
using ProjectInfo = amazon.lib.WebStorage.ProjectInfo;
using application.logic;
using aux;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// The projects gallery: the user's cloud projects, listed while the app is in its projects
	/// screen. Rebuild asks the cloud for the list again (e.g. after a project was shared or removed).
	/// </summary>
	public class ProjectsGalleryController
	{
		const int pageSize = 1000;

		readonly List<ProjectInfo> projects = new List<ProjectInfo>();
		int rebuildGeneration;

		public bool IsVisible { get; private set; }
		public bool IsLoading { get; private set; }
		public ResultInfo LastResult { get; private set; } = ResultInfo.Ok;
		public IList<ProjectInfo> Projects => projects;

		/// <summary>The list was loaded again (or failed: see LastResult).</summary>
		public event Action OnRebuilt;
		public event Action<bool> OnVisibilityChanged;

		public void SetVisible(bool visible)
		{
			if (IsVisible == visible)
				return;
			IsVisible = visible;
			OnVisibilityChanged?.Invoke(visible);
			if (visible)
				Rebuild();
		}

		/// <summary>Loads the projects list; an answer overtaken by a newer Rebuild is dropped.</summary>
		public void Rebuild()
		{
			var generation = ++rebuildGeneration;
			IsLoading = true;
			// The projects list (local copies and cloud entries) gives an item's info its entry.
			Singleton<ProjectManager>.Instance.RequestProjectList();
			amazon.lib.RevisionControl.RequestListProjects(0, pageSize, true, (result, list, total) =>
			{
				if (generation != rebuildGeneration)
					return;
				IsLoading = false;
				LastResult = result;
				if (result.IsOk)
				{
					projects.Clear();
					if (list != null)
						projects.AddRange(list);
				}
				OnRebuilt?.Invoke();
			});
		}

		/// <summary>An item's click: its project opens (from its local copy, or from the cloud into it; loadFullCache: all its content, "download for field").</summary>
		public bool Open(ProjectInfo item, bool loadFullCache = false)
		{
			var reference = new ralveto.ProjectReference(item.bucketName, global::RevisionControl.ProjectCachePath(item.bucketName, -1), item.localStorage);
			return Singleton<ProjectOpener>.Instance.Open(item.name, reference, loadFullCache);
		}

		/// <summary>
		/// An item's info: the project details popup for its entry of the projects list (cache size, open,
		/// download for field, "Clear cache": its local copy removed); false while the list has no entry for it.
		/// </summary>
		public bool Info(ProjectInfo item)
		{
			var listed = global::RevisionControl.GetProjectsListItem(new ralveto.ProjectReference(item.bucketName, null, item.localStorage));
			if (listed == null)
				return false;
			ProjectInfoPopup.Instance.Show(new VisualStateAdapter(listed, null), () => Open(item), () => Open(item, true), () =>
			{
				amazon.lib.RevisionControl.DeleteCaches(listed.Reference);
				ProjectInfoPopup.Instance.UpdateData();
			});
			return true;
		}
	}

	/// <summary>The projects gallery screen; shown while FeaturesController is in PROJECTS_GALLERY_SCREEN.</summary>
	public class ProjectsScreen : MonoBehaviour
	{
		public ProjectsGalleryController Controller { get; } = new ProjectsGalleryController();

		void Start()
		{
			var features = Singleton<FeaturesController>.Instance;
			features.CurrentStateChanged += HandleStateChanged;
			Controller.SetVisible(features.CurrentState == ScreensEnum.PROJECTS_GALLERY_SCREEN);
		}

		void OnDestroy()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged -= HandleStateChanged;
		}

		/// <summary>Message and modal boxes are laid over the gallery and do not hide it.</summary>
		void HandleStateChanged(ScreensEnum from, ScreensEnum to)
		{
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.PROGRESS_SCREEN)
				return;
			Controller.SetVisible(to == ScreensEnum.PROJECTS_GALLERY_SCREEN);
		}
	}
}
