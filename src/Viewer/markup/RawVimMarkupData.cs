using System.Collections.Generic;
using UnityEngine;
using vim;

namespace markup
{
    /// <summary>
    /// The raw form of a markup stored in an issue (its vim record): it rebuilds the editor's shape
    /// for an image of a given size, and is saved back as the same record.
    /// </summary>
    public class RawVimMarkupData : IRawData
    {
        public readonly Marker.Markup markup;

        /// <summary>The size of the image the markup is drawn over.</summary>
        public readonly Vector2 imgSize;

        public RawVimMarkupData(Marker.Markup markup) : this(markup, Vector2.one) { }

        public RawVimMarkupData(Marker.Markup markup, Vector2 imgSize)
        {
            this.markup = markup;
            this.imgSize = imgSize;
        }

        /// <summary>The same record over an image of another size.</summary>
        public RawVimMarkupData WithImageSize(Vector2 size)
        {
            return new RawVimMarkupData(markup, size);
        }

        public IDrawbleMarkup GetDrawbleMarkup()
        {
            return MPShape.Create(markup.data, imgSize);
        }

        public IEditableMarkup GetEditableMarkup(IUIData viewData)
        {
            return MPShape.Create(markup.data, viewData != null ? viewData.initialImgSize : imgSize);
        }

        public IEnumerable<Marker.Markup> GetVimMarkupDataForIssueSave()
        {
            yield return markup;
        }

        /// <summary>Issue pins are stored as the issue's pin, never as a markup record.</summary>
        public aux.MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin()
        {
            return null;
        }

        /// <summary>
        /// The record for a vector page (PDF export): its points are relative to the image width, so
        /// they are scaled by the page width.
        /// </summary>
        public VectorDocumentProcessor.MarkupData ToVector(Vector2 extents)
        {
            var data = markup.data;
            var points = new List<Vector2>();
            if (data.points != null)
                foreach (var p in data.points)
                    points.Add(new Vector2(p.x * extents.x, p.y * extents.x));
            return new VectorDocumentProcessor.MarkupData
            {
                markupType = (int)data.type,
                color = ColorsDef.ConvertToColor(data.stroke != null ? (ColorTypeEnum)data.stroke.color : ColorTypeEnum.Red),
                lineWidth = data.stroke != null ? data.stroke.thickness : 1f,
                points = points.ToArray(),
                text = data.text_data != null ? data.text_data.text : null,
                fontSize = data.text_data != null ? data.text_data.size : 0f
            };
        }
    }

    /// <summary>
    /// The markups of an issue drawn over its picture (snapshot or pasted image).
    /// </summary>
    public class RegularMarkupsPack : IMarkupsPack
    {
        protected readonly List<IRawData> markups;

        public RegularMarkupsPack(List<IRawData> markups)
        {
            this.markups = markups ?? new List<IRawData>();
        }

        public virtual List<IRawData> Unpack(Vector2 sheetSize)
        {
            return markups.ConvertAll(raw => Resize(raw, sheetSize));
        }

        protected static IRawData Resize(IRawData raw, Vector2 size)
        {
            var vim = raw as RawVimMarkupData;
            return vim != null ? vim.WithImageSize(size) : raw;
        }

        public List<VectorDocumentProcessor.MarkupData> UnpackVector(Vector2 extents)
        {
            var result = new List<VectorDocumentProcessor.MarkupData>();
            foreach (var raw in markups)
            {
                var vim = raw as RawVimMarkupData;
                if (vim != null)
                    result.Add(vim.ToVector(extents));
            }
            return result;
        }
    }

    /// <summary>
    /// The markups of an issue made on a sheet with its pin, which sits among them at pinIndex (the
    /// number of markups before it). Without markups (they are over the snapshot) only the pin.
    /// </summary>
    public abstract class Issue2DMarkupsPack : RegularMarkupsPack
    {
        public readonly int pinIndex;

        protected Issue2DMarkupsPack(int pinIndex, List<IRawData> markups) : base(markups)
        {
            this.pinIndex = pinIndex;
        }

        protected abstract PinEditableShape CreatePin(Vector2 sheetSize);

        public override List<IRawData> Unpack(Vector2 sheetSize)
        {
            var result = base.Unpack(sheetSize);
            var pin = CreatePin(sheetSize);
            if (pin != null)
                result.Insert(Mathf.Clamp(pinIndex, 0, result.Count), new PinRawData(pin));
            return result;
        }
    }

    public class Regular2DMarkupsPack : Issue2DMarkupsPack
    {
        public readonly aux.MarkupHelper.RegularIssuePinData pin;

        public Regular2DMarkupsPack(aux.MarkupHelper.RegularIssuePinData pin, int pinIndex, List<IRawData> markups) : base(pinIndex, markups)
        {
            this.pin = pin;
        }

        protected override PinEditableShape CreatePin(Vector2 sheetSize)
        {
            return pin == null ? null : new PinEditableShape(sheetSize, pin.pos, pin.scale, pin.visible);
        }
    }

    public class Stamp2DMarkupsPack : Issue2DMarkupsPack
    {
        public readonly aux.MarkupHelper.StampPinData pin;

        public Stamp2DMarkupsPack(aux.MarkupHelper.StampPinData pin, int pinIndex, List<IRawData> markups) : base(pinIndex, markups)
        {
            this.pin = pin;
        }

        protected override PinEditableShape CreatePin(Vector2 sheetSize)
        {
            return pin == null ? null : new StampEditableShape(sheetSize, pin.pos, pin.scale, pin.color, pin.abbreviation, pin.visible);
        }
    }
}
