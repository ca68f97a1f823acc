/*
 * A block holding the two module toggles. SetPassive shows it like idle but makes the group
 * non-interactive, for example while a request is pending.
 */
using System;
using UnityEngine;
using ui5;

namespace integration.procore.subviews
{
	[Serializable]
	public class ModesBlock : ViewBlock
	{
		[Header("Modes::Elements")]
		[SerializeField] public ButtonToggle5 coordinationIssueCheck = null;
		[SerializeField] public ButtonToggle5 documentsCheck = null;
		[SerializeField] CanvasGroup group = null;

		public override void SetIdle()
		{
			base.SetIdle();
			group.interactable = true;
		}

		public void SetPassive()
		{
			base.SetIdle();
			group.interactable = false;
		}
	}
}
