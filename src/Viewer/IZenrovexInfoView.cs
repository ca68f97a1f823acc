/*
 * Info view for a gallery item: its name, a related issue count with a click handler, an offline
 * toggle with visibility, state and interactable flags, custom params, a folder or file icon
 * chosen by extension, a loading flag with a preview image, and open buttons. Click handlers are
 * passed in with each refresh.
 */
using System;
using System.Collections.Generic;
using paramData;
using UnityEngine;


public interface IZenrovexInfoView
{
    ZenrovexInfoState State { get; }
    void RefreshName(string objectName);
    void HideAndClear();
    void RefreshRelatedIssues(int? count, Action ClickHandler);
    void RefreshAvaliableOffline(bool show, bool state, bool interactable, Action<bool> ClickHandler);
    void RefreshAllCustomParams(List<IParamData> paramsData);
    void RefreshIcon(bool trueFolder_falseIcon, string extension);

    IEventedProperty<bool> loading { get;  }
    void SetLoadingPreview();
    void RefreshPreviewImage(Texture2D texture);

    void RefreshOpenAsDocButton(Action ClickHandler);
    void RefreshOpenFileFolderButton(Action ClickHandler);
}
