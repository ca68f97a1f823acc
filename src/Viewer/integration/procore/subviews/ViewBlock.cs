/*
 * A base view block whose two states toggle a single container object; subclasses override them to
 * manage extra elements.
 */
using System;
using UnityEngine;

namespace integration.procore.subviews
{
	[Serializable]
	public class ViewBlock
	{
		[Header("Base::Holders")]
		[SerializeField] GameObject container = null;

		public virtual void SetHidden()
		{
			container.SetActive(false);
		}

		public virtual void SetIdle()
		{
			container.SetActive(true);
		}
	}
}
