/*
 * Editable visual settings: watermark path, sketch mode, shadows, forced materials and culling,
 * cloud-point size and spacing, with change tracking, revert and async apply.
 */
using System;
using @async;

namespace project.settings
{
	public interface IVisualTabModel
	{
		string WatermarkFilePath { get; set; }

		bool IsSketchModeActive { get; set; }
		/// <summary>
		/// SketchModeColor is held as an int rather than a Unity Color.
		/// </summary>
		int SketchModeColor { get; set; }
		LineWidthEnum SketchModeLineWidth { get; set; }
		bool DoesRetainBackground { get; set; }

		bool AreShadowsActive { get; set; }
		bool AreDoubleSidedMaterialsForsiblyEnabled { get; set; }
		bool IsOcclusionCullingForsiblyEnabled { get; set; }
		float CloudPointSize { get; set; }
		float DistanceBetweenCloudPoints { get; set; }
		bool IsDistanceBetweenCloudPoints01WasChanged { get; }
		event Action OnModelWasChanged;
		ulong AppliedGridAndLayersSceneId { get; set; }
		bool IsChanged { get; }
		void Revert();
		IAsyncProcess ApplyChanges();
	}
}
