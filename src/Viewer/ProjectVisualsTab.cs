/*
 * Runs a settings tab editing a project's visual options: sketch mode, graphics overrides,
 * watermark and point-cloud sizing. UI events write straight into an IVisualTabModel; the model's
 * change event schedules a Refresh, which rebuilds every control from it. A model is created when
 * the tab appears or the project changes, reverted and dropped when the tab disappears, and
 * nothing is stored until Apply succeeds. While the point-size slider is dragged, its group is
 * lifted into a holder outside the fading panel so the rest of the tab fades and the scene shows
 * through.
 */
using System;
using System.Globalization;
using project.settings;
using ui5;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using DorviLin;
using aux;

public class ProjectVisualsTab : TabScreen
{
	/// <summary>
	/// Opaque shows the whole panel; Transparent hides everything except the lifted group.
	/// </summary>
	public enum VisualStateEnum
	{
		None = -1,
		Opaque = 0,
		Transparent = 1,
	}

	[Header("Common")]
	[SerializeField] Text messageText = null;
	[SerializeField] Button applyChangesBtton = null;

	[Header("Sketch mode")]
	[SerializeField] RadioGroup5 isSketchModeActiveElement = null;
	[SerializeField] CanvasGroup sketchModeBlocker = null;
	[SerializeField] RadioGroup5 sketchModeLineTypelement = null;
	[SerializeField] Button selectSketchModeColorButton = null;
	[SerializeField] Graphic sketchModeColorElement = null;
	[SerializeField] RadioGroup5 retainBackgroundElement = null;
	
	[Header("Graphics preferences")]
	[SerializeField] RadioGroup5 areShadowsForiblyDisabledElement = null;
	[SerializeField] RadioGroup5 areDoubleSidedMaterialsForciblyEnabledElement = null;
	[SerializeField] RadioGroup5 isOcclusionCullingForciblyEnabledElement = null;

	[Header("Watermark")]
	[SerializeField] PictureThumbnail watermarkController = null;
	
	[Header("Point Cloud")]
	[SerializeField] ZSlider pointSizeSlider = null;
	[SerializeField] InputField pointSizeInputElement = null;
	[SerializeField] ZSlider distanceBetweenPointsSlider = null;
	[SerializeField] InputField distanceBetweenPointsInputElement = null;
	[SerializeField] RectTransform optimalValueHolder = null;
	[SerializeField] RectTransform pointSizeGroup = null;
	
	[Header("Helpers")]
	[SerializeField] CanvasGroup transparentObjectsHolder = null;
	[SerializeField] Transform opaqueObjectsHolder = null;
	/// <summary>
	/// Parent of the lifted group, kept to put it back afterwards.
	/// </summary>
	Transform _originalParent;

	RectTransform _opaqueObject;

	VisualStateEnum _visualState = VisualStateEnum.None;
	public VisualStateEnum VisualState
	{
		get
		{
			return _visualState;
		}
		private set
		{
			if (_visualState == value)
				return;

			_visualState = value;

			FireReqestToRefresh();

			if (OnVisualStateWasChanged != null)
				OnVisualStateWasChanged();
		}
	}
	public event Action OnVisualStateWasChanged;

	RectTransform OpaqueObject
	{
		get
		{
			return _opaqueObject;
		}
		// The previous group is returned first, then the new one's parent is recorded before
		// reparenting; SetParent with true keeps its world position so it does not jump on screen.
		set
		{
			if (_opaqueObject == value)
				return;

			if (_opaqueObject != null)
				_opaqueObject.SetParent(_originalParent);

			_opaqueObject = value;
			_originalParent = _opaqueObject == null ? null : _opaqueObject.parent;

			if (_opaqueObject != null)
				_opaqueObject.SetParent(opaqueObjectsHolder, true);
			// Any lifted group means Transparent, none means Opaque.
			VisualState = _opaqueObject != null ? VisualStateEnum.Transparent : VisualStateEnum.Opaque;
		}
	}

	string _message = string.Empty;
	string Message
	{
		get
		{
			return _message;
		}
		set
		{
			if (_message == value)
				return;

			_message = value;

			FireReqestToRefresh();
		}
	}

