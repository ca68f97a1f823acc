/*
 * Shows one level as a list row. Refresh records the node id and reports whether the row's rect is
 * visible, and Repaint writes the name and elevation, with placeholders for a null level.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using vim;
using ui5;

public sealed class LevelView : ListNodeView
{
	[SerializeField]
	private Text titleElement;

	[SerializeField]
	private Text heightElement;

	public override bool Refresh(int nodeId)
	{
		NodeId = nodeId;
		return UIHelper.IsVisible(rect);
	}

	public void Repaint(LevelDef model, float offset = 0f)
	{
		string text = ((model != null) ? model.name : "Invalid data");
		titleElement.text = text;
		// Elevation is shown shifted by offset, with a sign; "--" marks missing data.
		heightElement.text = ((model != null) ? RulerMesurment.GetDistanceTextWithSign(model.elevation + offset, RulerMesurment.LabelMode.MAP) : "--");
		// The GameObject name follows the title, including the fallback text.
		UnityObjectName = text;
	}
}
