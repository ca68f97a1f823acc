using System.Collections.Generic;
using UnityEngine;

namespace markup
{
    /// <summary>
    /// A shape drawn over a sheet as one vector markup (a rectangle, a line, a link bubble): its
    /// style and its points in sheet units (the sheet is 1 wide). Its raw data is the issue markup
    /// record of the same kind.
    /// </summary>
    public abstract class SingleShapeData : IDrawbleMarkup, IVectorMarkupDrawablePart
    {
        public const int MarkupTypeRect = 0;
        public const int MarkupTypeEllipse = 1;
        public const int MarkupTypeLine = 2;
        public const int MarkupTypeText = 3;
        public const int MarkupTypePolyline = 4;

        static int lastId;

        protected SingleShapeData()
        {
            Id = System.Threading.Interlocked.Increment(ref lastId);
            eStrokeType = LineTypeEnum.Type1;
            eStrokeColor = ColorTypeEnum.Red;
            eFillColor = ColorTypeEnum.White;
            eOpacity = OpacityTypeEnum.None;
            strokeThickness = 0.002f;
        }

        public int Id { get; private set; }

        public OpacityTypeEnum eOpacity { get; set; }
        public ColorTypeEnum eFillColor { get; set; }
        public LineTypeEnum eStrokeType { get; set; }
        public ColorTypeEnum eStrokeColor { get; set; }
        public float strokeThickness { get; set; }

        public bool UpdateRenderShape { get; set; }
        public bool renderShapeChanged { get; set; }
        public bool selectionChanged { get; set; }
        public Vector2 imgSize { get; private set; }
        public int partsCount { get { return 1; } }

        protected abstract int MarkupType { get; }
        protected abstract Vector2[] GetPoints();
        public abstract Rect GetBounds();

        protected virtual string Text { get { return null; } }
        protected virtual float FontSize { get { return 0f; } }

        /// <summary>The fill's opacity, 0..1 (None: not filled).</summary>
        public float Opacity { get { return (int)eOpacity / 10f; } }

        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            var data = new VectorDocumentProcessor.MarkupData();
            UpdateRenderData(ref data);
            return new List<VectorDocumentProcessor.MarkupData> { data };
        }

        public void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            data.markupType = MarkupType;
            var stroke = ColorsDef.ConvertToColor(eStrokeColor);
            if (eStrokeType == LineTypeEnum.None)
            {
                var fill = ColorsDef.ConvertToColor(eFillColor);
                fill.a = Opacity;
                data.color = fill;
                data.lineWidth = 0f;
            }
            else
            {
                data.color = stroke;
                data.lineWidth = strokeThickness;
            }
            data.points = GetPoints();
            data.text = Text;
            data.fontSize = FontSize;
        }

        public virtual bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            mupView.UpdateMarkup(this);
            renderShapeChanged = false;
            return true;
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            mupView.ChangeMarkupLayer(this, layer);
            return true;
        }

        public virtual void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            mupView.RemoveMarkup(this);
        }

        public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate()
        {
            return IsTextElement() ? this : null;
        }

        public virtual bool IsTextElement()
        {
            return false;
        }

        public virtual void RefreshWithTextExtents(float tWidth, float tHeight)
        {
        }

        public virtual void OnBeforeRender()
        {
        }

        public void ChangeImageSize(Vector2 size)
        {
            if (imgSize == size)
                return;
            imgSize = size;
            renderShapeChanged = true;
        }

        public virtual bool IsClicked(Vector2 pos)
        {
            return GetBounds().Contains(pos);
        }

        public virtual void ClearView()
        {
        }

        /// <summary>The markup record of the shape: the same kind, style, text and points.</summary>
        public IRawData Convert2Raw()
        {
            var kinds = new[] { vim.SMarker.MarkupType.Rect, vim.SMarker.MarkupType.Ellipse, vim.SMarker.MarkupType.Arrow, vim.SMarker.MarkupType.Text, vim.SMarker.MarkupType.Polyline };
            var data = new vim.SMarker.Markup
            {
                type = kinds[MarkupType],
                stroke = new vim.SMarker.MarkupStroke { color = (int)eStrokeColor, thickness = strokeThickness, type = (int)eStrokeType },
                fill = new vim.SMarker.MarkupFill { color = (int)eFillColor, opacity = eOpacity == OpacityTypeEnum.None ? 1f : Opacity },
                text_data = new vim.SMarker.MarkupText { text = Text ?? string.Empty, color = (int)eStrokeColor, size = FontSize },
                points = new List<vim.SMarker.Vector2>(System.Array.ConvertAll(GetPoints(), p => new vim.SMarker.Vector2 { x = p.x, y = p.y })),
            };
            return aux.MarkupHelper.CreateRaw(new vim.Marker.Markup(data));
        }
    }
}
