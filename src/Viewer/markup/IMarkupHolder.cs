/*
 * Declares the markup contracts: drawable markups that update inside a texture holder, with
 * selectable, draggable and editable layers on top, along with pins, inspector models and
 * recyclable selection widgets. An IRawData yields drawable or editable markups, and a drawable
 * markup converts back with Convert2Raw. Editable markups open inspectors through CallInspector,
 * and an inspector's Show takes an inspector model that raises OnModelWasChanged. Selection lines,
 * handles and snaps are spawned through IUIData, and each one can be recycled.
 */
using cnoutine;
using iGUI;
using System.Collections.Generic;
using UnityEngine;

namespace markup
{
    /// <summary>
    /// Render state is split across three settable flags, UpdateRenderShape, renderShapeChanged and
    /// selectionChanged, which outside code can both read and reset.
    /// </summary>
    public interface IDrawbleMarkup
    {
        List<VectorDocumentProcessor.MarkupData> GetRenderData();

        bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView);

        bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer);

        void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView);

        /// <summary>
        /// Text sizing goes through three members: IsTextElement, this part to update, and
        /// RefreshWithTextExtents, which takes a width and a height.
        /// </summary>
        IVectorMarkupDrawablePart TextExtentsPart_ToUpdate();

        bool IsTextElement();

        void RefreshWithTextExtents(float tWidth, float tHeight);

        Rect GetBounds();

        bool UpdateRenderShape { get; set; }

        bool renderShapeChanged { get; set; }

        void OnBeforeRender();

        void ChangeImageSize(Vector2 size);
        bool IsClicked(Vector2 pos);
        void ClearView();

        int partsCount { get; }

        Vector2 imgSize { get; }

        /// <summary>
        /// Turns the markup back into IRawData, from which a drawable or editable markup can be
        /// rebuilt.
        /// </summary>
        IRawData Convert2Raw();

        bool selectionChanged { get; set; }


    }

    public interface ISelectableMarkup : IDrawbleMarkup
    {
        bool ShowSelection { get; set; }
        void DrawSelection();
    }

    /// <summary>
    /// Lists the editable, draggable and selectable interfaces again; repeating inherited
    /// interfaces in C# adds no members.
    /// </summary>
    public interface IPinMarkup : IEditableMarkup, IDraggableAndSelectableMarkup, ISelectableMarkup, IDrawbleMarkup, IDraggableMarkup
    {
        bool PinVisible { get; set; }

        Vector2 PinPosition { get; }
        /// <summary>
        /// PinSize can be set, while PinPosition is read-only on this interface.
        /// </summary>
        float PinSize { get; set; }
        bool isStampPin { get; }
    }

    public interface IEditableMarkup : IDraggableAndSelectableMarkup, ISelectableMarkup, IDrawbleMarkup, IDraggableMarkup
    {
        IPinMarkup As2DPin();
        /// <summary>
        /// Nullable, so an editable markup may report no statistics event.
        /// </summary>
        vim.StatActionType? StatisticsEvent { get; }
        bool CanEditText { get; }
        bool refreshRect { get; set; }
        MarkupChangePositionData GetChangePositionData();
        void SetPositionFromData(IPositionData pData);

        void SaveProps();

        void LoadProps();
        bool IsClickedOnText(Vector2 pos);

        Vector2 GetMassCenter();

        bool IsShift();

        /// <summary>
        /// Handles are addressed by HandleIndex here but by int in GetRotateHandleIndex and in
        /// IDraggableMarkup.
        /// </summary>
        Vector2 GetHandlePosition(HandleIndex handleIndex);
        int GetRotateHandleIndex();

        void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData);

        /// <summary>
        /// Thickness has a min, a max and a thiknessToInt value; text size has a matching min, max
        /// and textSizeToInt trio below.
        /// </summary>
        float minThickness { get; }
        float maxThickness { get; }
        float thiknessToInt { get; }
        /// <summary>
        /// Returns a float computed from the current size, a speed and a time; textSize is a
        /// separate settable property.
        /// </summary>
        float ChangeTextSize(float curSize, float speed, float time);
        Vector2 relative2gui(Vector2 relative);

        #region properties for both text and shape
        string text { get; set; }
        ColorTypeEnum eTextColor { get; set; }
        float textSize { get; set; }
        TextAlignmentEnum textAlignment { get; set; }
        float minTextSize { get; }
        float maxTextSize { get; }
        float textSizeToInt { get; }

        float strokeThickness { get; set; }
        Color strokeColor { get; }
        ColorTypeEnum eStrokeColor { get; set; }
        LineTypeEnum eStrokeType { get; set; }
        Color fillColor { get; }
        ColorTypeEnum eFillColor { get; set; }
        float opacity { get; }
        OpacityTypeEnum eOpacity { get; set; }

        float arrowSize { get; set; }
        ArrowheadTypeEnum eArrowStart { get; set; }
        ArrowheadTypeEnum eArrowEnd { get; set; }

        bool hasCalloutBorder { get; set; }

        #endregion
    }

    /// <summary>
    /// Declares no members, so it only marks a type.
    /// </summary>
    public interface IDraggableAndSelectableMarkup
    {

    }

    public interface IDraggableMarkup : IDrawbleMarkup
    {
        bool Movable { get; }
        /// <summary>
        /// Returns a nullable HandleData, which leaves room for a position that hits no handle.
        /// </summary>
        HandleData? GetHandleByPosition(Vector2 pos);
        bool IsRotationHandler(int handleIndx);
        void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative);
        void ToggleSelection(HandleData handle, bool state);
        void ToggleHandlesVisible(bool select);
        void SavePositionData();

        void DragHandle(Vector2 p1, Vector2 p2, int handle);
        void Move(Vector2 offset);
        void OnMouseUp();
    }

    public interface IHoverable
    {
        bool IsMouseTrasformedOverMarkup(Vector2 mouseTransformed);
    }

    public interface ISelectionLine : IRecyclable
    {
        void SetPosition(Vector2 p1, Vector2 p2);
        void SetAlpha(float a);
        void SetSelectionColor(Color col);
    }

    public interface ISelectionHandle : IRecyclable
    { 
        void ToggleSelection(bool selected);
        void SetPosition(Vector2 pos);
        Vector2 getPosition();
    }
    
    public interface ISnap : IRecyclable
    {
        void SetPosition(Vector2 p1);
    }
    
    /// <summary>
    /// Spawns the selection lines, handles and snaps, each of which is IRecyclable; the ruler snap
    /// returns the concrete SnappingSheetHandle5 instead of an interface.
    /// </summary>
    public interface IUIData
    {
        Vector2 initialImgSize { get; }
        float initialWidthPoints { get; }

        ISelectionLine SpawnLine();

        ISelectionHandle SpawnHandle();

        ISnap SpawnSnap();

        SnappingSheetHandle5 SpawnRulerSnap();
    }

    /// <summary>
    /// Conversion to local space is offered for points only, while conversion to screen space
    /// covers both points and deltas.
    /// </summary>
    public interface IMarkupMouseTransformer
    {
        Vector2 TransformPointToLocal(Vector2 pos);
        Vector2 TransformLocalDeltaToScreen(Vector2 pos);
        Vector2 TransformLocalPointToScreen(Vector2 pos);
    }

    public interface IInspectorModel
    {
        event System.Action OnModelWasChanged;
        void SaveShapeProps();
    }

    public interface IPrimitiveInspectorModel : IInspectorModel
    {
        markup.ColorTypeEnum BackgroundColor { get; set; }
        markup.OpacityTypeEnum BackgroundOpacity { get; set; }
        markup.ColorTypeEnum BorderColor { get; set; }
        /// <summary>
        /// Weights are int properties, while ChangeBorderWeight takes a float modifier.
        /// </summary>
        int BorderWeight { get; set; }
        void ChangeBorderWeight(float modifier);
        markup.LineTypeEnum BorderLineType { get; set; }
    }

    public interface IArrowInspectorModel : IInspectorModel
    {
        bool isLine { get; }
        markup.ColorTypeEnum LineColor { get; set; }
        int LineWeight { get; set; }
        void ChangeLineWeight(float modifier);
        markup.LineTypeEnum LineType { get; set; }
        ArrowheadTypeEnum StartArrowheadType { get; set; }
        ArrowheadTypeEnum EndArrowheadType { get; set; }
        int ArrowheadSize { get; set; }
        void ChangeArrowheadSize(float modifier);
    }

    /// <summary>
    /// Extends IArrowInspectorModel, so a callout model also carries line color, weight, type and
    /// both arrowheads; listing IInspectorModel again adds nothing.
    /// </summary>
    public interface ICalloutInspectorModel : IArrowInspectorModel, IInspectorModel
    {
        markup.ColorTypeEnum TextColor { get; set; }
        int TextSize { get; set; }
        void ChangeTextSize(float modifier);
        markup.TextAlignmentEnum TextAlignment { get; set; }
        markup.ColorTypeEnum BackgroundColor { get; set; }
        markup.OpacityTypeEnum BackgroundOpacity { get; set; }
        bool HasCalloutBorder { get; set; }
    }

    public interface ITextInspectorModel : IInspectorModel
    {
        markup.ColorTypeEnum TextColor { get; set; }
        int TextSize { get; set; }
        void ChangeTextSize(float modifier);
        markup.TextAlignmentEnum TextAlignment { get; set; }
        markup.ColorTypeEnum BackgroundColor { get; set; }
        markup.OpacityTypeEnum BackgroundOpacity { get; set; }
        markup.ColorTypeEnum BorderColor { get; set; }
        int BorderWeight { get; set; }
        void ChangeBorderWeight(float modifier);
        markup.LineTypeEnum BorderLineType { get; set; }
    }

    public interface IInspector : input2.IToggleConsumer
    {
        event System.Action OnDelete;
        event System.Action OnWantsToBeClosed;
        /// <summary>
        /// Model can be set on its own, and Show also takes a model together with the
        /// dummyInspector flag.
        /// </summary>
        markup.IInspectorModel Model { get; set; }
        void Show(IInspectorModel model, bool dummyInspector);
        List<iGUIElement> GetComboboxes();
        void ForceRefresh();

        bool IsVisible { get; set; }
    }

    public interface IMarkupTextureHolder
    {
        void SetTexture(Texture2D texture);

        IVectorTexureView DrawWithVectorDocument { get; }
    }

    public interface IRecyclable
    { 
        void Recycle();
    }

    /// <summary>
    /// T must be a reference type that implements IDrawbleMarkup; the predicate decides which
    /// markup qualifies.
    /// </summary>
    public interface IGetFrontMarkup<T> where T : class, IDrawbleMarkup
    {
        T GetFrontMarkupByCondition(System.Predicate<T> condition);
    }

    public interface IHasClickableIssueMarkups
    {
        /// <summary>
        /// Returns the MarkerComponent of the issue markup under the given mouse point.
        /// </summary>
        MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse);
    }

    public interface IVectorMarkupDrawablePart
    {
        int Id { get; }
        /// <summary>
        /// The data is passed by ref, so the part writes straight into the caller's variable.
        /// </summary>
        void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data);
    }
}
