/*
 * A plain view block exposing the continue button, which EditMode wires to closing the screen.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace integration.procore.subviews
{
	[Serializable]
	public class SuccessBlock : ViewBlock
	{
		[Header("Success::Elements")]
		[SerializeField] public Button continueBtn = null;
	}
}
