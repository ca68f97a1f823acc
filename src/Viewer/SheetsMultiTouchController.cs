/*
 * Handles touches on the sheet full view, document revisions and embedded viewer screens, a
 * screenshot-opened scene, or while markup editing, and accepts a Began over focused UI.
 */
using application.logic;
using aux;
using ui.screens;

public class SheetsMultiTouchController : MultiTouchController
{
	protected override bool IsActiveOverUIElement => true;

	public override bool ControllerIsActive()
	{
		return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN
		       || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.DOCUMENT_REVISIONS_SCREEN
		       || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.EMBEDDED_VIEWER
		       || Singleton<SceneScreen>.Instance.OpenedWithScreenshot() || LSingleton<MarkupEditor>.Instance.Visible;
	}

}
