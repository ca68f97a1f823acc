/*
 * Replaces GUI.skin for a scope, and Dispose restores the skin captured at construction.
 */
using System;
using UnityEngine;

namespace HUD
{
	public class SkinHolder : IDisposable
	{
		public SkinHolder(GUISkin newSkin)
		{
			skin = GUI.skin;
			GUI.skin = newSkin;
		}

		public void Dispose()
		{
			GUI.skin = skin;
		}

		readonly GUISkin skin;
	}
}
