/*
 * Static Unity helpers for the viewer: cached lookups for the 3D camera, its transform and parent,
 * the mouse-look components, the share canvases and the sun light, plus conversions between
 * screen, render-texture and DPI-scaled UI coordinates. Camera poses from vim.CameraTransform
 * messages go through SetCameraTransformation. It either rotates the mouse-look rig or, when VR is
 * forced and the pose came from camera sharing, moves the share canvases, and then shifts the
 * CameraCursorController so the camera lands at the given position. Caches are static fields
 * filled on the first successful lookup and never reset by this class, though Unity objects
 * compare equal to null once destroyed, so those getters look again after that. The class also
 * covers raycasts that skip an object named InteractiveCamera, RTL text conversion, colour packing
 * and a recursive directory copy.
 */
using System;
using System.IO;
using System.Text;

using UnityEngine;

using RTL;
using ui.text;
using System.Collections.Generic;

namespace aux {

  public static class UnityHelpers {

    /// <summary>
    /// Filled on the first successful lookup and then returned as is; being a plain array it stays
    /// cached even if its components are later destroyed, which is why SetCameraRotation skips null
    /// entries.
    /// </summary>
    private static MouseLookAdvanced[] _mouseLookAdvancedArray = null;
    private static CameraShareSlaveVRCanvas _cameraShareSlaveCanvas = null;
    private static ArrowsSlaveVRCanves _arrowsShareSlaveCanvas = null;

    static Camera _camera3d = null;
    public static Camera Camera3d { get {
        if (_camera3d != null) return _camera3d;
        // Scans every Camera and takes the first whose GameObject is named MainCamera or
        // MainCamera (eye); when none matches it returns null without caching, so each later call
        // scans again.
        foreach (Camera c in UnityEngine.Object.FindObjectsOfType(typeof(Camera))) {
          var n = c.gameObject.name;
          if (n == "MainCamera" || n == "MainCamera (eye)") {
            _camera3d = c;
            return _camera3d;
          }
        }
        return null;
      }
    }

    static Transform _CameraTransform = null;
    public static Transform CameraTransform { get {
        if (_CameraTransform != null) return _CameraTransform;
        if (Camera3d != null) {
          _CameraTransform = Camera3d.transform;
          return _CameraTransform;
        }
        return null;
      }
    }

    static Transform _CameraHead = null;
    public static Transform CameraHead { get {
        if (_CameraHead != null) return _CameraHead;
        if (Camera3d != null) {
          // The head is the camera's parent transform; SetCameraTransformation uses its local
          // position and x scale to place the rig, and it is null when the camera has no parent.
          _CameraHead = Camera3d.transform.parent;
          return _CameraHead;
        }
        return null;
      }
    }

    public static MouseLookAdvanced[] MouseLookAdvancedArray {
      get {
        if (_mouseLookAdvancedArray != null)
          return _mouseLookAdvancedArray;
        var type = typeof(MouseLookAdvanced);
        var found = (UnityEngine.Object.FindObjectsOfType(type) as Array);
        // An empty search is logged and not cached, so the next access searches again.
        if (found == null || found.Length == 0) {
          DebugConsole.LogWarning(
             string.Format("Can't find camera as type {0}!", type));
          return null;
        }

        _mouseLookAdvancedArray = new MouseLookAdvanced[found.Length];
        // Index starts at -1 and is pre-incremented, so the first element lands in slot 0; an
        // element that fails the cast is logged and still stored as null, keeping the array as
        // long as the search result.
        int index = -1;
        foreach (var a in found) {
          var result = a as MouseLookAdvanced;
          if (result == null) {
            DebugConsole.LogWarning(
               string.Format("Can't find camera as type {0}!", 
                   typeof(MouseLookAdvanced)));
          }
          _mouseLookAdvancedArray[++index] = result;
        }
        return _mouseLookAdvancedArray;
      }
    }

    public static CameraShareSlaveVRCanvas cameraShareSlaveCanvas{
      get {
        // Singleton<T>.Instance is read only while the cache is null; a null instance leaves the
        // cache empty for the next call.
        if (_cameraShareSlaveCanvas == null) 
            _cameraShareSlaveCanvas = Singleton<CameraShareSlaveVRCanvas>.Instance;
       return _cameraShareSlaveCanvas;
      }
    }

