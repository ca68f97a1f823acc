/*
 * Applies a delimiter's caption, label visibility and height to iGUI elements. Both possible
 * heights are set in the inspector, and the height is expressed as a negative bottom margin on the
 * height element.
 */
using iGUI;
using UnityEngine;
using ui.common;
using ui6;

namespace info
{
    public class DelimeterView : BaseViewIGUI, IDelimiterView
	{
		[SerializeField]
		iGUIPanel heightElement;

		[SerializeField]
		Element label;

		[SerializeField]
		private float heightWithText;

        public float HeightWithoutText { get { return heightWithoutText; }}
        public float HeightWithText { get { return heightWithText; }}

		[SerializeField]
		private float heightWithoutText;
		// Use this for initialization
		void Start () {
		}

		public void Refresh(string text, bool labelVisible, float height)
		{
			label.Title = text;
			label.setEnabled(labelVisible);
            SetHeight(height);
        }

        void SetHeight(float height)
        {
            // Example: a height of 23.6 rounds to 24 and becomes margin.bottom = -24; setMargin is
            // called only when the value actually differs.
            int newHeight = Mathf.RoundToInt(height);
            var margin = heightElement.margin;
            if (margin.bottom != -newHeight)
            {
                margin.bottom = -newHeight;
                heightElement.setMargin(margin);
            }
        }
	}
}
