using UnityEngine;

/// <summary>
/// Where a document service's file shows as a picture (IZenrovexFile.LoadImageIn): the file tells it
/// that loading started, then gives it the picture or the reason it failed.
/// </summary>
public abstract class BaseImagePresenter
{
    public abstract void ShowLoading();
    public abstract void ShowImage(Texture2D texture);
    public abstract void ShowError(string message);
}
