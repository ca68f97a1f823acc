/*
 * Turns back and forward input into the HandleBack and HandleForward events. Each frame checks the
 * side mouse buttons first, then Alt+arrows, each only when its flag in keys is set, and consumes
 * a matched key down so no later consumer sees it.
 */
using System;
using UnityEngine;

namespace input2
{
	/// <summary>
	/// Browser-like back/forward: the mouse's side buttons and, unless only those are asked for,
	/// Alt+Left / Alt+Right (not while a text field has focus).
	/// </summary>
	public class BrowserKeysConsumer : IConsumer
	{
		[Flags]
		public enum Keys
		{
			MouseButtons = 1,
			AltArrows = 2,
			All = MouseButtons | AltArrows,
		}

		readonly Keys keys;

		public event Action HandleBack;
		public event Action HandleForward;

		public BrowserKeysConsumer(Keys keys = Keys.All)
		{
			this.keys = keys;
		}

		public void Consume(IReusableData inputData)
		{
			if ((keys & Keys.MouseButtons) != 0)
			{
				if (inputData.ConsumeKeyDown(KeyCode.Mouse3))
					HandleBack?.Invoke();
				if (inputData.ConsumeKeyDown(KeyCode.Mouse4))
					HandleForward?.Invoke();
			}
			// Alt+arrows are skipped while a text field has focus, so the arrows keep moving its
			// caret there; without Alt held nothing is consumed, so plain arrows stay for other
			// consumers.
			if ((keys & Keys.AltArrows) != 0 && !inputData.anyInputFocused && inputData.AnyAltPressed())
			{
				if (inputData.ConsumeKeyDown(KeyCode.LeftArrow))
					HandleBack?.Invoke();
				if (inputData.ConsumeKeyDown(KeyCode.RightArrow))
					HandleForward?.Invoke();
			}
		}

		public void Fill(Input2Log log)
		{
			if ((keys & Keys.MouseButtons) != 0)
				log.Add("Mouse3 - Back, Mouse4 - Forward");
			if ((keys & Keys.AltArrows) != 0)
				log.Add("Alt+Left - Back, Alt+Right - Forward");
		}
	}
}
