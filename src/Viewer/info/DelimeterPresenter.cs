/*
 * Presents a group delimiter whose height depends on whether it shows a caption. A null caption
 * selects the prefab's height without text; any other string, including an empty one, selects the
 * height with text. Refresh stores the caption, recomputes the height and, when a view is
 * attached, pushes the text, label visibility and height to it.
 */
using ui.groups_list;
using UnityEngine;
using ui6;

namespace info
{
	public class DelimeterPresenter : Presenter<IDelimiterView>, IDelimeterInGroup
	{
		private string visibleCaption;

		public float height { get; private set;}
		public string orderInGroup { get; private set;}

		public DelimeterPresenter(IDelimiterView viewPrefab) : base(viewPrefab)
		{
			// Both heights are read once from the prefab; visibleCaption is still null here, so
			// the first height is the one without text.
			heightWithoutText = viewPrefab.HeightWithoutText;
            heightWithText = viewPrefab.HeightWithText;
            orderInGroup = "";
            RefershHeight();
        }

		public void Refresh(string visibleCaption)
		{
			this.visibleCaption = visibleCaption;
			RefershHeight();
		}

		private void RefershHeight()
		{
			height = visibleCaption == null ? heightWithoutText : heightWithText;
			RefreshView();
		}
		protected override void RefreshView ()
		{
			if (View != null)
			{
				bool labelVisible = visibleCaption != null;
				// A hidden label gets an empty string rather than null.
				string text = labelVisible ? visibleCaption : string.Empty;
				View.Refresh (text, labelVisible, height);
			}
		}

        protected override void SubscribeForView()
        {
           
        }
        protected override void UnsubscribeFromView()
        {
          
        }

		private float heightWithoutText;
		private float heightWithText;
	}
}
