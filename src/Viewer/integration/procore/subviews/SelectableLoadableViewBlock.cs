/*
 * A loadable block that adds a combo box holder. The combo box is shown only in the idle state and
 * is hidden while the block is hidden, loading or in error.
 */
using System;
using UnityEngine;

namespace integration.procore.subviews
{
	[Serializable]
	public class SelectableLoadableViewBlock : LoadableViewBlock
	{
		[Header("Selectable::Holders")]
		[SerializeField] GameObject comboBoxContainer = null;

		public override void SetHidden()
		{
			base.SetHidden();
			comboBoxContainer.SetActive(false);
		}

		public override void SetLoading()
		{
			base.SetLoading();
			comboBoxContainer.SetActive(false);
		}

		public override void SetIdle()
		{
			base.SetIdle();
			comboBoxContainer.SetActive(true);
		}

		public override void SetError()
		{
			base.SetError();
			comboBoxContainer.SetActive(false);
		}
	}
}
