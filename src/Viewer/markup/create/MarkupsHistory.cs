/*
 * Keeps a linear undo/redo list of history elements and a cursor, `position`, that splits applied
 * steps from undone ones. Add drops any undone tail before appending, so only the newest branch
 * survives. Undo and Redo first ask the handler to show the element's view, and only then move the
 * cursor and let the element call the matching handler method. Each element type calls exactly one
 * named method on IHistoryUndoRedoHandler, so the list never inspects what a step contains.
 * OnChanged fires after every successful mutation, so listeners such as a toolbar can refresh
 * their undo and redo availability.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using issue;

namespace markup.create
{
    /// <summary>
    /// Undo/redo list of a markup editing session. Each element remembers the view it was made on
    /// (sheet, image, 3D position, 2D pin) and the index of its markup in the layer; undoing or
    /// redoing first brings that view back, then hands the element to the handler's matching
    /// Undo_/Redo_ method.
    /// </summary>
    public class MarkupsHistory
    {
        /// <summary>
        /// Base of every recorded step. Both fields are readonly, so an element never changes after
        /// it is recorded.
        /// </summary>
        public abstract class MarkupHistoryElem
        {
            /// <summary>
            /// The view the step was made on; BringView compares it with the handler's current view
            /// before the step is undone or redone.
            /// </summary>
            public readonly HistoryOverView view;
            /// <summary>
            /// Locates the markup within its layer. Steps are only undone in strict reverse order
            /// and redone in forward order, so the layer should be in the same state as when the
            /// step was recorded.
            /// </summary>
            public readonly int markupIndex;

            protected MarkupHistoryElem(HistoryOverView view, int markupIndex)
            {
                this.view = view;
                this.markupIndex = markupIndex;
            }

            /// <summary>
            /// Each subclass forwards to a handler method named after itself. Adding a new kind of
            /// step needs a new Undo_/Redo_ pair on IHistoryUndoRedoHandler.
            /// </summary>
            public abstract void Undo(IHistoryUndoRedoHandler handler);
            public abstract void Redo(IHistoryUndoRedoHandler handler);
        }

        /// <summary>
        /// A property of one markup changed from oldValue to newValue.
        /// </summary>
        public abstract class PropChanged<T> : MarkupHistoryElem
        {
            /// <summary>
            /// The value the handler restores on undo.
            /// </summary>
            public readonly T oldValue;
            /// <summary>
            /// The value the handler reapplies on redo.
            /// </summary>
            public readonly T newValue;

            protected PropChanged(HistoryOverView view, int markupIndex, T oldValue, T newValue) : base(view, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            /// <summary>
            /// Compares the two values with EqualityComparer&lt;T&gt;.Default, so floats must match
            /// exactly and a null string differs from an empty one. Add never checks this, so any
            /// filtering of no-op steps is up to the code that records them.
            /// </summary>
            public bool changed { get { return !EqualityComparer<T>.Default.Equals(oldValue, newValue); } }
        }

        /// <summary>
        /// Undo dispatches to Undo_MarkupCreated and redo to Redo_MarkupCreated.
        /// </summary>
        public class MarkupCreated : MarkupHistoryElem
        {
            /// <summary>The created markup in raw form, rebuilt on redo.</summary>
            public readonly IRawData markup;
            /// <summary>
            /// Keeps the reference it is given, with markupIndex saying where the markup sits in
            /// its layer.
            /// </summary>
            public MarkupCreated(HistoryOverView view, int markupIndex, IRawData markup) : base(view, markupIndex) { this.markup = markup; }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupCreated(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupCreated(this); }
        }

        /// <summary>
        /// The mirror of MarkupCreated: the raw markup is held so the handler can bring it back on
        /// undo.
        /// </summary>
        public class MarkupDeleted : MarkupHistoryElem
        {
            /// <summary>The deleted markup in raw form, rebuilt on undo at markupIndex.</summary>
            public readonly IRawData markup;
            public MarkupDeleted(HistoryOverView view, int markupIndex, IRawData markup) : base(view, markupIndex) { this.markup = markup; }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupDeleted(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupDeleted(this); }
        }

        /// <summary>
        /// Holds the old and new positions together in one MarkupChangePositionData.
        /// </summary>
        public class MarkupMoved : MarkupHistoryElem
        {
            public readonly MarkupChangePositionData positionData;
            public MarkupMoved(HistoryOverView view, int markupIndex, MarkupChangePositionData positionData) : base(view, markupIndex) { this.positionData = positionData; }
            /// <summary>
            /// Both accessors read through positionData on every call, so they report whatever that
            /// object currently holds.
            /// </summary>
            public IPositionData oldPosition { get { return positionData.oldPosition; } }
            public IPositionData newPosition { get { return positionData.newPosition; } }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupMoved(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupMoved(this); }
        }

        /// <summary>
        /// The background image changed. With SAVE_TEXTURE_CHANGE_WHITH_MARKUPS the markups drawn
        /// over the old image are kept so undo can put them back.
        /// </summary>
        public class TextureChanged : MarkupHistoryElem
        {
            /// <summary>
            /// Nullable, so either side of the change can be absent.
            /// </summary>
            public readonly TextureInfo? oldTexture;
            public readonly TextureInfo? newTexture;
            /// <summary>
            /// Passed through untouched; the handler decides what to do with it.
            /// </summary>
            public readonly HistoryAction action;
            /// <summary>
            /// The markups drawn over the old image.
            /// </summary>
            public readonly List<IRawData> oldMarkups;

            public TextureChanged(HistoryOverView view, int markupIndex, TextureInfo? oldTexture, TextureInfo? newTexture, HistoryAction action, List<IRawData> oldMarkups = null)
                : base(view, markupIndex)
            {
                this.oldTexture = oldTexture;
                this.newTexture = newTexture;
                this.action = action;
                // A null argument becomes an empty list, so the handler can iterate oldMarkups
                // without a null check.
                this.oldMarkups = oldMarkups ?? new List<IRawData>();
            }

            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_TextureChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_TextureChanged(this); }
        }

        /// <summary>The 3D position of the issue moved.</summary>
        public class Position3DChanged : PropChanged<DataWithChange<Vector3>?>
        {
            /// <summary>
            /// The values are nullable DataWithChange, so a step can record a position appearing
            /// where there was none. For example, oldValue null and newValue set with changed true
            /// records the first placement of the issue.
            /// </summary>
            public Position3DChanged(HistoryOverView view, int markupIndex, DataWithChange<Vector3>? oldValue, DataWithChange<Vector3>? newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_Pos3dChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_Pos3dChanged(this); }
        }

        /// <summary>
        /// Records an edit to a markup's text. Undo_MarkupTextChanged gets oldValue back and
        /// Redo_MarkupTextChanged gets newValue.
        /// </summary>
        public class TextPropChanged : PropChanged<string>
        {
            public TextPropChanged(HistoryOverView view, int markupIndex, string oldValue, string newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupTextChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupTextChanged(this); }
        }

        /// <summary>
        /// The float-valued properties (text size, stroke thickness, arrow size, stamp size, pin
        /// size) each get their own subclass. Each one dispatches to a distinct handler method even
        /// though the value type is the same.
        /// </summary>
        public class TextSizePropChanged : PropChanged<float>
        {
            public TextSizePropChanged(HistoryOverView view, int markupIndex, float oldValue, float newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupTextSizeChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupTextSizeChanged(this); }
        }

        public class StrokeThicknessPropChanged : PropChanged<float>
        {
            public StrokeThicknessPropChanged(HistoryOverView view, int markupIndex, float oldValue, float newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupStrokeThicknessChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupStrokeThicknessChanged(this); }
        }

        public class ArrowSizePropChanged : PropChanged<float>
        {
            public ArrowSizePropChanged(HistoryOverView view, int markupIndex, float oldValue, float newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupArrowSizePropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupArrowSizePropChanged(this); }
        }

        /// <summary>
        /// The enum-valued style changes follow the same pattern: one subclass per property, so the
        /// handler knows which property to set without a tag field.
        /// </summary>
        public class StrokeTypePropChanged : PropChanged<LineTypeEnum>
        {
            public StrokeTypePropChanged(HistoryOverView view, int markupIndex, LineTypeEnum oldValue, LineTypeEnum newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupStrokeTypePropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupStrokeTypePropChanged(this); }
        }

        public class TextColorPropChanged : PropChanged<ColorTypeEnum>
        {
            public TextColorPropChanged(HistoryOverView view, int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupTextColorPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupTextColorPropChanged(this); }
        }

        public class TextAlignmentPropChanged : PropChanged<TextAlignmentEnum>
        {
            public TextAlignmentPropChanged(HistoryOverView view, int markupIndex, TextAlignmentEnum oldValue, TextAlignmentEnum newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupTextAlignmentPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupTextAlignmentPropChanged(this); }
        }

        public class StrokeColorPropChanged : PropChanged<ColorTypeEnum>
        {
            public StrokeColorPropChanged(HistoryOverView view, int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupStrokeColorPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupStrokeColorPropChanged(this); }
        }

        public class FillColorPropChanged : PropChanged<ColorTypeEnum>
        {
            public FillColorPropChanged(HistoryOverView view, int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupFillColorPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupFillColorPropChanged(this); }
        }

        public class OpacityPropChanged : PropChanged<OpacityTypeEnum>
        {
            public OpacityPropChanged(HistoryOverView view, int markupIndex, OpacityTypeEnum oldValue, OpacityTypeEnum newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupOpacityPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupOpacityPropChanged(this); }
        }

        public class ArrowStartPropChanged : PropChanged<ArrowheadTypeEnum>
        {
            public ArrowStartPropChanged(HistoryOverView view, int markupIndex, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupArrowStartPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupArrowStartPropChanged(this); }
        }

        public class ArrowEndPropChanged : PropChanged<ArrowheadTypeEnum>
        {
            public ArrowEndPropChanged(HistoryOverView view, int markupIndex, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupArrowEndPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupArrowEndPropChanged(this); }
        }

        /// <summary>
        /// The draw order changed: the markup went from index oldValue to index newValue.
        /// </summary>
        public class MarkupOrderChanged : PropChanged<int>
        {
            /// <summary>
            /// The new index is passed as markupIndex, so the element points at where the markup
            /// sits after the change. For example, a move from 2 to 5 gives markupIndex 5, oldValue
            /// 2 and newValue 5; undo finds the markup at 5 and puts it back at 2.
            /// </summary>
            public MarkupOrderChanged(HistoryOverView view, int oldIndex, int newIndex) : base(view, newIndex, oldIndex, newIndex) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_MarkupOrderChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_MarkupOrderChanged(this); }
        }

        /// <summary>
        /// Stamp color is stored as a Unity Color, so `changed` compares all four channels exactly.
        /// </summary>
        public class StampColorPropChanged : PropChanged<Color>
        {
            public StampColorPropChanged(HistoryOverView view, int markupIndex, Color oldValue, Color newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_StampColorPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_StampColorPropChanged(this); }
        }

        public class StampSizePropChanged : PropChanged<float>
        {
            public StampSizePropChanged(HistoryOverView view, int markupIndex, float oldValue, float newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_StampSizePropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_StampSizePropChanged(this); }
        }

        /// <summary>
        /// The boolean visibility toggles (stamp, pin, callout border) record plain true/false
        /// pairs; `changed` is true only when the flag actually flipped.
        /// </summary>
        public class StampVisibilityPropChanged : PropChanged<bool>
        {
            public StampVisibilityPropChanged(HistoryOverView view, int markupIndex, bool oldValue, bool newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_StampVisibilityPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_StampVisibilityPropChanged(this); }
        }

        public class RegularPinSizePropChanged : PropChanged<float>
        {
            public RegularPinSizePropChanged(HistoryOverView view, int markupIndex, float oldValue, float newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_RegularPinSizePropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_RegularPinSizePropChanged(this); }
        }

        public class RegularPinVisibilityPropChanged : PropChanged<bool>
        {
            public RegularPinVisibilityPropChanged(HistoryOverView view, int markupIndex, bool oldValue, bool newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_RegularPinVisibilityPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_RegularPinVisibilityPropChanged(this); }
        }

        public class CalloutBorderVisibilityPropChanged : PropChanged<bool>
        {
            public CalloutBorderVisibilityPropChanged(HistoryOverView view, int markupIndex, bool oldValue, bool newValue) : base(view, markupIndex, oldValue, newValue) { }
            public override void Undo(IHistoryUndoRedoHandler handler) { handler.Undo_CalloutBorderVisibilityPropChanged(this); }
            public override void Redo(IHistoryUndoRedoHandler handler) { handler.Redo_CalloutBorderVisibilityPropChanged(this); }
        }

        /// <summary>
        /// Holds applied steps first and undone steps after them. The invariant is 0 &lt;= position
        /// &lt;= elems.Count.
        /// </summary>
        readonly List<MarkupHistoryElem> elems = new List<MarkupHistoryElem>();
        /// <summary>Number of applied elements; elements from here on can be redone.</summary>
        int position;

        /// <summary>Raised after any add, undo, redo or clear.</summary>
        public event Action OnChanged;

        /// <summary>
        /// True while at least one applied step remains before the cursor.
        /// </summary>
        public bool CanUndo { get { return position > 0; } }
        /// <summary>
        /// True while undone steps remain after the cursor; Add clears them.
        /// </summary>
        public bool CanRedo { get { return position < elems.Count; } }
        /// <summary>
        /// Counts applied and undone steps together.
        /// </summary>
        public int Count { get { return elems.Count; } }

        /// <summary>
        /// Records a new step; the steps undone before it can no longer be redone.
        /// </summary>
        public void Add(MarkupHistoryElem elem)
        {
            // A null element is ignored without raising OnChanged.
            if (elem == null)
                return;
            // Discards the redo tail. For example, with 5 elements and position 3 after two undos,
            // RemoveRange(3, 2) drops the last two, the new element becomes index 3, and position
            // becomes 4.
            if (position < elems.Count)
                elems.RemoveRange(position, elems.Count - position);
            elems.Add(elem);
            // After Add the cursor always sits at the end, so CanRedo is false.
            position = elems.Count;
            Changed();
        }

        /// <summary>
        /// Undoes the last applied step. A step made on another view first switches to that view;
        /// when the handler cannot switch, nothing happens and false is returned.
        /// </summary>
        public bool Undo(IHistoryUndoRedoHandler handler)
        {
            if (!CanUndo)
                return false;
            // The last applied step sits just before the cursor.
            var elem = elems[position - 1];
            // The view switch happens before the cursor moves, so a refused switch leaves the list
            // and position untouched and the same undo can be tried again.
            if (!BringView(handler, elem))
                return false;
            // The cursor moves before the element runs its handler method.
            position--;
            elem.Undo(handler);
            Changed();
            return true;
        }

        public bool Redo(IHistoryUndoRedoHandler handler)
        {
            if (!CanRedo)
                return false;
            // The first undone step sits exactly at the cursor.
            var elem = elems[position];
            // As in Undo, a refused view switch returns false with nothing changed.
            if (!BringView(handler, elem))
                return false;
            // Mirrors Undo: the cursor advances past the step, then the step is reapplied.
            position++;
            elem.Redo(handler);
            Changed();
            return true;
        }

        /// <summary>
        /// Resets to an empty list with the cursor at 0, so both CanUndo and CanRedo become false.
        /// OnChanged is raised even when the list was already empty.
        /// </summary>
        public void Clear()
        {
            elems.Clear();
            position = 0;
            Changed();
        }

        static bool BringView(IHistoryUndoRedoHandler handler, MarkupHistoryElem elem)
        {
            // Short-circuits: TrySetView is only called when the handler is not already on the
            // element's view.
            return handler.IsOnTheView(elem.view) || handler.TrySetView(elem.view);
        }

        /// <summary>
        /// Called only after a successful mutation, so listeners never see a failed undo or redo.
        /// </summary>
        void Changed()
        {
            if (OnChanged != null)
                OnChanged();
        }
    }
}
