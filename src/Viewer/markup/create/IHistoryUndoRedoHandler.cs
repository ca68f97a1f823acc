/*
 * Replays recorded markup history in both directions. Every change type has an Undo_ and a Redo_
 * method taking the same record type, so one stored record must hold the state for either
 * direction, and a player picks the method by record type and direction. IsOnTheView and
 * TrySetView let a caller check for, and try to switch to, the view a record belongs to.
 */
namespace markup.create 
{
	public interface IHistoryUndoRedoHandler
	{
		bool IsOnTheView(HistoryOverView historyOverView);
		/// <summary>
		/// Returns whether switching to the given view worked, so a caller can avoid applying a
		/// record whose view could not be brought up.
		/// </summary>
		bool TrySetView(HistoryOverView historyOverView);
		/// <summary>
		/// Creation and deletion records are separate types, so undoing a creation and redoing a
		/// deletion go through different methods even where their effect is alike.
		/// </summary>
		void Undo_MarkupCreated(MarkupsHistory.MarkupCreated markupCreated);
		void Redo_MarkupCreated(MarkupsHistory.MarkupCreated markupCreated);
		void Undo_MarkupDeleted(MarkupsHistory.MarkupDeleted markupDeleted);
		void Redo_MarkupDeleted(MarkupsHistory.MarkupDeleted markupDeleted);
		void Undo_MarkupMoved(MarkupsHistory.MarkupMoved markupMoved);
		void Redo_MarkupMoved(MarkupsHistory.MarkupMoved markupMoved);
		/// <summary>
		/// Texture and 3D position changes have their own record types, outside the property region
		/// below.
		/// </summary>
		void Undo_TextureChanged(MarkupsHistory.TextureChanged textureChanged);
		void Redo_TextureChanged(MarkupsHistory.TextureChanged textureChanged);
		void Undo_Pos3dChanged(MarkupsHistory.Position3DChanged position3DChanged);
		void Redo_Pos3dChanged(MarkupsHistory.Position3DChanged position3DChanged);
		#region prop changed
		void Undo_MarkupTextChanged(MarkupsHistory.TextPropChanged textPropChanged);
		void Redo_MarkupTextChanged(MarkupsHistory.TextPropChanged textPropChanged);
		void Undo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged textSizePropChanged);
		void Redo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged textSizePropChanged);
		void Undo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged strokeThicknessPropChanged);
		void Redo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged strokeThicknessPropChanged);
		void Undo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged arrowSizePropChanged);
		void Redo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged arrowSizePropChanged);
		void Undo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged strokeTypePropChanged);
		void Redo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged strokeTypePropChanged);
		void Undo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged textColorPropChanged);
		void Redo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged textColorPropChanged);
		void Undo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged textAlignmentPropChanged);
		void Redo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged textAlignmentPropChanged);
		void Undo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged strokeColorPropChanged);
		void Redo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged strokeColorPropChanged);
		void Undo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged fillColorPropChanged);
		void Redo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged fillColorPropChanged);
		void Undo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged opacityPropChanged);
		void Redo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged opacityPropChanged);
		void Undo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged arrowStartPropChanged);
		void Redo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged arrowStartPropChanged);
		void Undo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged arrowEndPropChanged);
		void Redo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged arrowEndPropChanged);
		void Undo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged markupOrderChanged);
		void Redo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged markupOrderChanged);
		/// <summary>
		/// Stamps and regular pins each have their own size and visibility pairs with distinct
		/// record types, so the two kinds are replayed through separate methods.
		/// </summary>
		void Undo_StampColorPropChanged(MarkupsHistory.StampColorPropChanged stampColorPropChanged);
		void Redo_StampColorPropChanged(MarkupsHistory.StampColorPropChanged stampColorPropChanged);
		void Undo_StampSizePropChanged(MarkupsHistory.StampSizePropChanged stampSizePropChanged);
		void Redo_StampSizePropChanged(MarkupsHistory.StampSizePropChanged stampSizePropChanged);
		/// <summary>
		/// The parameter type is StampVisibilityPropChanged; the regular pin's visibility record is
		/// the separate RegularPinVisibilityPropChanged taken by the pair below.
		/// </summary>
		void Undo_StampVisibilityPropChanged(MarkupsHistory.StampVisibilityPropChanged regularPinVisibilityPropChanged);
		void Redo_StampVisibilityPropChanged(MarkupsHistory.StampVisibilityPropChanged regularPinVisibilityPropChanged);
		void Undo_RegularPinSizePropChanged(MarkupsHistory.RegularPinSizePropChanged regularPinSizePropChanged);
		void Redo_RegularPinSizePropChanged(MarkupsHistory.RegularPinSizePropChanged regularPinSizePropChanged);
		void Undo_RegularPinVisibilityPropChanged(MarkupsHistory.RegularPinVisibilityPropChanged regularPinVisibilityPropChanged);
		void Redo_RegularPinVisibilityPropChanged(MarkupsHistory.RegularPinVisibilityPropChanged regularPinVisibilityPropChanged);
		void Undo_CalloutBorderVisibilityPropChanged(MarkupsHistory.CalloutBorderVisibilityPropChanged calloutBorderVisibilityPropChanged);
		/// <summary>
		/// Callout border visibility closes the list and has no counterpart for the other markup
		/// kinds.
		/// </summary>
		void Redo_CalloutBorderVisibilityPropChanged(MarkupsHistory.CalloutBorderVisibilityPropChanged calloutBorderVisibilityPropChanged);
		#endregion
	}
}