    public static ArrowsSlaveVRCanves arrowsShareSlaveCanvas {
      get {
        if (_arrowsShareSlaveCanvas == null) 
            _arrowsShareSlaveCanvas = Singleton<ArrowsSlaveVRCanves>.Instance;
       return _arrowsShareSlaveCanvas;
      }
    }

    #region client-server camera transform

    /// <summary>
    /// Copies the 3D camera's world position, forward and up through TypeHelper, plus its vertical
    /// field of view, into the outgoing data; nothing is written when data or the camera is
    /// missing.
    /// </summary>
    public static void FillCameraTransform(vim.CameraTransform data) {
      if (data == null) return;
      var s = Camera3d;
      if (s == null) return;
      var p = s.transform;
      data.Position = TypeHelper.ToVimVector3(p.position);
      data.Forward = TypeHelper.ToVimVector3(p.forward);
      data.Up = TypeHelper.ToVimVector3(p.up);
      data.fov = s.fieldOfView;
    }

    /// <summary>
    /// Inbound counterpart of FillCameraTransform; it ignores the fov field and leaves
    /// recievedFromCameraShare at its default of false, so the rig is rotated rather than the share
    /// canvases moved.
    /// </summary>
    public static void SetCameraTransformation(vim.CameraTransform data) {
      if (data == null) return;
      var p = data.Position.toUnity2();
      var f = data.Forward.toUnity2();
      var u = data.Up.toUnity2();
      SetCameraTransformation(p, f, u);
    }
    public static event Action<Vector3, Vector3, Vector3> OnCameraWasInitialized;
    /// <summary>
    /// The null check makes raising the event a no-op when nobody has subscribed.
    /// </summary>
    public static void FierOnCameraWasInitialized(Vector3 position, Vector3 forward, Vector3 up) {
      if (OnCameraWasInitialized != null) {
        OnCameraWasInitialized(position, forward, up);
      }
    }
    /// <summary>
    /// Ignores the incoming up and replaces it with the upright vector perpendicular to forward,
    /// (forward x worldUp) x forward. Example: forward (0,0,1) gives (-1,0,0) from the first cross
    /// product, then (0,1,0).
    /// </summary>
    public static void ToCameraEuler(Vector3 forwardCamera, ref Vector3 up) {
      Vector3 tmp = Vector3.Cross(Vector3.Cross(forwardCamera, Vector3.up), forwardCamera);
      float epsilon = 0.000001f;
      // For a straight-up or straight-down forward both cross products vanish; within 1e-6 per
      // component Vector3.back is used instead, so a zero vector is never normalized.
      if (Mathf.Abs(tmp.x) < epsilon && Mathf.Abs(tmp.y) < epsilon && Mathf.Abs(tmp.z) < epsilon) {
        tmp = Vector3.back;
      }
      if (tmp.y < 0) {
        tmp = tmp * -1;
      }
      tmp.Normalize();
      up = tmp;
    }
    /// <summary>
    /// Rotates world forward by rt and derives the upright up from it alone, so any roll in rt is
    /// discarded.
    /// </summary>
    public static void ToCameraEuler(Quaternion rt, out Vector3 forward, out Vector3 up){
      forward = rt * Vector3.forward;
      up = Vector3.up;
      ToCameraEuler(forward, ref up);
    }
    public static void SetCameraTransformation(Vector3 position, Quaternion rt, bool recievedFromCameraShare = false) {
      Vector3 forward = Vector3.forward;
      Vector3 up = Vector3.up;
      ToCameraEuler(rt, out forward, out up);
      SetCameraTransformation(position, forward, up, recievedFromCameraShare);
    }
    /// <summary>
    /// Outside forced VR, or for a pose not from camera sharing, the local mouse-look rig is
    /// turned; otherwise the rig keeps its rotation and the share canvas and arrow canvas move
    /// toward the remote pose.
    /// </summary>
    public static void SetCameraTransformation(Vector3 position, Vector3 forward, Vector3 up, bool recievedFromCameraShare = false) {
      if (!recievedFromCameraShare || !VRManager.VRForced) {      
        SetCameraRotation(forward, up);
      } else {
        // move canvas
        Vector3 corParticipantPosition = cameraShareSlaveCanvas.UpdatePos(position, forward);
        // UpdatePos returns a world position that is projected into the 3D camera's screen space
        // for the arrow canvas.
        Vector3 newArrowCamPos = Camera3d.WorldToScreenPoint(corParticipantPosition);
        arrowsShareSlaveCanvas.UpdatePosition(newArrowCamPos, forward);
      }
      
    
      // Camera offset from the controller origin: head local position plus camera local position
      // scaled by the head's x scale only. Example: head (0,1.6,0), scale 2, camera (0,0.1,0)
      // gives (0,1.8,0).
      Vector3 cameraPos = CameraHead.localPosition + Camera3d.transform.localPosition * CameraHead.localScale.x;
      var cursorController = Singleton<CameraCursorController>.Instance;
      if (cursorController == null)
        return;
      // Moves the controller so the camera ends up at position: the offset is rotated by the
      // controller's local rotation, scaled by its local scale and subtracted. CameraHead and
      // Camera3d are dereferenced above, so both must exist when this runs.
      cursorController.gameObject.transform.position = position -
        Vector3.Scale(cursorController.transform.localRotation * cameraPos,
        cursorController.gameObject.transform.localScale);
    }

