using UnityEngine;

/// <summary>
/// The mouse cursor the viewer shows for what a click would do. Each cursor's image is the texture
/// Resources/Cursors/&lt;name&gt; (hot spot at its centre); a missing image, eNONE and eDEFAULT show the
/// system cursor.
/// </summary>
public static class CursorManager
{
    public enum CURSOR
    {
        eNONE,
        eDEFAULT,
        eHAND,
        eHAND_HOLD,
        eCIRCLE,
        eCAN_SELECT,
        eCREATING,
        eTELEPORT_CLICK,
    }

    public static CURSOR LastCursor { get; private set; }

    public static void SetCursor(CURSOR cursor)
    {
        if (cursor == LastCursor)
            return;
        LastCursor = cursor;
        Texture2D texture = cursor == CURSOR.eNONE || cursor == CURSOR.eDEFAULT ? null : Resources.Load<Texture2D>("Cursors/" + cursor);
        Vector2 hotSpot = texture != null ? new Vector2(texture.width / 2f, texture.height / 2f) : Vector2.zero;
        Cursor.SetCursor(texture, hotSpot, CursorMode.Auto);
    }
}
