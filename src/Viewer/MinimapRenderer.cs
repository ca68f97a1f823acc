/*
 * Draws a player pointer quad into the minimap camera's view on every frame the map screen is
 * open. Awake builds a two-unit square mesh in the XZ plane and a textured material. It also
 * overwrites the serialized angle and scale with values from MinimapController and the screen
 * height. Before each cull, the pointer's alpha fades with distance from the map clipping level,
 * and its matrix follows the interactive camera's position and the controller's last recorded
 * rotation.
 */
using UnityEngine;
using ui.controlls.minimap;

public class MinimapRenderer : MonoBehaviour
{
    [SerializeField]
    private Camera minimapCamera;
    private Transform minimapCameraTransform;

    [SerializeField]
    private Transform interactiveCamera;

    [SerializeField]
    private Texture playerPointer;

    private Mesh minimapMesh;

    [SerializeField]
    private float offset = 10;

    private Material minimapMaterial;
    private int minimapLayer;

    [SerializeField]
    private float scale1AtOrtosize = 1f;//Размер пина в мировых координатах равен 1 при данном размере ортографики

    private float angle = -5f;//Угол гармошек

    private float distanceToMinAlpha = 20;//Высота, на которой будет показываться пин с минимальной анльфа-компонентой
    private float minAlpha = 0.3f;

    private void Awake()
    {
        if (minimapCamera == null)
        {
            Debug.LogError("minimapCamera is null");
            // Falls back to a Camera on this same object, because the transform lookup below needs
            // a camera reference.
            minimapCamera = GetComponent<Camera>();
        }

        this.angle = aux.Singleton<MinimapController>.Instance.IsometricAngle;
        this.scale1AtOrtosize = Screen.height / 64f;//Высота экрана, поделенная на количество полей по высоте
        this.minimapCameraTransform = minimapCamera.transform;
        this.minimapMesh = new Mesh();

        Vector3[] vertices = new Vector3[4];
        float halfSide = 1f;//На данный момент размер пина в мировых координатах
        vertices[0] = new Vector3(halfSide, 0, halfSide);
        vertices[1] = new Vector3(halfSide, 0, -halfSide);
        vertices[2] = new Vector3(-halfSide, 0, -halfSide);
        vertices[3] = new Vector3(-halfSide, 0, halfSide);

        Vector2[] uv = new Vector2[4];
        uv[0] = new Vector2(0, 0);
        uv[1] = new Vector2(0, 1);
        uv[2] = new Vector2(1, 1);
        uv[3] = new Vector2(1, 0);

        minimapMesh.vertices = vertices;
        minimapMesh.SetIndices(new int[] { 0, 1, 2, 2, 3, 0 }, MeshTopology.Triangles, 0);
        minimapMesh.uv = uv;
        minimapMaterial = new Material(Shader.Find("Daltalia/SimpleTexture"));
        minimapMaterial.mainTexture = playerPointer;

        minimapLayer = LayerMask.NameToLayer("minimap");
    }

    void OnPreCull()
    {
        if (aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MAP_SCREEN)
            return;

        Color color = Color.white;
        color.a = GetPlayerAlpha();
        minimapMaterial.color = color;

        // Passing the camera and the minimap layer limits the draw to this minimap camera.
        Graphics.DrawMesh(minimapMesh, GetPlayerDrawMatrix(), minimapMaterial, minimapLayer, minimapCamera);
    }

    float GetPlayerAlpha()
    {
        var minimapController = aux.Singleton<MinimapController>.Instance;
        float currentDistanceToClippingLevel = Mathf.Min(Mathf.Abs(minimapController.LastCameraHeight() - SceneBuilder.Instance.MapClippingLevel), distanceToMinAlpha);
        // Alpha runs from 1 at the clipping level down to minAlpha at distanceToMinAlpha or
        // farther. A distance of 10 gives t 0.5 and alpha 0.65.
        return Mathf.Lerp(1, minAlpha, currentDistanceToClippingLevel / distanceToMinAlpha);
    }

    Matrix4x4 GetPlayerDrawMatrix()
    {
        Vector3 position = interactiveCamera.position + (offset - aux.UnityHelpers.CameraHead.localPosition.y) * minimapCameraTransform.forward;

        Quaternion rotation = Quaternion.Euler(angle, 0, angle) * aux.Singleton<MinimapController>.Instance.LastInteractiveCameraRotation;

        // Pointer size follows the orthographic zoom. With a screen height of 1080,
        // scale1AtOrtosize is 16.875, so an orthographic size of 10 gives a scale of about 0.59.
        float scale = (minimapCamera.orthographicSize / scale1AtOrtosize);
        Vector3 scaleVector = new Vector3(scale, scale, scale);

        return Matrix4x4.TRS(position, rotation, scaleVector);
    }
}
