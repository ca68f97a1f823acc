/*
 * Adds a project combo box, set in the Unity Inspector, to a selectable, loadable view block.
 */
using System;
using UnityEngine;

namespace integration.procore.subviews
{
	[Serializable]
	public class ProjectsBlock : SelectableLoadableViewBlock
	{
		[Header("Project::Elements")]
		[SerializeField] public ProcoreProjectComboBox comboBox = null;
	}
}