	IVisualTabModel _model;
	IVisualTabModel Model
	{
		get
		{
			return _model;
		}
		// Swapping the model moves both event subscriptions over, so only the current model drives
		// refreshes; without a model the screen is not interactable.
		set
		{
			if (_model == value)
				return;

			if (_model != null)
				UnSubscribe(_model);

			_model = value;

			if (_model != null)
				Subscribe(_model);

			Screen.IsInteractable = _model != null;
		}
	}

	void Subscribe(IVisualTabModel model)
	{
		model.OnModelWasChanged += FireReqestToRefresh;
		// Any model change also clears the warning or error message.
		model.OnModelWasChanged += ClearTrace;
	}

	void UnSubscribe(IVisualTabModel model)
	{
		model.OnModelWasChanged -= FireReqestToRefresh;
		model.OnModelWasChanged -= ClearTrace;
	}

	protected override void Awake()
	{
		base.Awake();

		LoadedProject.OnProjectWasChanged += HandleProjectWasChanged;
		
		// Radio item 0 means on; the flag records only an off-to-on switch, for statistics on
		// Apply.
		isSketchModeActiveElement.OnItemWasClicked += id => 
		{
			var wasUnusedSketchMode = !Model.IsSketchModeActive;
			Model.IsSketchModeActive = id == 0;

			WasUseSketchModeActivated = wasUnusedSketchMode && Model.IsSketchModeActive;
		};
		sketchModeLineTypelement.OnItemWasClicked += id => Model.SketchModeLineWidth = (LineWidthEnum)(int)id;
		selectSketchModeColorButton.onClick.AddListener(HandlerOnSelectSketchModeColor);
		retainBackgroundElement.OnItemWasClicked += id => Model.DoesRetainBackground = id == 0;
		// Unlike the other toggles, shadows are active when item 1 is chosen.
		areShadowsForiblyDisabledElement.OnItemWasClicked += id => Model.AreShadowsActive = id == 1;
		areDoubleSidedMaterialsForciblyEnabledElement.OnItemWasClicked += id => Model.AreDoubleSidedMaterialsForsiblyEnabled = id == 0;
		isOcclusionCullingForciblyEnabledElement.OnItemWasClicked += id => Model.IsOcclusionCullingForsiblyEnabled = id == 0;
		watermarkController.OnThumbnailFilePathWasChanged += path => 
		{
			if (Model == null)
				return;

			var wasWatermarkPath = Model.WatermarkFilePath;
			Model.WatermarkFilePath = path;

			// Counts as added only when the path actually changes to a non-empty one.
			WasWatermakAdded = wasWatermarkPath != path && !string.IsNullOrEmpty(path);
		};
		applyChangesBtton.onClick.AddListener(HandlerOnApplyChangesClick);

		pointSizeSlider.minValue = 0f;
		pointSizeSlider.maxValue = 1f;

		pointSizeSlider.onValueChanged.AddListener(value =>
		{
			if (Model == null)
				return;

			// The slider is quadratic for finer control of small sizes: slider 0.5 gives 0.5² ×
			// 1.99 + 0.01 = 0.5075.
			var size = normilized2range(fromQuadraticSlider(value), 0.01f, 2f);
			if (!Mathf.Approximately(Model.CloudPointSize, size))
				Model.CloudPointSize = size;
		});
		pointSizeInputElement.onEndEdit.AddListener(str =>
		{
			float size;
			// Typed values are parsed invariantly and bypass the 0.01–2 slider range; a refresh
			// runs even on bad input so the field shows the model's value again.
			if (float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out size))
				Model.CloudPointSize = size;
			FireReqestToRefresh();
		});
		pointSizeSlider.onPointerDownWasOccurred += eventData => OpaqueObject = pointSizeGroup;
		pointSizeSlider.onPointerUpWasOccurred += eventData => OpaqueObject = null;

		distanceBetweenPointsSlider.minValue = 0f;
		distanceBetweenPointsSlider.maxValue = 1f;

		UnityAction<float> action = normalizedValue =>
		{
			if (Model == null)
				return;

			var value = normilized2range(fromQuadraticSlider(normalizedValue), 0.01f, 2f);
			if (Mathf.Approximately(Model.DistanceBetweenCloudPoints, value))
				return;

			Model.DistanceBetweenCloudPoints = value;
		};
		distanceBetweenPointsSlider.onValueChanged.AddListener(action);
		// On release, the distance may snap to the point size when close enough.
		distanceBetweenPointsSlider.onPointerUpWasOccurred += eventData => CheckSnaping();

