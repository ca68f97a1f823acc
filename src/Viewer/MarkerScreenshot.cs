/*
 * Captures a screenshot asynchronously and can bake a GUI rectangle of the current screen into it
 * before handing the texture to the caller. Take asks the ScreenshotMaker singleton for pixels,
 * and HandleScreenShotCreated decides whether a rectangle needs baking. BakeRect runs as a
 * coroutine on the MarkerScreenshot singleton so it can wait for the end of the frame before
 * reading the framebuffer. The callback runs once, either after baking or straight away when there
 * is nothing to bake.
 */
using System;
using System.Collections;
using UnityEngine;
using aux;

public class MarkerScreenshot : MonoBehaviour
{
    public static void Take(Action<Texture2D> callback, Rect guiRect)
    {
        Singleton<ScreenshotMaker>.Instance.ReadPixelsAsync((Texture2D screenshot) => HandleScreenShotCreated(screenshot, guiRect, callback));
    }

    public static void Take(Action<Texture2D> callback)
    {
        // An empty Rect has zero width, so the screenshot is passed back untouched.
        Take(callback, new Rect());
    }

    private static void HandleScreenShotCreated(Texture2D screenshot, Rect guiRect, Action<Texture2D> callback)
    {
        Action handleFinish = () =>
        {
            if (callback != null) callback(screenshot);
        };

        // A null screenshot or a rectangle without positive size skips baking, and the callback
        // still gets the screenshot, which may be null.
        if (screenshot != null && guiRect.width > 0 && guiRect.height > 0)
        {
            Singleton<MarkerScreenshot>.Instance.StartCoroutine(BakeRect(screenshot, guiRect, handleFinish));
        }
        else
        {
            handleFinish();
        }
    }

    public static Rect IntersectWithScreen(Rect rect)
    {
        Rect rectScreen = new Rect(0, 0, Screen.width, Screen.height);
        return Intersect(rect, rectScreen);
    }

    public static Rect Intersect(Rect rect, Rect borders)
    {
        // Sets max before min on a copy of rect. For example, rect (-10,0,50,50) with borders
        // (0,0,100,100) gives (0,0,40,50). Rects that do not overlap end up with a size that is
        // not positive.
        return new Rect(rect)
        {
            max = new Vector2(
                Mathf.Min(rect.max.x, borders.max.x),
                Mathf.Min(rect.max.y, borders.max.y)),
            min = new Vector2(
                Mathf.Max(rect.min.x, borders.min.x),
                Mathf.Max(rect.min.y, borders.min.y))
        };
    }

    public static IEnumerator BakeRect(Texture2D texture, Rect rect, Action onFinish = null)
    {
        yield return new WaitForEndOfFrame();
        
        if (VRManager.VRForced)      
            yield return new WaitForEndOfFrame();
            
        if (texture != null)
        {
            //Потребовалось для corporate floorplan
            rect.y = Screen.height - rect.y - rect.height;

            //GUI не виден, если его сетку вывалить за рамки экрана, так что для получения корректной картинки, нужно очистить текстуру
            //на стороне вызывающей функции. Мы выставляем эти методы на публичный уровень, приходится.
            rect = IntersectWithScreen(rect);

            if (rect.width > 0 && rect.height > 0)
            {
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                if (width == texture.width && height == texture.height)
                {
                    texture.ReadPixels(rect, 0, 0);
                    texture.Apply();
                }
                else
                {
                    Texture2D screenShot = TextureHelper.CreateEmpty(nameof(BakeRect), width, height, TextureFormat.RGB24, false, false);
                    screenShot.ReadPixels(rect, 0, 0);
                    texture.SetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), width, height, screenShot.GetPixels());
                    texture.Apply();
                    TextureHelper.DestroyTexture(screenShot);
                }
            }
        }
        else
        {
            Debug.LogWarning("Texture was null");
        }

        if (onFinish != null)
        {
            onFinish();
        }
    }
}