    public static void SetCameraRotation(Vector3 forward, Vector3 up) {
      forward.Normalize();
      up.Normalize();
      var list = MouseLookAdvancedArray;
      if (list == null) return;
      foreach (var comp in list) {
        if (comp == null) continue;
        // Yaw component: builds the look rotation and keeps only its Y angle, zeroing pitch and
        // roll.
        if (comp.axes == MouseLookAdvanced.RotationAxes.MouseX) {
          // In forced VR the target forward is first turned by the horizontal rotation from the
          // camera's current forward to this component's forward, both flattened to y = 0.
          if (VRManager.VRForced) {
            var forward1 = Camera3d.transform.forward;
            forward1.y = 0;
            var forward2 = comp.gameObject.transform.forward;
            forward2.y = 0;
            forward = Quaternion.FromToRotation(forward1, forward2) * forward;
          }
          var euler = Quaternion.LookRotation(forward, up).eulerAngles;
          euler.x = 0; euler.z = 0;
          comp.transform.eulerAngles = euler;
        } else if (comp.axes == MouseLookAdvanced.RotationAxes.MouseY && !VRManager.VRForced) {
          var euler2 = comp.gameObject.transform.localEulerAngles;
          var cos1 = Vector3.Dot(up, Vector3.up);
          var cos2 = Vector3.Dot(forward, Vector3.up);
          euler2.x = Mathf.Acos(cos1) * Mathf.Rad2Deg;
          if (cos2 > 0) {
            euler2.x *= -1;
          }
          comp.transform.localEulerAngles = euler2;
        }
        // Called for every non-null entry, including those whose axes match neither branch.
        comp.ApplyTransform();
      }
    }

    #endregion

    #region UI 3 (VR)

    /// <summary>
    /// Shared instance: rect2rectOffset returns this same object on every call, so callers must
    /// read its values before the next call overwrites them.
    /// </summary>
    static RectOffset _tmpRectOffset = new RectOffset();

    public static RectOffset rect2rectOffset(Rect rect) {
      // Fills edges, not sizes: right takes xMax and bottom takes yMax. Example:
      // Rect(10,20,100,50) gives left 10, right 110, top 20, bottom 70.
      _tmpRectOffset.left = (int)rect.xMin;
      _tmpRectOffset.right = (int)rect.xMax;
      _tmpRectOffset.top = (int)rect.yMin;
      _tmpRectOffset.bottom = (int)rect.yMax;
      return _tmpRectOffset;
    }

