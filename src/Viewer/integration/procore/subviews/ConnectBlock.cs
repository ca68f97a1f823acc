/*
 * A loadable block that holds the connect or apply button and the retry button. connectBtn is
 * visible only in the idle state; the hidden, loading and error states hide it, on top of the base
 * container, spinner and error handling.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace integration.procore.subviews
{
	[Serializable]
	public class ConnectBlock : LoadableViewBlock
	{
		[Header("Connect::Elements")]
		[SerializeField] public Button connectBtn = null;
		[SerializeField] public Button retryBtn = null;
		[SerializeField] public ZText connectBtnText = null;

		public override void SetHidden()
		{
			base.SetHidden();
			connectBtn.gameObject.SetActive(false);
		}

		public override void SetLoading()
		{
			base.SetLoading();
			connectBtn.gameObject.SetActive(false);
		}

		public override void SetIdle()
		{
			base.SetIdle();
			connectBtn.gameObject.SetActive(true);
		}

		public override void SetError()
		{
			base.SetError();
			connectBtn.gameObject.SetActive(false);
		}
	}
}
