/*
 * A view block that adds a loading spinner and an error panel to the base container. Each state
 * sets both holders explicitly, so states can be switched in any order. The animation plays only
 * while loading.
 */
using System;
using UnityEngine;
using ui5;

namespace integration.procore.subviews
{
	[Serializable]
	public class LoadableViewBlock : ViewBlock
	{
		[Header("Loadable::Holders")]
		[SerializeField] GameObject loadingBlockContainer = null;
		[SerializeField] GameObject errorContainer = null;

		[Header("Loadable::Elements")]
		[SerializeField] RawImageAnimation loadingAnim = null;
		[SerializeField] public ZText errorLabel = null;

		public override void SetHidden()
		{
			base.SetHidden();
			loadingBlockContainer.SetActive(false);
			errorContainer.SetActive(false);
			loadingAnim.Stop();
		}

		public virtual void SetLoading()
		{
			// Calls ViewBlock.SetIdle directly, not the overridden version, so the main container
			// shows without running the idle logic of this class or its subclasses.
			base.SetIdle();
			loadingBlockContainer.SetActive(true);
			errorContainer.SetActive(false);
			loadingAnim.Play();
		}

		public override void SetIdle()
		{
			base.SetIdle();
			loadingBlockContainer.SetActive(false);
			errorContainer.SetActive(false);
			loadingAnim.Stop();
		}

		public virtual void SetError()
		{
			base.SetIdle();
			loadingBlockContainer.SetActive(false);
			errorContainer.SetActive(true);
			loadingAnim.Stop();
		}
	}
}