    public static Camera UICamera { get { return VRManager.VRForced ? Camera3d : null; } }
    /// <summary>
    /// Pixel size the 3D camera renders at: its render texture when it has one, otherwise the
    /// native screen.
    /// </summary>
    public static int Width3d { get { return Camera3d != null && Camera3d.targetTexture != null ? Camera3d.targetTexture.width : NativeScreenWidth; } }
    public static int Height3d { get { return Camera3d != null && Camera3d.targetTexture != null ? Camera3d.targetTexture.height : NativeScreenHeight; } }
    /// <summary>
    /// Screen size in UI units, divided by the DPI scale unless that scale is approximately 1; 2880
    /// pixels at scale 2 gives 1440.
    /// </summary>
    public static int ui3ScreenWidth { get { return Mathf.Approximately(RetinaSupport.uiDPIScale, 1f) ? NativeScreenWidth:  (int)(NativeScreenWidth / RetinaSupport.uiDPIScale);} }
    public static int ui3ScreenHeight { get { return Mathf.Approximately(RetinaSupport.uiDPIScale, 1f) ? NativeScreenHeight: (int)(NativeScreenHeight / RetinaSupport.uiDPIScale);} }

    /// <summary>
    /// A fullscreen player uses the monitor's current resolution; in the editor or windowed,
    /// Screen.width and Screen.height are used.
    /// </summary>
    public static int NativeScreenWidth { get { return Screen.fullScreen && !Application.isEditor ?  Screen.currentResolution.width : Screen.width;} }
    public static int NativeScreenHeight { get { return Screen.fullScreen && !Application.isEditor ?  Screen.currentResolution.height : Screen.height;} }

    public static Vector3 ui3MousePosition { get {
        float scale = ui3Scale;
        return Mathf.Approximately(scale, 1f) ? screenMousePosition : screenMousePosition / scale;
      }
    }

    /// <summary>
    /// Flips y so the origin is top left, then applies the UI scale. Example: mouse (100,200) on a
    /// 1080-high screen at scale 2 gives (50,440).
    /// </summary>
    public static Vector2 ui3AbsMousePosition { get {
        Vector2 position = screenMousePosition;
        position.y = Screen.height - position.y;
        float scale = ui3Scale;
        return Mathf.Approximately(scale, 1f) ? position : position / scale;
      }
    }

    public static Vector3 screenMousePosition { get {
      return Input.mousePosition; } }

    public static Vector3 camera3dMousePosition { get {
      return AdoptScreenToCamera(screenMousePosition); } }

    /// <summary>
    /// Maps a screen point into render-texture pixels. Example: a 960-wide texture on a 1920-wide
    /// native screen gives scaleX 0.5, so x 800 becomes 400. Without a render texture the point
    /// passes through unchanged.
    /// </summary>
    public static Vector3 AdoptScreenToCamera(Vector3 screenPoint) {
      var renderTexture = Camera3d != null ? Camera3d.targetTexture : null;
      if (renderTexture == null)
        return screenPoint;

      float scaleX = (float)renderTexture.width / NativeScreenWidth;
      float scaleY = (float)renderTexture.height / NativeScreenHeight;
      screenPoint.x *= scaleX;
      screenPoint.y *= scaleY;
      return screenPoint;
    }

    public static float ui3Scale { get { return RetinaSupport.uiDPIScale; } }

    public static Vector2 AdoptScreenToUI(Vector2 point) {
      float scale = ui3Scale;
      return Mathf.Approximately(scale, 1f) ?
        point : point / scale;
    }

    /// <summary>
    /// Inverse of AdoptScreenToCamera, multiplying by native size over texture size.
    /// </summary>
    public static Vector2 AdoptCameraToScreen(Vector2 cameraPoint) {
      var renderTexture = Camera3d != null ? Camera3d.targetTexture : null;
      if (renderTexture == null)
        return cameraPoint;

      float scaleX = (float)NativeScreenWidth / renderTexture.width;
      float scaleY = (float)NativeScreenHeight / renderTexture.height;
      cameraPoint.x *= scaleX;
      cameraPoint.y *= scaleY;
      return cameraPoint;
    }

    /// <summary>
    /// Camera to screen, then screen to UI: the reverse chain of AdoptUIToCamera.
    /// </summary>
    public static Vector2 AdoptCameraToUI(this Vector2 cameraPoint) {
      return AdoptScreenToUI(AdoptCameraToScreen(cameraPoint));
    }

    public static Vector2 AdoptUIToCamera(Vector2 point) {
      point = AdoptUIToScreen(point);
      return AdoptScreenToCamera(point);
    }

