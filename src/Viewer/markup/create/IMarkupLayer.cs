/*
 * Markup layer exposing a MarkupManager and gesture handler, loading or clearing markups, fitting
 * and refreshing their rect, and handling zoom buttons.
 */
using System.Collections.Generic;
using issue;
using UnityEngine;
using Object = UnityEngine.Object;

namespace markup.create
{
	public interface IMarkupLayer : IRectProvider, IZoomButtonsHandler
	{
		MarkupLayerType layerType { get; }
		void Tick();
		MarkupManager markups { get; }
		IGestureHandler handler { get; }
		void SetMarkups(List<IRawData> rawMarkups = null);
		void ClearMarkups();
		Vector2? FitMarkupsOnFinish();
		void RefreshMarkupsRect();
		IUIData GetAuxData();
	}
}
