/*
 * Top-level markup mode: takes gestures, toolbar presses, history callbacks and per-frame Tick,
 * and reports what the current mode allows.
 */
using system;
using UnityEngine;
using issue;

namespace markup.create
{
	public interface IMarkupMode : IGestureHandler
	{
		void Activate();
		void Close();
		/// <summary>
		/// One Override method per toolbar action, each returning a bool to the code that handles
		/// the press; the image change also receives the new TextureInfo.
		/// </summary>
		bool OverrideDeafultModeClicked();
		bool OverrideArrowModeClicked();
		bool OverrideLineModeClicked();
		bool OverrideCalloutModeClicked();
		bool OverrideRectModeClicked();
		bool OverrideEllipseModeClicked();
		bool OverrideTextModeClicked();
		bool OverridePenModeClicked();
		bool OverridePolylineModeClicked();
		bool OverridePinModeClicked();
		bool OverrideCropModeClicked();
		bool OverrideChangingImageByPhotoOrAttach(TextureInfo info);
		bool OverrideTakeSceneScreenshotClicked();
		bool OverrideFinishAllClicked();
		bool OverrideCancelAllClicked();
		/// <summary>
		/// Undo/redo availability is an evented property callers can follow, while the flags below
		/// are plain bools read on demand.
		/// </summary>
		IGetEventedProperty<bool> IsUndoRedoAvaliable { get; }
		bool IsAttachmentOrPhotoTakeAvaliable { get; }
		bool IsPosition3DIssueMode { get; }
		bool IsPin2DMode { get; }
		bool IsAllowsOtherSheetMarkups { get; }
		bool IsAllowsPinChange { get; }
		bool IsAllowsHalftone { get; }
		void HandleDeletingMarkupViaHistory(IEditableMarkup shape);
		/// <summary>
		/// The argument is a nullable struct, so implementers must handle null.
		/// </summary>
		void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? issuePosition3D);
		void Tick();
		IEditableMarkup GetSelectedMarkup();
		IEditableMarkup PasteMarkup(IRawData clipboardMarkup);
		void HandlePhotoMode(bool v);
	}
}