    public static Vector2 AdoptUIToScreen(Vector2 point) {
      float scale = ui3Scale;
      return Mathf.Approximately(scale, 1f) ?
        point : point * scale;
    }

    /// <summary>
    /// Null margins are logged and treated as zero; Remove offsets the UI-sized screen rect by left
    /// and top and shrinks it by both margins on each axis.
    /// </summary>
    public static Rect GetScreenWithMarginsApplied(RectOffset margins) {
      if (margins == null) {
        margins = new RectOffset();
        Debug.LogError("Excpetion: margins is null");
      }
      var screenRect = new Rect(0, 0, ui3ScreenWidth, ui3ScreenHeight);
      return margins.Remove(screenRect);
    }

    /// <summary>
    /// Variant placing the bottom margin at y, as for a bottom-left origin; width and height shrink
    /// as in GetScreenWithMarginsApplied.
    /// </summary>
    public static Rect GetScreenWithMarginsApplied5(RectOffset margins) {
      if (margins == null) {
        margins = new RectOffset();
        Debug.LogError("Excpetion: margins is null");
      }
      return new Rect(margins.left, margins.bottom,
        ui3ScreenWidth - margins.left - margins.right,
        ui3ScreenHeight - margins.bottom - margins.top);
    }

    /// <summary>
    /// Convenience overload that discards the normal and backface results.
    /// </summary>
    public static bool Raycast(Ray ray, out Vector3 hitPoint, float distance, int layerMask) {
      Vector3 normal;
      bool backface;
      return Raycast(ray, out hitPoint, out normal, out backface, distance, layerMask);
    }

    /// <summary>
    /// Casts a ray, given by @ray, against all colliders in the scene.
    /// Similar to Physics.Raycast()
    /// </summary>
    public static bool Raycast(Ray ray, out Vector3 hitPoint, out Vector3 normal, out bool backface, float distance, int layerMask) {
      // Outputs start zeroed so they hold defined values on a miss.
      hitPoint = Vector3.zero;
      normal = Vector3.zero;
      backface = false;
      bool result = false;
      // With a SceneBuilder instance its own raycast supplies point, normal and backface;
      // otherwise Physics.Raycast runs and backface stays false.
      if (SceneBuilder.Instance != null) {
        SceneBuilder.RaycastHitObj hitObj;
        result = SceneBuilder.Instance.Raycast(ray, out hitObj, distance, layerMask);
        hitPoint = hitObj.point;
        normal = hitObj.normal;
        backface = hitObj.backface;
      } else {
        RaycastHit hit;
        result = Physics.Raycast(ray, out hit, distance, layerMask);
        // A hit on an object named InteractiveCamera is skipped by recasting from 0.1 units beyond
        // it with the remaining range; a second such hit counts as a miss. Example: a hit at 3
        // with distance 10 recasts from 3.1 for 6.9.
        if (result && "InteractiveCamera".Equals(hit.transform.gameObject.name)) {
          // try again with an origin beyond InteractiveCamera
          float advanceDist = hit.distance + 0.1f;
          Ray newRay = ray;
          newRay.origin = ray.GetPoint(advanceDist);
          result = Physics.Raycast(newRay, out hit, distance - advanceDist, layerMask);
          if (result && "InteractiveCamera".Equals(hit.transform.gameObject.name)) {
            result = false;
          }
        }
        hitPoint = hit.point;
        normal = hit.normal;
      }
      return result;
    }

