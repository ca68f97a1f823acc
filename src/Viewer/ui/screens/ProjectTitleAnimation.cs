/*
 * Slides a title holder horizontally by animating its left margin between 39 and 307.
 * OriginalState picks the direction: true runs from 39 to 307, false from 307 to 39. SetFrom and
 * SetTarget jump straight to either end without animating, and screen changes are ignored.
 */
using application.logic;
using ui.common;
using UnityEngine;

namespace ui.screens
{
	public class ProjectTitleAnimation : Animatable
	{
		protected int expandedPosition;
		protected int minimizedPosition;

		protected int FromPosition { get { return OriginalState ? expandedPosition : minimizedPosition; } }
		protected int TargetPosition { get { return OriginalState ? minimizedPosition : expandedPosition; } }

		override protected object From { get { return FromPosition; } }
		override protected object Target { get { return TargetPosition; } }

		#region Event Handlers
		override protected void Awake()
		{
			base.Awake();
			onUpdateName = "UpadateMargin";
			expandedPosition = 39;
			minimizedPosition = 307;
		}
		#endregion

		private void UpadateMargin(int x) {
			var margin = Holder.margin;
			margin.left = x;
			Holder.setMargin(margin);
		}

		override protected void SetFrom() {
			Holder.margin.left = FromPosition;
		}

		override protected void SetTarget() {
			Holder.margin.left = TargetPosition;
		}
		
		override protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to) { }
	}
}