		distanceBetweenPointsInputElement.onEndEdit.AddListener(str =>
		{
			float distance;
			if (float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out distance))
				Model.DistanceBetweenCloudPoints = distance;
			FireReqestToRefresh();
		});

		watermarkController.Initialize();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		LoadedProject.OnProjectWasChanged -= HandleProjectWasChanged;
	}

	/// <summary>
	/// A loaded project gets a fresh model; closing the project drops the model and disables the
	/// tab.
	/// </summary>
	void HandleProjectWasChanged(ralveto.Project from, ralveto.Project to)
	{
		if (to != null)
			Initialize();
		else
			Model = null;

		FireReqestToRefresh();
	}

	/// <summary>
	/// Inverse of the quadratic mapping, from a normalized size back to slider position.
	/// </summary>
	float toQuadraticSlider(float value)
	{
		try
		{
			return Mathf.Sqrt(value);
		} catch (Exception ex)
		{
			Debug.LogError(ex);
			return 0f;
		}
	}

	float fromQuadraticSlider(float value)
	{
		return value * value;
	}

	void HandlerOnSelectSketchModeColor()
	{
		try
		{
			// The picker reports its colour in another byte order, converted before storing.
			NativeDialogs.OpenColorPicker((approved, color) =>
			{
				if (!approved)
					return;

				Model.SketchModeColor = UnityHelpers.abgr2argb(color);
			});
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}
	
	bool WasUseSketchModeActivated { get; set; }
	bool WasWatermakAdded { get; set; }

	void HandlerOnApplyChangesClick()
	{
		if (Model == null)
			return;

		// A locked project leaves the pending edits and statistic flags untouched.
		if (ViewerMaster.instance.IsLockHostDB)
		{
			Trace.Warning(UserText.ErrorProjectIsLocked);
			return;
		}

		if (WasUseSketchModeActivated)
		{
			Statistics.AddStat(StatActionType.ActivateSketchMode, null);
			WasUseSketchModeActivated = false;
		}

		if (WasWatermakAdded)
		{
			Statistics.AddStat(StatActionType.EnableWatermark, null);
			WasWatermakAdded = false;
		}

		// A null result means changes were applied immediately; otherwise a process is tracked to
		// completion.
		var process = Model.ApplyChanges();


		if (process == null)
			Trace.Warning(UserText.ChangesApplied);
		else
			ApplyChangesProcess(process);
	}

	/// <summary>
	/// Snaps the distance to the point size when the distance slider ends within 0.025 of that
	/// size's slider position; for size 0.5075 that position is 0.5, so releasing between 0.475 and
	/// 0.525 snaps.
	/// </summary>
	void CheckSnaping()
	{
		if (Model == null)
			return;

		var cloudPointSize = Model.CloudPointSize;
		var normalized = Normalize(cloudPointSize, 0.01f, 2f);

		if (Mathf.Abs(toQuadraticSlider(normalized) - distanceBetweenPointsSlider.value) < 0.025f)
			Model.DistanceBetweenCloudPoints = cloudPointSize;
	}

    protected override void Refresh()
    {
		Screen.IsInteractable = Model != null;

		// The scene must exist for the panel to fade; without it the panel stays fully visible
		// even while dragging.
		transparentObjectsHolder.alpha = VisualState == VisualStateEnum.Opaque || Scene.vimRoot == null ? 1f : 0f;

		isSketchModeActiveElement.SelectedItemId = (uint)(Model != null && Model.IsSketchModeActive ? 0 : 1);
        sketchModeBlocker.interactable = Model != null && Model.IsSketchModeActive;
        sketchModeLineTypelement.SelectedItemId = (ulong)(Model != null ? (int)Model.SketchModeLineWidth : 1);
		
		// A fixed default colour is shown with no model; alpha is forced opaque either way.
		var gui_color = UnityHelpers.argb2color(Model != null ? Model.SketchModeColor : -392556545);
        gui_color.a = 255;
        sketchModeColorElement.color = gui_color;
		
		retainBackgroundElement.SelectedItemId = (uint)(Model != null && Model.DoesRetainBackground ? 0 : 1);
		areShadowsForiblyDisabledElement.SelectedItemId = (uint)(Model != null && Model.AreShadowsActive ? 1 : 0);
		areDoubleSidedMaterialsForciblyEnabledElement.SelectedItemId = (uint)(Model != null && Model.AreDoubleSidedMaterialsForsiblyEnabled ? 0 : 1);
		isOcclusionCullingForciblyEnabledElement.SelectedItemId = (uint)(Model != null && Model.IsOcclusionCullingForsiblyEnabled ? 0 : 1);
		
		var filePath = Model != null ? Model.WatermarkFilePath : string.Empty;

        // Reassigning the same path could skip reloading, so an unchanged path forces a Refresh
        // instead.
        if (watermarkController.ThumbnailFilePath == filePath)
            watermarkController.Refresh();
        else
            watermarkController.ThumbnailFilePath = filePath;

		var cloudPointSize = Model != null ? Model.CloudPointSize : 0.01f;
		var normalized = Normalize(cloudPointSize, 0.01f, 2f);
		// With a size of 0.5075, normalized 0.25, the slider is set to √0.25 = 0.5.
		pointSizeSlider.value = toQuadraticSlider(normalized);
		pointSizeInputElement.text = string.Format(CultureInfo.InvariantCulture, "{0:F2}", cloudPointSize);
		
		var distanceBetweenCloudPoints = Model != null ? Model.DistanceBetweenCloudPoints : 0.01f;
		var normalizedDistance = Normalize(distanceBetweenCloudPoints, 0.01f, 2f);
		distanceBetweenPointsSlider.value = toQuadraticSlider(normalizedDistance);
		distanceBetweenPointsInputElement.text = string.Format(CultureInfo.InvariantCulture, "{0:F2}", distanceBetweenCloudPoints);

		// An explicit message wins; otherwise a notice appears if the point distance was edited.
		messageText.text = !string.IsNullOrEmpty(Message) ? Message : Model != null && Model.IsDistanceBetweenCloudPoints01WasChanged ? UserText.GetLocalizedString("Point Cloud Distance recalculation may take a time.") : string.Empty;

		// Places the marker along the distance slider at the current point size, the value
		// CheckSnaping snaps to.
		var optimalNormalized = Normalize(cloudPointSize, 0.01f, 2f);
		var optimalValuePos = ((RectTransform)distanceBetweenPointsSlider.transform).rect.size;
		optimalValuePos.x *= toQuadraticSlider(optimalNormalized);
		optimalValuePos.y = optimalValueHolder.anchoredPosition.y;
		optimalValueHolder.anchoredPosition = optimalValuePos;

		applyChangesBtton.interactable = Model != null && Model.IsChanged;
	}

	public override void ViewWillAppear()
	{
		base.ViewWillAppear();

		messageText.text = string.Empty;
		Initialize();
		// Stays non-interactable until a refresh finds a model.
		Screen.IsInteractable = false;

		OpaqueObject = null;
		VisualState = VisualStateEnum.Opaque;
	}

    public override void ViewDidAppear()
    {
        base.ViewDidAppear();
        FireReqestToRefresh();
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
    }

	public override void ViewDidDisappear()
	{
		base.ViewDidDisappear();

		if (Model != null)
		{
			// Unapplied edits are discarded when the tab closes.
			Model.Revert();
			Model = null;
		}

		WasWatermakAdded = false;
		WasUseSketchModeActivated = false;

		OpaqueObject = null;
		VisualState = VisualStateEnum.Opaque;
	}

	protected override void ReceiveWarning(string message, string title)
	{
		Message = message;
	}

	protected override void ReceiveError(string message, string title)
	{
		Message = message;
	}

	void ClearTrace()
	{
		Message = string.Empty;
	}
	
	void Initialize()
	{
		// Hidden tabs get no model, so background project changes create none.
		if (!IsVisible)
			return;
		
		Model = new VisualTabModelImpl(LoadedProject.Instance);
	}

	/// <summary>
	/// Maps value into 0..1 across min..max, clamped: 0.5075 across 0.01–2 gives 0.25.
	/// </summary>
	static float Normalize(float value, float min, float max)
	{
		return Mathf.Clamp01((value - min) / (max - min));
	}

	static float normilized2range(float normalizedValue, float min, float max)
	{
		return normalizedValue * (max - min) + min;
	}
}
