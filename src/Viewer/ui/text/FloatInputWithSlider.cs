/*
 * Edits one float through a text field and an unfolding slider. Text changes are allowed only when
 * empty or parseable as a float, and accepted text sets Value, with empty text giving 0. The
 * slider's unfolded state is mirrored into the ToggleButton as state 1 or 0 and re-raised. Value
 * writes are ignored when approximately equal to the current value; otherwise they refresh the
 * field and raise OnValueWasChandged unless made through ValueSilent.
 */
using System;
using ui.common;
using UnityEngine;

namespace ui.text
{

	[RequireComponent(typeof(ToggleButton))]
	public class FloatInputWithSlider : MonoBehaviour
	{
		[SerializeField]
		private UnfoldingSlider sliderControl;
		[SerializeField]
		private TextControl inputControl;
		private ToggleButton inputStateControl;

		#region  IFormatProvider
		public IFormatProvider FormatProvider
		{
			get
			{
				return inputControl.FormatProvider;
			}
			set
			{
				inputControl.FormatProvider = value;
			}
		}
		#endregion

		protected virtual void Awake()
		{
			inputStateControl = GetComponent<ToggleButton>();

			// Vetoes a keystroke whose result would not parse, such as "1.2.3"; an empty field is
			// allowed.
			inputControl.ShouldChangeValue += (string from, string to) =>
			{
				float newValue;
				return string.IsNullOrEmpty(to) || float.TryParse(to, out newValue);
			};
			inputControl.valueChangeCallback += (e) =>
			{
				// Stays 0 when the text is empty, so clearing the field sets Value to 0.
				float newvalue = 0f;

				if (!string.IsNullOrEmpty(inputControl.Value) && !float.TryParse(inputControl.Value, out newvalue))
					return;

				// Goes through the non-silent setter, so typing raises OnValueWasChandged.
				Value = newvalue;
			};

			sliderControl.OnIsUnfoldedWasChandged += FierOnIsUnfoldedWasChandged;
			sliderControl.OnValueModifierWasChandged += FierOnValueModifierWasChandged;

			sliderControl.OnIsUnfoldedWasChandged += (bool unfolded) =>
			{
				inputStateControl.CurrentState = unfolded ? 1 : 0;
			};
			// Refreshes when the control is enabled, catching up on changes skipped while it was
			// hidden.
			inputStateControl.enableCallback += (e) =>
			{
				Refresh();
			};
		}

		protected virtual void Start()
		{
			Refresh();
		}

		private
		void Refresh()
		{
			// Nothing is written while hidden; the enableCallback above refreshes it later.
			if (!iGUIHelper.IsVisible(inputStateControl))
				return;
			inputControl.ValueSilent = Value.ToString();
			inputStateControl.CurrentState = sliderControl.IsUnfolded ? 1 : 0;
		}

		#region  IActive
		public
		bool Passive
		{
			set
			{
				inputControl.Passive = value;
				sliderControl.Passive = value;
				inputStateControl.Passive = value;
			}
		}

		public
		bool Blocked
		{
			set
			{
				inputControl.Blocked = value;
				inputStateControl.Blocked = value;
				sliderControl.Blocked = value;
			}
		}
		#endregion

		#region SliderControl events
		public event Action<bool> OnIsUnfoldedWasChandged;
		private
		void FierOnIsUnfoldedWasChandged(bool value)
		{
			if (OnIsUnfoldedWasChandged != null)
			{
				OnIsUnfoldedWasChandged(value);
			}
		}

		public event Action<float> OnValueModifierWasChandged;
		private
		void FierOnValueModifierWasChandged(float value)
		{
			if (OnValueModifierWasChandged != null)
			{
				OnValueModifierWasChandged(value);
			}
		}
		#endregion

		#region value and event
		public Action<float> OnValueWasChandged;
		private float _value;
		public float Value
		{
			get
			{
				return _value;
			}
			set
			{
				SetValue(value, false);
			}
		}

		public float ValueSilent
		{
			get
			{
				return _value;
			}
			set
			{
				SetValue(value, true);
			}
		}

		private
		void SetValue(float value, bool silent)
		{
			// For example, setting 0.5 when the value is already 0.5 neither refreshes the field
			// nor raises the event.
			if (Mathf.Approximately(_value, value))
				return;
			_value = value;
			Refresh();
			if (!silent && OnValueWasChandged != null)
			{
				OnValueWasChandged(_value);
			}
		}
		#endregion
	}
}
