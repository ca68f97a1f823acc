/*
 * Shows the viewer's graphics settings panel and keeps it in two-way sync with
 * SettingsService.Instance.CurrentSettings. Start wires each toggle's click to flip one setting
 * and subscribes to the settings' change events. Those events, and the last call in Start, only
 * set a dirty flag through FireRepaintRequest. Update runs Repaint once per dirty period and only
 * while the panel is visible, so changes made while it is hidden are drawn when it next shows. A
 * chosen overall quality level is not applied here; it is handed to OnShowConfirmation listeners.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

using settings;

public sealed class GraphicsSettingController : MonoBehaviour
{
	/// <summary>
	/// True when the Area fetched from this GameObject in Start is shown; Update reads it to skip
	/// redrawing.
	/// </summary>
	public bool IsVisible => iGUIHelper.IsVisible(holder);
	/// <summary>
	/// Dirty flag set by FireRepaintRequest and cleared by Update after Repaint, so several change
	/// events in one frame collapse into one redraw.
	/// </summary>
	private bool doesNeedRepaint;

	[Header("Graphics View")]
	[SerializeField] private ExpandableComboBox overallQualityComboBox;

	[Header("Illumination")]
	[SerializeField] private ToggleButton toneMappingElement;
	[SerializeField] private ToggleButton hdrElement;
	[SerializeField] private ToggleButton realtimeShadowsElement;
	
	[Header("Visual effects")]
	[SerializeField] private ToggleButton sunShaftsElement;
	[SerializeField] private ToggleButton fogElement;
	[SerializeField] private ToggleButton glassReflectionElement;
	[SerializeField] private ToggleButton ssaoElement;

	[Header("Quality/Performance")]
	[SerializeField] private ToggleButton downscaleRenderingResolutionElement;

	[Header("Rendering")]
	[SerializeField] private ToggleButton doubleSidedMaterialsElement;
	[SerializeField] private ToggleButton occlusionCullingElement;

	[Header("Warning")]
	[SerializeField] private Area warningGroup;
	[SerializeField] private Element messageElement;
	
	[NonSerialized] private Area holder;
	
	/// <summary>
	/// Raised with the quality level picked in the combo box; the level is only passed on here,
	/// never written to the settings.
	/// </summary>
	public event Action<QualityLevel> OnShowConfirmation;

	/// <summary>
	/// Public so other code can make the panel re-read all settings; calling it while hidden only
	/// marks the flag, and Update does the work once the panel is visible.
	/// </summary>
	public void FireRepaintRequest()
	{
		doesNeedRepaint = true;
	}

	private void Repaint()
	{
		// Combo box item ids are the integer values of the quality enum, so the ids and enum
		// values must stay aligned.
		overallQualityComboBox.Items.SelectedItemId = (int)SettingsService.Instance.CurrentSettings.OverallQuality;

		// Toggle states are ints: 1 means on, 0 means off.
		toneMappingElement.CurrentState = SettingsService.Instance.CurrentSettings.IsToneMappingActivated.Value ? 1 : 0;
		hdrElement.CurrentState = SettingsService.Instance.CurrentSettings.HDR ? 1 : 0;
		// Passive is the inverse of the matching allowed or changeable flag from the settings, the
		// same pattern used for shadows, SSAO, double-sided materials and occlusion culling.
		hdrElement.Passive = !SettingsService.Instance.CurrentSettings.HDRAllowed;
		realtimeShadowsElement.CurrentState = SettingsService.Instance.CurrentSettings.AreTotalRealtimeShadowsEnabled ? 1 : 0;
		realtimeShadowsElement.Passive = !SettingsService.Instance.CurrentSettings.AreRealtimeShadowsChangable;

		sunShaftsElement.CurrentState = SettingsService.Instance.CurrentSettings.SunShafts ? 1 : 0;
		fogElement.CurrentState = SettingsService.Instance.CurrentSettings.Fog ? 1 : 0;
		glassReflectionElement.CurrentState = SettingsService.Instance.CurrentSettings.GlassReflection ? 1 : 0;
		ssaoElement.CurrentState = SettingsService.Instance.CurrentSettings.SSAO ? 1 : 0;
		ssaoElement.Passive = !SettingsService.Instance.CurrentSettings.SSAOChangable;

		// Both Native and None show as off (0); any other resolution shows as on (1).
		downscaleRenderingResolutionElement.CurrentState = SettingsService.Instance.CurrentSettings.RenderResolution == RenderResolutionEnum.Native
			|| SettingsService.Instance.CurrentSettings.RenderResolution == RenderResolutionEnum.None ? 0 : 1;
		
		doubleSidedMaterialsElement.CurrentState = SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled ? 1 : 0;
		doubleSidedMaterialsElement.Passive = !SettingsService.Instance.CurrentSettings.AreDobleSidedMaterialsChangable;
		occlusionCullingElement.CurrentState = SettingsService.Instance.CurrentSettings.IsOcclusionCullingEnabled ? 1 : 0;
		occlusionCullingElement.Passive = !SettingsService.Instance.CurrentSettings.IsOcclusionCullingForViewerChangable;
		
		// An empty message disables the warning group; a non-empty one enables it with that text.
		string message = GetInfoMessage();
		messageElement.Title = message;
		warningGroup.enabled = !string.IsNullOrEmpty(message);
	}

	/// <summary>
	/// Returns the first reason that applies, in priority order: section cut mode first, then, only
	/// while realtime shadows cannot be changed, the project setting, baked lighting, double-sided
	/// materials and occlusion culling. Returns an empty string when none applies.
	/// </summary>
	private string GetInfoMessage()
	{
		if (SettingsService.Instance == null) return string.Empty;
		
		if (SettingsService.Instance.CurrentSettings.IsClippingActivated)
		{
			return aux.UserText.GetLocalizedString("Viewer is in section cut mode (SSAO and Shadows are disabled, Double Sided Materials are locked)");
		}
		
		// The shadow reasons are checked only while shadows are locked, so an enabled double-sided
		// or culling option produces no message on its own.
		if(SettingsService.Instance.CurrentSettings.AreRealtimeShadowsChangable == false)
		{
			if (LoadedProject.Instance != null && LoadedProject.Instance.Prj4_EditorSceneSettings_RealtimeShadows() == false)
				return aux.UserText.GetLocalizedString("Shadows are currently disabled for this project (see Visual Effects on PC)");
			
			if (Scene.vimRoot != null && Scene.vimRoot.LightingType == vim.EnvironmentDef.LightingType.Baked)
				return aux.UserText.GetLocalizedString("Shadows are currently disabled because of the light maps");
			if (SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled)
				return aux.UserText.GetLocalizedString("Shadows are currently disabled because of the Double Sided Materials");
			if (SettingsService.Instance.CurrentSettings.IsOcclusionCullingEnabled)
				return aux.UserText.GetLocalizedString("Shadows are currently disabled because of the Occlusion Culling");
		}

		return string.Empty;
	}

	private void Start()
	{
		holder = GetComponent<Area>();

		overallQualityComboBox.Items.OnItemWasClicked += (id) =>
		{
			// Maps the clicked id back to a QualityLevel, with QualityLevel.Good passed to FromInt
			// as the default.
			var selectedQualityLevel = aux.EnumUtil.FromInt((int)id, QualityLevel.Good);
			OnShowConfirmation?.Invoke(selectedQualityLevel);
		};

		toneMappingElement.clickCallback += () =>
		{
			// The new value is the negation of the effective IsToneMappingActivated, but it is
			// written to the settings-screen variant; the redraw comes from
			// IsToneMappingActivated.OnChanged.
			SettingsService.Instance.CurrentSettings.IsToneMappingActivetedInSettingsScreen.Value = !SettingsService.Instance.CurrentSettings.IsToneMappingActivated.Value;
		};
		hdrElement.clickCallback += () =>
		{
			SettingsService.Instance.CurrentSettings.HDR = !SettingsService.Instance.CurrentSettings.HDR;
		};
		realtimeShadowsElement.clickCallback += () =>
		{
			// Shadows, double-sided materials and occlusion culling follow one pattern: the click
			// inverts the combined value the toggle displays and stores it as the user's choice,
			// so each click flips what the user sees.
			SettingsService.Instance.CurrentSettings.AreRealtimeShadowsSetByUserEnabled = !SettingsService.Instance.CurrentSettings.AreTotalRealtimeShadowsEnabled;
		};
		
		sunShaftsElement.clickCallback += () =>
		{
			SettingsService.Instance.CurrentSettings.SunShafts = !SettingsService.Instance.CurrentSettings.SunShafts;
		};
		fogElement.clickCallback += () =>
		{
			SettingsService.Instance.CurrentSettings.Fog = !SettingsService.Instance.CurrentSettings.Fog;
		};
		glassReflectionElement.clickCallback += () =>
		{
			SettingsService.Instance.CurrentSettings.GlassReflection = !SettingsService.Instance.CurrentSettings.GlassReflection;
		};
		ssaoElement.clickCallback += () =>
		{
			SettingsService.Instance.CurrentSettings.SSAO = !SettingsService.Instance.CurrentSettings.SSAO;
		};

		downscaleRenderingResolutionElement.clickCallback += () =>
		{
			// Turning downscaling on picks the off resolution for the current quality level. If
			// that is Native, DownScale2x is used instead, so the toggle never lands in a state
			// Repaint shows as off. Turning it off always sets Native.
			var currentRenderResolution = aux.Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution;
			if (currentRenderResolution == RenderResolutionEnum.None || currentRenderResolution == RenderResolutionEnum.Native)
			{
				var offRenderResolution = settings.Paramerters.FindOffRenderResolution(aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality);
				if (offRenderResolution == RenderResolutionEnum.Native)
					offRenderResolution = RenderResolutionEnum.DownScale2x;
				aux.Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution = offRenderResolution;
			}
			else
			{
				aux.Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution = RenderResolutionEnum.Native;
			}
		};

		doubleSidedMaterialsElement.clickCallback += () =>
		{
			SettingsService.Instance.CurrentSettings.AreDobleSidedMaterialsEnabled = !SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled;
		};
		occlusionCullingElement.clickCallback += () =>
		{
			SettingsService.Instance.CurrentSettings.IsOcclusionCullingForViewerEnabled = !SettingsService.Instance.CurrentSettings.IsOcclusionCullingEnabled;
		};

		// Each change event only marks the panel dirty; the argument is ignored because Repaint
		// re-reads every setting.
		SettingsService.Instance.CurrentSettings.OverallQualityChanged += ((QualityLevel value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.IsToneMappingActivated.OnChanged += ((bool value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.HDRChanged += ((bool value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.HDRAllowedChanged += ((bool value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += ((bool value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged += ((bool value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.SunShaftsChanged += ((bool value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.FogChanged += ((bool value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.GlassReflectionChanged += ((bool value) => { FireRepaintRequest(); });

		SettingsService.Instance.CurrentSettings.SSAOChanged += ((bool value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.SSAOModifiabilityWasChanged += ((bool value) => { FireRepaintRequest(); });

		SettingsService.Instance.CurrentSettings.OnRenderResolutionWasChanged += ((RenderResolutionEnum value) => { FireRepaintRequest(); });
		SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += (FireRepaintRequest);
		SettingsService.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged += ((bool value) => { FireRepaintRequest(); });

		// The occlusion culling control is enabled only in the Windows editor and player; on other
		// platforms it stays disabled whatever the setting is.
		var supportOcclisionCulling = (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer);
		occlusionCullingElement.enabled = supportOcclisionCulling;

		// Queues the first paint, which happens on the first visible frame.
		FireRepaintRequest();
	}

	private void Update()
	{
		// While hidden, the flag stays set, so pending changes are drawn on the next visible
		// frame.
		if (IsVisible == false) return;
		
		if (doesNeedRepaint)
		{
			Repaint();
			doesNeedRepaint = false;
		}
	}
}
