/*
 * Draws a watermark texture as a screen-space quad with immediate-mode GL, centred horizontally
 * near the bottom of the 3D camera.
 */
using UnityEngine;

/// <summary>
/// Provider method to place watermark
/// http://forum.unity3d.com/threads/watermark-using-a-shader.144616/
/// </summary>
public static class WatermarkPlacerHelper
{
    public static void PlaceWaterMark(Texture2D watermark, Material mat)
    {
        // Draws nothing when either argument is null.
        if ( watermark == null || mat == null)
            return;

        GL.PushMatrix();
		// The pixel matrix puts the origin at the bottom-left, in screen pixels.
		GL.LoadPixelMatrix();        
        
        mat.mainTexture = watermark;
        mat.color = Color.white;
        mat.SetPass(0);
    
        Vector3 wmSize = new Vector3(watermark.width, watermark.height, 0);
        wmSize = aux.UnityHelpers.AdoptScreenToCamera(wmSize);
        Vector2 position;
        // With width 1920 and a scaled watermark 400 wide, x is 760; the quad sits 16 pixels up,
        // or 300 under VR.
        position.x = (aux.UnityHelpers.Camera3d.pixelWidth - wmSize.x) / 2;
        position.y = 16;
        if (VRManager.VRForced)
        {
            position.y = 300;
        }

        GL.Begin(GL.QUADS); {
            GL.TexCoord2(0f, 0f);
            GL.Vertex3(position.x, position.y, 0f);

            GL.TexCoord2(0f, 1f);
            GL.Vertex3(position.x, position.y + wmSize.y, 0f);

            GL.TexCoord2(1f, 1f);
            GL.Vertex3(position.x + wmSize.x, position.y + wmSize.y, 0f);

            GL.TexCoord2(1f, 0f);
            GL.Vertex3(position.x + wmSize.x, position.y, 0f);
        } GL.End();

        GL.PopMatrix();
    }
}
