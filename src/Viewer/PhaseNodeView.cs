/*
 * Shows one phase's name in a list row, looked up through SceneBuilder by node id.
 */
using UnityEngine;
using ui5;

public sealed class PhaseNodeView : ListNodeView
{
	[Header("Attributes")]
	[SerializeField]
	private ZText titleElement;

	public override bool Refresh(int nodeId)
	{
		NodeId = nodeId;
		// NodeId is stored even for an invisible row, but its text is left unchanged and false is
		// returned.
		if (!UIHelper.IsVisible(rect))
		{
			return false;
		}
		string empty = string.Empty;
		// The name is empty for id -1, a missing SceneBuilder, no phases, or an id at or past the
		// phase count.
		empty = ((nodeId != -1 && SceneBuilder.Instance != null && SceneBuilder.Instance.IsExistPhases && SceneBuilder.Instance.PhasesCount > nodeId) ? SceneBuilder.Instance.PhaseName(nodeId) : string.Empty);
		titleElement.text = empty;
		UnityObjectName = empty;
		return true;
	}
}
