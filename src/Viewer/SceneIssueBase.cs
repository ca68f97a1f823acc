/*
 * Base behaviour for issue markers in the 3D view. It merges several visibility flags into the
 * renderer and collider state, and each frame it adapts the marker to the camera mode. In
 * perspective view the marker turns toward the camera. In orthographic map-clipping view it is
 * animated in or out depending on its height against the clip level, and its scale follows the
 * orthographic size. Subclasses supply the renderer toggle, colour handling and range visibility.
 */
using System.Collections;
using aux;
using Core;
using UnityEngine;

public abstract class SceneIssueBase : MonoBehaviour
{
    /// <summary>
    /// Slot indices for the two flag sets; each *_MAX_VALUES constant gives its set's slot count.
    /// </summary>
    protected const int VISIBLE_REGULAR = 0, VISIBLITY_DYNAMIC = 1, VISIBLITY_MAP = 2, VISIBLE_MAX_VALUES = 3, COLLIDER_WHEN_VISIBLE = 0, COLLIDER_MAX_VALUES = 1;
    [SerializeField]
    private Transform scaleTransform;
    protected FlagsAllTrue isVisibleFlags = new FlagsAllTrue(VISIBLE_MAX_VALUES);
    protected FlagsAllTrue isColliderFlags = new FlagsAllTrue(COLLIDER_MAX_VALUES);
    public MarkerComponent mcomp;

    protected Transform _transform;
    public Transform cachedTransform { get { return _transform; } }
    protected Collider mcollider;

    protected Camera cam;
    protected Transform cameraTransform;

    bool selected;
    /// <summary>
    /// Appended to the GameObject name while selected. HandleUnselected strips it only when it sits
    /// at the end.
    /// </summary>
    const string selectedString = " currentSelectedIssue";
    Coroutine coroutine;

    bool lastVisibleOnMap = false;
    bool lastCameraTypeOrtografic;

    public abstract bool IsClash();


    protected abstract void ToggleRenderer(bool visibleState);
    public abstract void SetColor(Color color);
    public abstract void CheckRangeVisibility(bool IglooOrVR);
    public abstract Color GetColor();

    /// <summary>
    /// Acts only on a change, so repeating the same value doesn't re-run the handlers.
    /// </summary>
    public void ToggleSelectView(bool select)
    {
        if (selected != select)
        {
            selected = select;
            if (selected) HandleSelected();
            else HandleUnselected();
        }
    }

    protected virtual void HandleSelected()
    {
        if (!name.Contains(selectedString)) name = name + selectedString;
    }

    protected virtual void HandleUnselected()
    {
        if (name.EndsWith(selectedString)) name = name.Substring(0, name.Length - selectedString.Length);
    }

    /// <summary>
    /// Handlers are subscribed after the initial Set calls, so these startup sets can't reach
    /// ToggleRenderer before a subclass such as SceneIssueGO fetches its renderer after base.Awake.
    /// </summary>
    protected virtual void Awake()
    {
        _transform = transform;
        mcollider = GetComponent<Collider>();
        isVisibleFlags.Set(VISIBLE_REGULAR, true, false);
        isVisibleFlags.Set(VISIBLITY_MAP, true, false);
        isVisibleFlags.Set(VISIBLITY_DYNAMIC, true, false);
        isColliderFlags.Set(COLLIDER_WHEN_VISIBLE, true, false);

        cam = aux.UnityHelpers.Camera3d;
        cameraTransform = aux.UnityHelpers.CameraTransform;

        isVisibleFlags.OnChanged += VisibleFlags_OnStateChanged;
        isColliderFlags.OnChanged += ColliderFlags_OnStateChanged;
    }

    /// <summary>
    /// Visibility feeds the collider flag, so a hidden marker also has its collider disabled.
    /// </summary>
    void VisibleFlags_OnStateChanged(bool visibleState)
    {
        ToggleRenderer(visibleState);
        isColliderFlags.Set(COLLIDER_WHEN_VISIBLE, visibleState, false);
    }

    void ColliderFlags_OnStateChanged(bool state)
    {
        if (mcollider != null)
            mcollider.enabled = state;
    }

