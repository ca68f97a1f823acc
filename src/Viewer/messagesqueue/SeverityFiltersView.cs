/*
 * Shows four severity toggles with a message count beside each and keeps SeverityFlags as a
 * bitmask of the toggles that are on. The queue view calls Refresh on show and the add/remove
 * handlers as presenters change, while toggle clicks flip a bit and raise OnFlagsChanged so the
 * queue can re-filter.
 */
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

namespace messagesqueue
{
	public class SeverityFiltersView : MonoBehaviour
	{
		[SerializeField]
		private ToggleButton infoToggle;
		[SerializeField]
		private ToggleButton successToggle;
		[SerializeField]
		private ToggleButton warningToggle;
		[SerializeField]
		private ToggleButton errorToggle;
		
		[SerializeField]
		private Element infoCountElement;
		[SerializeField]
		private Element successCountElement;
		[SerializeField]
		private Element warningCountElement;
		[SerializeField]
		private Element errorCountElement;

		/// <summary>
		/// Holds only the four keys set in ResetCounters, so indexing it with any other Severity
		/// throws KeyNotFoundException.
		/// </summary>
		private Dictionary<Severity, int> counters = new();
		public event Action OnFlagsChanged;
		
		public Severity SeverityFlags { get; private set; }

		private void Awake()
		{
			ResetCounters();
			SeverityFlags = Severity.NONE;
			
			infoToggle.clickCallback += () => ToggleSeverityFilter(Severity.Info);
			successToggle.clickCallback += () => ToggleSeverityFilter(Severity.Success);
			warningToggle.clickCallback += () => ToggleSeverityFilter(Severity.Warning);
			errorToggle.clickCallback += () => ToggleSeverityFilter(Severity.Error);
		}

		public void Refresh(List<IMessagePresenter> presenters)
		{
			ResetCounters();
			SeverityFlags = Severity.NONE;
			foreach (var presenter in presenters)
			{
				counters[presenter.Severity]++;
			}
			
			RefreshSeverityView();
			RefreshCountersView();
		}

		public void HandlePresenterAdded(IMessagePresenter presenter)
		{
			counters[presenter.Severity]++;
			RefreshCountersView();
		}

		public void HandlePresenterRemoved(IMessagePresenter presenter)
		{
			counters[presenter.Severity]--;
			RefreshCountersView();
		}

		private void ResetCounters()
		{
			counters[Severity.Info] = 0;
			counters[Severity.Success] = 0;
			counters[Severity.Warning] = 0;
			counters[Severity.Error] = 0;
		}

		/// <summary>
		/// XOR flips one bit, e.g. flags Info|Error toggled with Info become Error.
		/// </summary>
		private void ToggleSeverityFilter(Severity singleFilterFlag)
		{
			SeverityFlags ^= singleFilterFlag;
			RefreshSeverityView();
			OnFlagsChanged?.Invoke();
		}

		private void RefreshSeverityView()
		{
			// A toggle shows state 1 when its bit is set in SeverityFlags and state 0 otherwise.
			infoToggle.CurrentState = (SeverityFlags & Severity.Info) == 0 ? 0 : 1;
			successToggle.CurrentState = (SeverityFlags & Severity.Success) == 0 ? 0 : 1;
			warningToggle.CurrentState = (SeverityFlags & Severity.Warning) == 0 ? 0 : 1;
			errorToggle.CurrentState = (SeverityFlags & Severity.Error) == 0 ? 0 : 1;
		}

		private void RefreshCountersView()
		{
			infoCountElement.Title = counters[Severity.Info].ToString();
			successCountElement.Title = counters[Severity.Success].ToString();
			warningCountElement.Title = counters[Severity.Warning].ToString();
			errorCountElement.Title = counters[Severity.Error].ToString();
		}
	}
}
