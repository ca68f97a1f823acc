/*
 * Adds an organization combo box, set in the Unity Inspector, to a selectable, loadable view
 * block.
 */
using System;
using UnityEngine;

namespace integration.procore.subviews
{
	[Serializable]
	public class OrganizationsBlock : SelectableLoadableViewBlock
	{
		[Header("Organization::Elements")]
		[SerializeField] public ProcoreOrganizationComboBox comboBox = null;
	}
}