    public void RotateOnCamera(bool IglooOrVR)
    {
        MarkersHelper.RotateIssueOnCamera(cachedTransform, IglooOrVR);
    }

    bool DoUpdate()
    {
        return isVisibleFlags.Get(VISIBLE_REGULAR);
    }

    public void ToggleVisible(bool visible)
    {
        isVisibleFlags.Set(VISIBLE_REGULAR, visible, false);
    }

    /// <summary>
    /// Range visibility is checked every frame even while the regular flag is off; everything after
    /// the early return runs only while it is on.
    /// </summary>
    void LateUpdate()
    {
        bool isIglooOrVr = Markers2.IglooOrVr.Value;
        CheckRangeVisibility(isIglooOrVr);

        if (!DoUpdate()) return;

        //visible flags
        if (cam.orthographic)
        {
            var sbuilder = SceneBuilder.Instance;
            if (sbuilder != null)
            {
                if (sbuilder.Clipping && sbuilder.IsMapClipping)
                {
                    float deltaUnits = 6;
                    var clipY = sbuilder.MapClippingLevel;
                    var yPos = cachedTransform.position.y;
                    // The marker counts as visible on the map when it lies within 6 units of the
                    // clip height, exclusive. With clip level 10, y must be between 4 and 16.
                    var visibleOnMap = clipY - deltaUnits < yPos && yPos < clipY + deltaUnits;

                    // Restarts the animation only when map visibility or camera type changes,
                    // stopping any running one first so two never drive the rotation at once.
                    if (visibleOnMap != lastVisibleOnMap || cam.orthographic != lastCameraTypeOrtografic)
                    {
                        if (coroutine != null) { StopCoroutine(coroutine); coroutine = null; }
                        if (visibleOnMap)
                            coroutine = StartCoroutine(AnimateAppearance(true));
                        else
                            coroutine = StartCoroutine(AnimateAppearance(false));
                    }
                    lastVisibleOnMap = visibleOnMap;
                }
            }
        }
        else
        {
            isVisibleFlags.Set(VISIBLITY_MAP, true, false);
            lastVisibleOnMap = false;

            RotateOnCamera(isIglooOrVr);
        }

        // In orthographic view the scale is recomputed every frame as orthographicSize / 20, so
        // size 40 gives 2. After a switch to perspective it is reset to 1 once.
        if (lastCameraTypeOrtografic != cam.orthographic || cam.orthographic)
        {
            float scale = cam.orthographic ? cam.orthographicSize / 20 : 1f;
            scaleTransform.localScale = new Vector3(scale, scale, scale);
        }

        lastCameraTypeOrtografic = cam.orthographic;
    }

    /// <summary>
    /// Appearing waits 0.2 s, sets the map flag, then rotates x from 0 to -90 over 0.2 s.
    /// Disappearing rotates from the current x back to 0 before clearing the map flag. The final
    /// assignments land exactly on the target because the loop's last step stops short of t = 1.
    /// </summary>
    IEnumerator AnimateAppearance(bool appear)
    {
        if (appear) yield return new WaitForSeconds(0.2f);

        if (appear) isVisibleFlags.Set(VISIBLITY_MAP, true, false);
        float time = 0.2f;
        float angleFrom = appear ? 0 : cachedTransform.rotation.eulerAngles.x;
        float angleTo = appear ? -90 : 0;

        float timeLeft = time;
        var fromAngleQ = Quaternion.Euler(angleFrom, 0, 0);
        var toAngleQ = Quaternion.Euler(angleTo, 0, 0);
        while (timeLeft > 0)
        {
            cachedTransform.rotation = Quaternion.Lerp(fromAngleQ, toAngleQ, 1f - timeLeft / time);

            timeLeft -= Time.deltaTime;
            yield return null;
        }

        cachedTransform.rotation = toAngleQ;

        if (!appear) isVisibleFlags.Set(VISIBLITY_MAP, false, false);

        cachedTransform.rotation = Quaternion.Euler(angleTo, 0, 0);

        coroutine = null;
    }
}
