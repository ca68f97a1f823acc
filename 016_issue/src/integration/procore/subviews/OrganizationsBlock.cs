using System;
using UnityEngine;

namespace integration.procore.subviews
{
	[Serializable]
	public class OrganizationsBlock : SelectableLoadableViewBlock
	{
		[Header("Organization::Elements")]
		[SerializeField] public OrganizationComboBox comboBox = null;
	}
}
