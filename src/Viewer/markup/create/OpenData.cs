using System;
using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
    /// <summary>
    /// How the markup editor opens: to create an issue or edit one (issueWrapper), over an image
    /// (the texture part) and/or over a sheet (the sheet part), where the issue may be placed, and what
    /// to call when the user is done or cancels.
    /// </summary>
    public class OpenData
    {
        public enum Mode { eCREATION, eEDIT }

        public enum PositionMode { None, Mode2D, Mode3D }

        /// <summary>The issue edited: its component and the data shown (its state at a comment in history).</summary>
        public class IssueObject
        {
            public readonly MarkerComponent issue;
            public readonly vim.Marker issueData;

            public IssueObject(MarkerComponent issue, vim.Marker issueData)
            {
                this.issue = issue;
                this.issueData = issueData;
            }
        }

        public readonly Mode mode;
        public readonly Action<ReturnData> onDone;
        public readonly Action onCancel;

        public IssueObject issueWrapper;
        public PositionMode enabledPositioning = PositionMode.None;
        /// <summary>Open in the step that places the issue.</summary>
        public bool enterSetPositionMode;
        public bool setIssueViewOnOpenScene;
        public bool allowTakeSceneScreenshot;
        /// <summary>Restore the isolation of the issue's objects when done.</summary>
        public bool ApplyIsotateState;

        // texture part
        public issue.TextureInfo? texture { get; private set; }
        public IMarkupsPack textureMarkups { get; private set; }
        public ImageGestureHandler.ImgProps textureProps { get; private set; }
        public bool useRealResolution { get; private set; }
        public bool drawIssuePointer { get; private set; }

        // sheet part
        public ISheetView sheetView { get; private set; }
        public ralveto.Project.Sheet sheetDoc { get; private set; }
        public IGestureHandler sheetGestures { get; private set; }
        public IZoomButtonsHandler zoomHandler { get; private set; }
        public List<IRawData> sheetMarkups { get; private set; }
        public IMarkupsPack sheetMarkupsPack { get; private set; }

        public OpenData(Mode mode, Action<ReturnData> onDone, Action onCancel)
        {
            this.mode = mode;
            this.onDone = onDone;
            this.onCancel = onCancel;
        }

        public bool HasTexturePart { get { return texture.HasValue; } }
        public bool HasSheetPart { get { return sheetView != null; } }

        public void SetTexturePart(issue.TextureInfo tex, IMarkupsPack markups, ImageGestureHandler.ImgProps props,
            bool useRealResolution = false, bool drawIssuePointer = true)
        {
            texture = tex;
            textureMarkups = markups;
            textureProps = props;
            this.useRealResolution = useRealResolution;
            this.drawIssuePointer = drawIssuePointer;
        }

        public void SetSheetPart(ISheetView view, ralveto.Project.Sheet sheet, IGestureHandler gestures, IZoomButtonsHandler zoom, List<IRawData> markups)
        {
            SetSheet(view, sheet, gestures, zoom);
            sheetMarkups = markups ?? new List<IRawData>();
            sheetMarkupsPack = null;
        }

        public void SetSheetPart(ISheetView view, ralveto.Project.Sheet sheet, IGestureHandler gestures, IZoomButtonsHandler zoom, IMarkupsPack markups)
        {
            SetSheet(view, sheet, gestures, zoom);
            sheetMarkupsPack = markups;
            var size = view != null && view.HasExtents ? view.SheetExtents : Vector2.one;
            sheetMarkups = markups != null ? markups.Unpack(size) : new List<IRawData>();
        }

        void SetSheet(ISheetView view, ralveto.Project.Sheet sheet, IGestureHandler gestures, IZoomButtonsHandler zoom)
        {
            sheetView = view;
            sheetDoc = sheet;
            sheetGestures = gestures;
            zoomHandler = zoom;
        }

        /// <summary>The markups over the image when the editor opens.</summary>
        public List<IRawData> UnpackTextureMarkups()
        {
            if (textureMarkups == null || !texture.HasValue)
                return new List<IRawData>();
            var obj = texture.Value.texture;
            var tex = obj != null ? obj.texture : null;
            var size = tex != null ? new Vector2(tex.width, tex.height) : Vector2.one;
            return textureMarkups.Unpack(size);
        }
    }
}
