/*
 * Drives a toolbar toggle that clears the active section cut and can put it back. A click that
 * leaves the button ON snapshots the current plane or box into a Save, along with the sheet shown
 * with a single plane, then clears the cut. The next click restores that snapshot. Every
 * clipping-mode event refreshes the button and drops the snapshot, unless this class caused the
 * change.
 */
using ui.common;

/// <summary>
/// Domain logic of 'Clear Cut' button on the Sheet Toolbar 
/// </summary>
public class ClearSectionToggle
{
	// All the methods are executed in the main thread

	private ToggleButton toggleBtn;
	private Save lastSave;
	/// <summary>
	/// True only around the ClearCut call, so a clipping-mode change raised while it runs keeps
	/// lastSave.
	/// </summary>
	private bool changesByThisButton;

	public ClearSectionToggle(ToggleButton tgl)
	{
		toggleBtn = tgl;
	}

	public void Init()
	{
		toggleBtn.clickCallback += HandleClick;
		SceneBuilder.ClippingModeChanged += SceneBuilder2_ClippingModeChanged;
		UpdateToggleState();
	}

	void HandleClick()
	{
		if (toggleBtn.IsOn)
		{
			lastSave = Save.GetCurrent();
			changesByThisButton = true;
			aux.LSingleton<section.Manager>.Instance.ClearCut();
			changesByThisButton = false;
		}
		else
		{
			if(lastSave != null)
				lastSave.Restore();
            lastSave = null;
            UpdateToggleState();
		}
	}

	private void UpdateToggleState()
	{
		var sb = SceneBuilder.Instance;
		bool isActive = sb != null && sb.Clipping && sb.IsSectionClipping;
		// After the cut is cleared, the button stays clickable while a snapshot exists, so it can
		// be restored.
		toggleBtn.Interactable = isActive || lastSave != null;
		toggleBtn.CurrentState = (isActive ? ToggleButtonState.ON_STATE: ToggleButtonState.OFF_STATE);
	}

	private void SceneBuilder2_ClippingModeChanged()
	{
		if (!changesByThisButton)
			lastSave = null;
		UpdateToggleState();
	}

	private class Save
	{
		ralveto.Project.Sheet sheetDoc = null;
		vim.SViewPort sheetPort = null;
		UnityEngine.Vector3 sheetPos;
            
		System.Collections.Generic.List<UnityEngine.Plane> planes = new System.Collections.Generic.List<UnityEngine.Plane>();

		public void Restore()
		{
			if (SceneBuilder.Instance == null)
				return;
			// One plane restores a single section plane. Six restore a box from the negated
			// normals of planes 0, 2 and 4 and the negated distances of all six. Any other count
			// restores nothing.
			if (planes.Count == 1)
			{
				aux.Singleton<SectionPlaneModel>.Instance.SetSectionPlane(
					planes[0], UnityEngine.Vector3.zero);

				if (sheetDoc == null || sheetPort == null || sheetDoc.removed)
					return;

				aux.Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, sheetPort, sheetPos, false);
			}
			else if (planes.Count == 6)
				aux.Singleton<SectionBoxModel>.Instance.SetSectionBox(
					-planes[0].normal, -planes[0].distance,
					-planes[1].distance, -planes[2].normal,
					-planes[2].distance, -planes[3].distance,
					-planes[4].normal, -planes[4].distance,
					-planes[5].distance, false);
		}

		public static Save GetCurrent()
		{
			Save save = null;

			var sb = SceneBuilder.Instance;
			if (sb != null && sb.Clipping && sb.IsSectionClipping)
			{
				save = new Save();
				if (sb.IsClippingCube)
					save.planes.AddRange(sb.clippingBoxPlanes);
				else
				{
					save.planes.Add(sb.ClippingPlane);
					var sheet = aux.Singleton<SceneSheet>.Instance;
					if (sheet.IsActive())
					{
						save.sheetDoc = sheet.currentSheetDoc;
						save.sheetPort = sheet.sheetPort;
						save.sheetPos = sheet.GetSheetContainer().position;
					}
				}
			}

			return save;
		}
	}
}
