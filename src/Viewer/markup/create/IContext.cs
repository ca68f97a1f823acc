/*
 * Gathers what a markup-editing mode needs from its host: toolbar, pixel width, click strategy,
 * sheet and markup layers, hover, inspector and history hooks, plus adding and removing markups.
 */
using markup.draw;
using scene;
using UnityEngine;

namespace markup.create
{
	public interface IContext : IManagerEditMode<IEditableMarkup>, IGetFrontMarkup<IEditableMarkup>, IHoverable, IMarkupMouseTransformer, IHasInspectors, IRefreshInspector, IHistorySaver
	{
		EditMarkupsToolbar toolbar { get; }
		float pixelWidth { get; }
		ClickStrategy<IEditableMarkup> clickStrategy { get; }
		SheetLayer sheetLayer { get; }
		IMarkupLayer markupsLayer { get; }
		IMarkupLayer currentLayer { get; }
		IUIData GetAuxData();
		void RefreshCurrentLayer(IMarkupLayer layer);
		void AddMarkup(IEditableMarkup shape);
		void RemoveMarkup(IEditableMarkup shape);
	}
}
