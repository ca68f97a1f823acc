using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The markup editor under its older name, as 014's SheetFullViewScreen opens it: its OpenData
/// becomes a markup.create.OpenData for MarkupEditor, and MarkupEditor's result comes back as a
/// ReturnData with the issue's vim markups and its position on the sheet.
/// </summary>
public class GUICreateIssueMarkup : MonoBehaviour
{
    public class OpenData
    {
        public enum Mode { eCREATION, eEDIT }

        public readonly Mode mode;
        public readonly Action<ReturnData> onDone;
        public readonly Action onCancel;

        /// <summary>The issue is placed on the sheet first.</summary>
        public bool allowSetPositionMode2D;
        public ISheetView sheetVIew;
        public IZoomButtonsHandler zoomHandler;
        /// <summary>Takes the gestures under the editor (the sheet view, or one keeping it still).</summary>
        public List<IGestureHandler> backgroundHandlers;
        /// <summary>The markups edited: over the texture when there is one, else over the sheet.</summary>
        public List<vim.Marker.Markup> markups2edt;
        public Texture2D texture;
        public ImageGestureHandler.ImgProps screenshotProps;
        /// <summary>A pasted picture, edited at its own resolution.</summary>
        public bool cropMode;

        public OpenData(Mode mode, Action<ReturnData> onDone, Action onCancel)
        {
            this.mode = mode;
            this.onDone = onDone;
            this.onCancel = onCancel;
        }
    }

    public class ReturnData
    {
        public string title;
        public aux.ITextureObject screenShotTexture;
        /// <summary>Where the issue sits on the sheet.</summary>
        public Vector2 issuePosition2D;
        public Vector3? issuePosition3D;
        /// <summary>The new background picture; null when unchanged.</summary>
        public issue.TextureInfo? texture;
        public List<vim.Marker.Markup> vimMarkups;
    }

    public bool Visible { get { return MarkupEditor.Instance.Visible; } }

    public void Open(OpenData data)
    {
        if (data == null)
            return;
        var mode = data.mode == OpenData.Mode.eCREATION ? markup.create.OpenData.Mode.eCREATION : markup.create.OpenData.Mode.eEDIT;
        var open = new markup.create.OpenData(mode, r => { if (data.onDone != null) data.onDone(Convert(r)); }, data.onCancel);
        if (data.allowSetPositionMode2D)
        {
            open.enabledPositioning = markup.create.OpenData.PositionMode.Mode2D;
            open.enterSetPositionMode = true;
        }

        var raws = data.markups2edt != null ? data.markups2edt.ConvertAll<markup.IRawData>(aux.MarkupHelper.CreateRaw) : new List<markup.IRawData>();
        if (data.texture != null)
        {
            open.SetTexturePart(new issue.TextureInfo(new aux.LocalTexture(data.texture), issue.BackgroundType.UNKNOWN),
                new markup.RegularMarkupsPack(raws), data.screenshotProps, data.cropMode, data.mode == OpenData.Mode.eCREATION);
            raws = new List<markup.IRawData>();
        }
        if (data.sheetVIew != null)
        {
            var gestures = data.backgroundHandlers != null && data.backgroundHandlers.Count > 0 ? data.backgroundHandlers[0] : data.sheetVIew;
            open.SetSheetPart(data.sheetVIew, null, gestures, data.zoomHandler, raws);
        }
        MarkupEditor.Instance.Open(open);
    }

    /// <summary>Closes the editor as a cancel (its opener restores its state).</summary>
    public void ForceClose()
    {
        MarkupEditor.Instance.Cancel();
    }

    static ReturnData Convert(markup.create.ReturnData r)
    {
        List<vim.Marker.Markup> markups;
        aux.MarkupHelper.IIssuePinDataWithIndex pin;
        aux.MarkupHelper.ExtractDataFor2DIssue(r.markupsOverSheet, r.markupsOverImage, out markups, out pin);
        return new ReturnData
        {
            title = r.createIssueTemplate.nn != null ? r.createIssueTemplate.nn.title : null,
            screenShotTexture = r.screenShotTexture,
            issuePosition2D = r.issuePosition2D.HasValue ? r.issuePosition2D.Value.data : pin != null ? pin.pos : Vector2.zero,
            issuePosition3D = r.issuePosition3D.HasValue ? r.issuePosition3D.Value.data : (Vector3?)null,
            texture = r.texture,
            vimMarkups = markups,
        };
    }
}