    /// <summary>
    /// Casts a ray, given by @ray, against all colliders in the scene.
    /// Similar to Physics.Raycast()
    /// </summary>
    public static bool Raycast(Ray ray, out RaycastHit hit) {
      bool result = false;
      hit = new RaycastHit();
      if (SceneBuilder.Instance != null) {        
        SceneBuilder.RaycastHitObj hitObj;
        result = SceneBuilder.Instance.Raycast(ray, out hitObj);
        hit.point = hitObj.point;
        hit.distance = hitObj.distance;
      } else {
        result = Physics.Raycast(ray, out hit);
        // Same InteractiveCamera skip as above, without a distance limit.
        if (result && "InteractiveCamera".Equals(hit.transform.gameObject.name)) {
          // try again with origin beyond InteractiveCamera
          float advanceDist = hit.distance + 0.1f;
          Ray newRay = ray;
          newRay.origin = ray.GetPoint(advanceDist);
          newRay.direction = ray.direction;
          result = Physics.Raycast(newRay, out hit);
          if (result && "InteractiveCamera".Equals(hit.transform.gameObject.name)) {
             result = false;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Reports failure as false instead of letting an exception from Application.OpenURL escape.
    /// </summary>
    public static bool OpenURL(string url) {
      try {
        Application.OpenURL(url);
        return true;
      } catch {
        return false;
      }
    }

    #endregion

    public static bool development_TouchSupport { get { return Win7TouchInput.IsExist; } }

    #region RTL

    public static bool IsRTLEnabled {
      // False whenever no settings service instance exists.
      get { return SettingsService.Instance != null && SettingsService.Instance.CurrentSettings.IsRTLEnabled; }
    }

    /// <summary>
    /// Null, empty or RTL-disabled input passes through unchanged; otherwise logical text is
    /// reordered into visual order with Arabic digits.
    /// </summary>
    public static string RTLConvert(string value) {
      if (string.IsNullOrEmpty(value)) return value;
      if (!IsRTLEnabled) return value;

      value = RTLService.Convert(value, NumberFormat.ArabicDigits,
        ConvertDirection.Logical2Visual);

      return value;
    }

    public static string RTLConvert(string value, float width, UnityFontInfo fontInfo = null) {
      if (string.IsNullOrEmpty(value)) return value;
      if (!IsRTLEnabled) return value;

      // The wrap width is widened by the font's wrap correction only when font info is given, and
      // the wrapped result is tidied by RemoveUnnecessaryWrap.
      float wrapCorrection = fontInfo==null ? 0f : ui.text.Visualizer.GetWrapCorrection(fontInfo.Font);
      value = RTLService.ConvertWordWrap(value, width + wrapCorrection, fontInfo,  NumberFormat.ArabicDigits,
          ConvertDirection.Logical2Visual);

      value = RemoveUnnecessaryWrap(value);

      return value;
    }

    /// <summary>
    /// Reused buffer for RemoveUnnecessaryWrap; each call overwrites its contents.
    /// </summary>
    static StringBuilder visualTextBuffer = new StringBuilder(2048);

    static string RemoveUnnecessaryWrap(string text) {
      if (string.IsNullOrEmpty(text)) return text;

      // Strips carriage returns, removes a space before each line break and drops one trailing
      // newline. Example: "ab \r\ncd\n" becomes "ab\ncd".
      visualTextBuffer.Length = 0;
      visualTextBuffer.Append(text);
      visualTextBuffer.Replace("\r", string.Empty);
      visualTextBuffer.Replace(" \n", "\n");
      if (visualTextBuffer.Length > 0 && visualTextBuffer[visualTextBuffer.Length - 1] == '\n')
        visualTextBuffer.Length -= 1;
      return visualTextBuffer.ToString();
    }

    #endregion

    #region sun

    const string sunName = "Sun";
    static Light _sun;
    /// <summary>
    /// Finds a GameObject named Sun, or creates one with a Light under Scene.vimRoot; without
    /// vimRoot it returns null and caches nothing.
    /// </summary>
    public static Light Sun { get {
        if (_sun != null)
          return _sun;
        
        var go = GameObject.Find(sunName);

        if (go == null) {
          if (Scene.vimRoot == null)
            return null;

          go = new GameObject(sunName, typeof(Light));
          go.transform.parent = Scene.vimRoot.transform;
        }
        // An existing Sun object without a Light yields null here, and the next access searches
        // again.
        _sun = go.GetComponent<Light>();
        return _sun;
      }
    }

    #endregion

    public static void Destroy(UnityEngine.Object obj) {
      UnityEngine.Object.Destroy(obj);
    }

    public static string FullName(this Component element) {
      return UnityEngine.EventSystems.UIHelper.FullName(element);
    }

    public static string FullName(this Transform element) {
      return UnityEngine.EventSystems.UIHelper.FullName(element);
    }

    public static Color WithAlpha(this Color color, float alpha) {
      return new Color(color.r, color.g, color.b, alpha);
    }

    /// <summary>
    /// Scales r, g and b by 1 - darknessPercentage, a fraction from 0 to 1, keeping alpha; 0.25
    /// turns a red of 0.8 into 0.6.
    /// </summary>
    public static Color Darker(this Color color, float darknessPercentage) {
      float brightness_multiplier = 1-darknessPercentage;
      return new Color(color.r * brightness_multiplier,
        color.g * brightness_multiplier, color.b * brightness_multiplier, color.a);
    }

    /// <summary>
    /// Takes bytes from lowest to highest and passes them to Color32 as b, g, r, a, so the lowest
    /// byte becomes the red channel and bits 24 to 31 become alpha.
    /// </summary>
    public static Color32 abgr2color(int color) {
      byte b = (byte)(color        & 255);
      byte g = (byte)(color >> 8   & 255);
      byte r = (byte)(color >> 16  & 255);
      byte a = (byte)(color >> 24  & 255);
      return new Color32(b, g, r, a);
    }

    /// <summary>
    /// Alpha from bits 24 to 31, red 16 to 23, green 8 to 15, blue 0 to 7; &gt;&gt; binds tighter
    /// than &amp;, so each shift happens before masking.
    /// </summary>
    public static Color32 argb2color(int color) {
      byte b = (byte)(color       & 255);
      byte r = (byte)(color >> 16 & 255);
      byte g = (byte)(color >> 8  & 255);
      byte a = (byte)(color >> 24 & 255);
      return new Color32(r, g, b, a);
    }

    /// <summary>
    /// Swaps the red and blue bytes; the top byte of the result is always zero, so any alpha is
    /// dropped.
    /// </summary>
    public static int abgr2argb(int c) {
      byte b = (byte)(c       & 255);
      byte r = (byte)(c >> 16 & 255);
      byte g = (byte)(c >> 8  & 255);
      return (int) (r<<0 | g<<8 |b << 16);
    }

    /// <summary>
    /// Copies every file of the source into the destination, overwriting existing ones, and
    /// recurses into subdirectories when copySubDirs is set. It returns an indented listing of
    /// destination folders and copied file names, two more spaces per level.
    /// </summary>
    public static string CopyDirectory(string sourceDirName, string destDirName,
      bool copySubDirs, int indentCount = 0) {
      DirectoryInfo dir = new DirectoryInfo(sourceDirName);

      if (!dir.Exists) {
        // On iOS a missing source is reported through the returned text; on other platforms it
        // throws.
        if (Application.platform == RuntimePlatform.IPhonePlayer) {
          return "Source directory does not exist or could not be found: "
            + sourceDirName;
        } else {
          throw new DirectoryNotFoundException(
              "Source directory does not exist or could not be found: "
              + sourceDirName);
        }
      }

      // If the destination directory doesn't exist, create it. 
      if (!Directory.Exists(destDirName)) {
        Directory.CreateDirectory(destDirName);
      }

      // Get the files in the directory and copy them to the new location.
      string sIndempt = new string(' ', indentCount);
      string finfos = string.Format("{0}[{1}]", sIndempt, destDirName);


      foreach (FileInfo file in dir.GetFiles()) {
        string tempPath = Path.Combine(destDirName, file.Name);
        file.CopyTo(tempPath, true);
        finfos += string.Format("\n{0}  ./{1}", sIndempt, file.Name);
      }

      // If copying subdirectories, copy them and their contents to new location. 
      if (copySubDirs) {
        foreach (var subdir in dir.GetDirectories()) {
          string temppath = Path.Combine(destDirName, subdir.Name);
          // Each nested listing begins on a new line after its parent's files.
          finfos += "\n" + CopyDirectory(subdir.FullName, temppath, copySubDirs, indentCount + 2);
        }
    }
      return finfos;
    }

    public static void ViewHelp() {
      // Goes through OpenURL, so a failure to open the page is silently ignored.
      OpenURL("https://help.product.example");
    }

    public static void ViewLogs() {
      // Opens the .logs subfolder of the working folder in Explorer; the backslash separator and
      // explorer.exe tie this to Windows.
      var folder = ralveto.Utils.GlobalConfig.WorkingFolder + "\\.logs";
      System.Diagnostics.Process.Start("explorer.exe", folder);
    }
  }
}
