/*
 * Keeps a viewer's camera and view state in step with other room participants over a notifier
 * connection. The local camera pose goes out as seven floats, and a received pose is eased onto
 * the camera each LateUpdate while remote control is on. Settings, highlights, clipping, sheet
 * port and render state are published as numbered custom properties on the local player. The
 * constructor subscribes each handler to its source event and sends the current value once, so
 * peers get a full state before anything changes. Highlights travel as pairs of object index and
 * packed RGB, with a parallel byte of clash and opaque flags per pair.
 */
using aux;
using Notifier;
using Notifier.protocol;
using project.settings;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using vim;
using static vim.Marker;

public partial class NetworkClient : amazon.lib.Notifier.NetworkBaseClient
{
    /// <summary>
    /// Cached transform of the 3D camera, resolved on first access by the cameraTransform property.
    /// </summary>
    Transform _cameraTransform;
    /// <summary>
    /// If Camera3d is not there yet, the cache stays null and the lookup is retried on the next
    /// access.
    /// </summary>
    Transform cameraTransform { get { if (_cameraTransform != null) { return _cameraTransform; } _cameraTransform = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d.gameObject.transform : null; return _cameraTransform; } }

    bool cameraRemoteControl = false;
    bool cameraFirstUpdate = false;
    /// <summary>
    /// Set by OnGetCameraPosition and cleared whenever control changes, so LateUpdate waits for a
    /// fresh pose before moving the camera.
    /// </summary>
    bool cameraPosResived = false;
    /// <summary>
    /// cameraV and cameraR hold the latest received target; cameraVupdate and cameraRupdate hold
    /// the eased pose actually applied to the camera.
    /// </summary>
    Vector3 cameraV, cameraVupdate;
    Quaternion cameraR, cameraRupdate;
    /// <summary>
    /// Last posted pose and the time it last changed, used by OnPostCameraPosition to stop posting
    /// after two idle seconds.
    /// </summary>
    Vector3 cameraPostPosition;
    Quaternion cameraPostRotation;
    float cameraPostChangedTime;
    /// <summary>
    /// Follower count seen last time; a change restarts the posting window.
    /// </summary>
    int cametaPostSlaves = 0;

    vim.NVisSelect freeNVisSelect;
    vim.NColorSelect freeNColorSelect;
    vim.NPhaseSelect freeNPhaseSelect;
    float freeFOV;
    float freeDist;
    float freeCameraHeight;
    bool freeClipping;
    bool freeIsClippingCube;
    UnityEngine.Plane freeClippingPlane;
    Vector3 freeClippingPoint;
    Vector3 freeSheetPortPosition;
    SceneBuilder.ClippingBox freeClippingBox = new SceneBuilder.ClippingBox();
    Notifier.protocol.SheetPort freeSheetPort = new Notifier.protocol.SheetPort();

    protected override void OnSetCameraControl(bool bRemoteControl)
    {
        // Acts only on a real change, and the reset flags make the next applied pose snap instead
        // of easing from a stale one.
        if (this.cameraRemoteControl != bRemoteControl)
        {
            this.cameraRemoteControl = bRemoteControl;
            this.cameraFirstUpdate = true;
            this.cameraPosResived = false;
        }
    }

    protected override void OnCameraShareSyncStates()
    {
        base.OnCameraShareSyncStates();

        // Only the sharing master tracks follower count, since only its pose is posted for others.
        if (LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Master)
        {
            var currentSlaves = LocalUser.CameraShare_Slaves;
            if (cametaPostSlaves != currentSlaves)
            {
                // Moving the change time forward reopens the two-second posting window in
                // OnPostCameraPosition, so new followers get the pose even if the camera is still.
                cameraPostChangedTime = Time.realtimeSinceStartup;
                cametaPostSlaves = currentSlaves;
            }
        }
    }

    protected override void OnPostCameraPosition()
    {
        if (cameraTransform == null)
        {
            return;
        }

        var camera = UnityHelpers.Camera3d;
        if (camera == null)
        {
            return;
        }

        // Orthographic views are never posted.
        if (camera.orthographic)
        {
            return;
        }

        var t = Time.realtimeSinceStartup;

        // A move of more than 0.1 units, or any Euler angle differing by more than 0.001 degrees,
        // counts as a change and restarts the timer.
        if (Vector3.Distance(cameraPostPosition, cameraTransform.position) > 0.1f ||
            Vector3.Distance(cameraPostRotation.eulerAngles, cameraTransform.rotation.eulerAngles) > 0.001f)
        {
            cameraPostChangedTime = t;
        }
        else if (t - cameraPostChangedTime > 2)
        {
            return;
        }

        cameraPostPosition = cameraTransform.position;
        cameraPostRotation = cameraTransform.rotation;

        // Layout is position x, y, z then quaternion x, y, z, w, the same order
        // OnGetCameraPosition reads.
        var raw = new float[7]
        {
            cameraTransform.position.x,
            cameraTransform.position.y,
            cameraTransform.position.z,
            cameraTransform.rotation.x,
            cameraTransform.rotation.y,
            cameraTransform.rotation.z,
            cameraTransform.rotation.w
        };

        PostCameraPosition(raw);
    }

    protected override void OnGetCameraPosition(float[] raw)
    {
        if (cameraTransform == null)
        {
            return;
        }

        // Anything but exactly seven floats is dropped without touching the stored pose.
        if (raw == null || raw.Length != 7)
        {
            return;
        }

        cameraV = new Vector3(raw[0], raw[1], raw[2]);
        cameraR = new Quaternion(raw[3], raw[4], raw[5], raw[6]);

        // Only stores the target; LateUpdate does the actual camera move.
        cameraPosResived = true;
    }

    public override void LateUpdate()
    {
        if (this.cameraTransform != null && this.cameraRemoteControl && this.cameraPosResived)
        {
            if (this.cameraFirstUpdate)
            {
                // The first pose after control is taken is applied directly, so the camera jumps
                // to the master rather than sweeping there.
                this.cameraFirstUpdate = false;
                this.cameraVupdate = this.cameraV;
                this.cameraRupdate = this.cameraR;
            }
            else
            {
                // Each frame closes a share of the gap equal to deltaTime*7, about 0.117 at 60
                // fps; Lerp and Slerp clamp the factor at 1, so frames longer than about 0.143 s
                // snap.
                cameraVupdate = Vector3.Lerp(cameraVupdate, cameraV, Time.deltaTime * 7);
                cameraRupdate = Quaternion.Slerp(cameraRupdate, cameraR, Time.deltaTime * 7);
            }
            // SetCameraTransformation takes direction vectors, so forward and up are derived from
            // the eased rotation.
            Vector3 up = cameraRupdate * Vector3.up;
            Vector3 forward = cameraRupdate * Vector3.forward;

            UnityHelpers.SetCameraTransformation(cameraVupdate, forward, up, true);
        }
    }

    public override void OnStateChanged(amazon.lib.Notifier.ClientState from, amazon.lib.Notifier.ClientState to)
    {
        base.OnStateChanged(from, to);
        // Entering the master state republishes the FOV from settings.
        if (to == amazon.lib.Notifier.ClientState.RoomReadyMaster)
        {
            OnFovChanged(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
        }
    }

    /// <summary>
    /// Packs scene visibility, discipline filter and group states into property 27; it needs a
    /// loaded Scene.vimRoot and does nothing otherwise.
    /// </summary>
    private void OnVisSelectChanged()
    {
        if (Scene.vimRoot != null)
        {
            var buf = new vim.NVisSelect()
            {
                sceneVisibility = (int)Scene.vimRoot.SceneVisibility,
                discipline = (int)Scene.vimRoot.DisciplineFilter,
                group = Scene.vimRoot.GetNStates()
            };
            // Each handler sends a one-entry dictionary; the integer key identifies the setting,
            // so changing a number changes the property peers see it under.
            var des = new Dictionary<int, Notifier.protocol.Obj>(1);
            des.Add(27, new Notifier.protocol.Obj(vim.NVisSelect.SerializeToBytes(buf)));
            LocalEvvirelPlayer.SetCustomProperties(des);
        }
    }

    /// <summary>
    /// Sends the current group colours as property 28.
    /// </summary>
    private void OnColorSelectChanged()
    {
        if (Scene.vimRoot != null)
        {
            var buf = new vim.NColorSelect()
            {
                group = Scene.vimRoot.GetNColors()
            };
            var des = new Dictionary<int, Notifier.protocol.Obj>(1);
            des.Add(28, new Notifier.protocol.Obj(vim.NColorSelect.SerializeToBytes(buf)));
            LocalEvvirelPlayer.SetCustomProperties(des);
        }
    }

    /// <summary>
    /// Sends phase state, active phase id and phase filter as property 29.
    /// </summary>
    private void OnPhaseSelectChanged()
    {
        if (Scene.vimRoot != null)
        {
            var buf = new vim.NPhaseSelect()
            {
                sceneState = (int)Scene.vimRoot.ScenePhaseState,
                activeId = Scene.vimRoot.ActivePhaseId,
                filter = (int)Scene.vimRoot.PhaseFilter
            };
            var des = new Dictionary<int, Notifier.protocol.Obj>(1);
            des.Add(29, new Notifier.protocol.Obj(vim.NPhaseSelect.SerializeToBytes(buf)));
            LocalEvvirelPlayer.SetCustomProperties(des);
        }
    }

    private void OnIsolateChanged(bool render)
    {
        // Property 25 holds the inverse of the render flag.
        var state = !render;
        var des = new Dictionary<int, Notifier.protocol.Obj>(1);
        des.Add(25, new Notifier.protocol.Obj(state));
        LocalEvvirelPlayer.SetCustomProperties(des);
    }


    /// <summary>
    /// FOV, visibility distance and camera height go as plain floats under keys 14, 15 and 16.
    /// </summary>
    private void OnFovChanged(float fov)
    {
        var des = new Dictionary<int, Notifier.protocol.Obj>(1);
        des.Add(14, new Notifier.protocol.Obj(fov));
        LocalEvvirelPlayer.SetCustomProperties(des);
    }

    private void OnVisibilityDistanceChanged(float dist)
    {
        var des = new Dictionary<int, Notifier.protocol.Obj>(1);
        des.Add(15, new Notifier.protocol.Obj(dist));
        LocalEvvirelPlayer.SetCustomProperties(des);
    }

    private void OnCameraHeightChanged(float height)
    {
        Dictionary<int, Notifier.protocol.Obj> des = new Dictionary<int, Notifier.protocol.Obj>(1);
        des.Add(16, new Notifier.protocol.Obj(height));
        LocalEvvirelPlayer.SetCustomProperties(des);
    }

    private void OnBacklightObjectChanged(SceneBuilder.Obj obj)
    {
        Dictionary<int, Notifier.protocol.Obj> bytes = new Dictionary<int, Notifier.protocol.Obj>(1);
        // The value sent is the tooltip's current backlight index, not taken from obj.
        bytes.Add(17, new Notifier.protocol.Obj(ToolTip.Instance.BacklightObjectIndex));
        LocalEvvirelPlayer.SetCustomProperties(bytes);
    }

    /// <summary>
    /// Flags go to property 26 only when a flag list is passed, and before the indices go to 24;
    /// the constructor passes null, so 26 is not set initially.
    /// </summary>
    private void OnBacklightObjectsChanged(List<int> listInts, List<byte> listBytes = null)
    {
        var buf1 = new Notifier.protocol.ObjInts { val = listInts };

        byte[] data1 = Notifier.protocol.ObjInts.SerializeToBytes(buf1);

        if (listBytes != null)
        {
            var des = new Dictionary<int, Notifier.protocol.Obj>(1);
            des.Add(26, new Notifier.protocol.Obj(listBytes.ToArray()));
            LocalEvvirelPlayer.SetCustomProperties(des);
        }

        var des2 = new Dictionary<int, Notifier.protocol.Obj>(1);
        des2.Add(24, new Notifier.protocol.Obj(data1));
        LocalEvvirelPlayer.SetCustomProperties(des2);
    }

    private void OnShowObjectInfoChanged(bool state)
    {
        var des = new Dictionary<int, Notifier.protocol.Obj>(1);
        // Sent as an int 1 or 0 rather than a bool.
        des.Add(18, new Notifier.protocol.Obj(state ? 1 : 0));
        LocalEvvirelPlayer.SetCustomProperties(des);
    }

    private void OnClippingChanged(bool clipping)
    {
        var des = new Dictionary<int, Notifier.protocol.Obj>(1);
        var data = new List<float>();

        // A clipping cube sends five floats per plane, a section plane sends seven, and disabled
        // clipping or no SceneBuilder sends an empty list.
        if (clipping && SceneBuilder.Instance != null)
        {
            if (SceneBuilder.Instance.IsClippingCube)
            {
                data.AddRange(GetDataFromCube(SceneBuilder.Instance.clippingBox));
            }
            else if (SceneBuilder.Instance.IsSectionClipping)
            {
                var plane = SceneBuilder.Instance.ClippingPlane;
                var pos = Singleton<SectionPlaneModel>.Instance.GetCutGizmoPosition();
                data.AddRange(GetDataFromPlane(plane, pos));
            }
        }

        var buf = new Notifier.protocol.ObjFloats { val = data };

        byte[] newData = Notifier.protocol.ObjFloats.SerializeToBytes(buf);
        var currentProps = LocalEvvirelPlayer.CustomProperties;
        // The new bytes are compared with property 19 byte by byte, and an identical payload is
        // not sent again.
        if (currentProps.ContainsKey(19))
        {
            var oldData = currentProps[19].asBytes;
            if (oldData != null && oldData.Length == newData.Length)
            {
                bool equals = true;
                for (int i = 0; i < newData.Length; i++)
                {
                    if (oldData[i] != newData[i])
                    {
                        equals = false;
                        break;
                    }
                }
                if (equals)
                {
                    return;
                }
            }
        }

        des.Add(19, new Notifier.protocol.Obj(newData));
        LocalEvvirelPlayer.SetCustomProperties(des);
    }

    /// <summary>
    /// Per plane: normal x, y, z, then d1 and d2.
    /// </summary>
    private List<float> GetDataFromCube(SceneBuilder.ClippingBox box)
    {
        var data = new List<float>();
        for (int i = 0; i < box.planes.Length; i++)
        {
            var planes = box.planes[i];
            data.Add(planes.n.x);
            data.Add(planes.n.y);
            data.Add(planes.n.z);
            data.Add(planes.d1);
            data.Add(planes.d2);
        }

        return data;
    }

    /// <summary>
    /// Normal x, y, z, plane distance, then the cut gizmo position x, y, z.
    /// </summary>
    private List<float> GetDataFromPlane(UnityEngine.Plane plane, Vector3 pos)
    {
        var data = new List<float>();
        data.Add(plane.normal.x);
        data.Add(plane.normal.y);
        data.Add(plane.normal.z);
        data.Add(plane.distance);
        data.Add(pos.x);
        data.Add(pos.y);
        data.Add(pos.z);
        return data;
    }

    private void OnSheetPortChanged(string sheetId, string portId, UnityEngine.Vector3 position)
    {
        // The position is published first and deduplicated; the sheet and port ids go to property
        // 22 on every call.
        OnSheetPortPositionChanged(position);

        var des = new Dictionary<int, Notifier.protocol.Obj>(1);
        var buf = new Notifier.protocol.SheetPort { SheetId = sheetId, PortId = portId };
        byte[] data = Notifier.protocol.SheetPort.SerializeToBytes(buf);
        des.Add(22, new Notifier.protocol.Obj(data));
        LocalEvvirelPlayer.SetCustomProperties(des);
    }

    private void OnSheetPortPositionChanged(Vector3 position)
    {
        var des = new Dictionary<int, Notifier.protocol.Obj>(1);
        var data = new List<float>();
        data.Add(position.x);
        data.Add(position.y);
        data.Add(position.z);
        var buf = new Notifier.protocol.ObjFloats { val = data };
        byte[] newData = Notifier.protocol.ObjFloats.SerializeToBytes(buf);

        var currentProps = LocalEvvirelPlayer.CustomProperties;
        // The same byte-by-byte deduplication as clipping, here against property 23.
        if (currentProps.ContainsKey(23))
        {
            var oldData = currentProps[23].asBytes;
            if (oldData != null && oldData.Length == newData.Length)
            {
                bool equals = true;
                for (int i = 0; i < newData.Length; i++)
                {
                    if (oldData[i] != newData[i])
                    {
                        equals = false;
                        break;
                    }
                }
                if (equals)
                {
                    return;
                }
            }
        }

        des.Add(23, new Notifier.protocol.Obj(newData));
        LocalEvvirelPlayer.SetCustomProperties(des);
    }


    public void OnLoadedProject(ralveto.Project project)
    {
        if (project == null)
        {
            return;
        }

        // Null or local projects leave the skip flag as it was.
        if (project.IsLocal)
        {
            return;
        }

        // When Web.LastConnected is true, the next room-ready event is skipped; otherwise every
        // room-ready event triggers a background update.
        if (amazon.lib.Web.LastConnected)
        {
            ignoteFirstOnRoomReadyEstablished = true;
        }
        else
        {
            ignoteFirstOnRoomReadyEstablished = false;
        }
    }

    private void onRoomReadyEstablished()
    {
        // The skip is used up once, then cleared.
        if (ignoteFirstOnRoomReadyEstablished)
        {
            ignoteFirstOnRoomReadyEstablished = false;
            return;
        }

        // The update is queued on MainThreadActions, and the Buzy check runs when the action
        // executes, not when it is queued.
        MainThreadActions.Add(() =>
        {
            if (Singleton<ProjectOpener>.Instance.Buzy)
            {
                return;
            }

            Singleton<RevisionControl>.Instance.Request_BackgroudUpdateProject();
        });
    }

    /// <summary>
    /// All three visibility events share one handler, as do the three phase events, because each
    /// handler resends its whole group of values.
    /// </summary>
    private void HandleSceneLoaded()
    {
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.OnSceneVisibilityWasChanged += OnVisSelectChanged;
            Scene.vimRoot.OnVisiblityWasChanged += OnVisSelectChanged;
            Scene.vimRoot.OnDisciplineFilterWasChanged += OnVisSelectChanged;
            Scene.vimRoot.OnColorWasChanged += OnColorSelectChanged;
            Scene.vimRoot.OnScenePhaseStateWasChanged += OnPhaseSelectChanged;
            Scene.vimRoot.OnActivePhaseWasChanged += OnPhaseSelectChanged;
            Scene.vimRoot.OnPhaseFilterWasChanged += OnPhaseSelectChanged;
        }
    }

    public NetworkClient(NetworkControl control)
    {
        if (ralveto.Utils.GlobalConfig.IsDoNotDisturbMode)
        {
            // In do-not-disturb mode, property 2 is written in place rather than through
            // SetCustomProperties.
            LocalEvvirelPlayer.CustomProperties[2].asInt.val = 1;
        }

        SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;

        Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += OnFovChanged;
        // Each subscription is followed by a direct call, so the current value is published
        // without waiting for a change.
        OnFovChanged(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
        Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += OnVisibilityDistanceChanged;
        OnVisibilityDistanceChanged(Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += OnCameraHeightChanged;
        OnCameraHeightChanged(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);

        ToolTip.Instance.BacklightObjectChanged += OnBacklightObjectChanged;
        Singleton<ObjectHighlighter>.Instance.HighlightingChanged += HighlightingChanged;
        ToolTip.Instance.ObjectInfoStateChanged += OnShowObjectInfoChanged;
        // Starts with an empty highlight list and no flag list, so only property 24 is set.
        OnBacklightObjectsChanged(new List<int>(), null);
        OnShowObjectInfoChanged(false);

        SceneBuilder.ClippingChanging += OnClippingChanged;
        // Publishes an empty clipping payload; later identical sends are dropped by the dedupe in
        // OnClippingChanged.
        OnClippingChanged(false);

        Singleton<SceneSheet>.Instance.visibleSheetChanged += OnSheetPortChanged;
        Singleton<SceneSheet>.Instance.positionChanged += OnSheetPortPositionChanged;

        SceneBuilder.OnSceneRenderChanged += OnIsolateChanged;
        OnRoomReadyEstablished += onRoomReadyEstablished;
    }

    /// <summary>
    /// Expects a flat list [index, colour, index, colour, …] and optional auxData with one flag
    /// byte per pair; auxData is used only when the list count is exactly twice its length.
    /// </summary>
    private void UpdateHighlightedObjects(List<int> highlightedObjsWithColors, byte[] auxData)
    {
        bool hasAuxData = false;
        if (auxData != null)
        {
            hasAuxData = highlightedObjsWithColors != null && highlightedObjsWithColors.Count == auxData.Length * 2;
            if (!hasAuxData)
            {
                auxData = null;
            }
        }

        // Null, empty or odd-length lists clear all highlighting instead of applying part of it.
        if (highlightedObjsWithColors == null || highlightedObjsWithColors.Count == 0)
        {
            Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
            return;
        }

        if (highlightedObjsWithColors.Count % 2 != 0)
        {
            Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
            return;
        }

        bool redClashOpaque = Singleton<ClashToolbar>.Instance.RedClashOpaque;
        var highlights = new List<ObjectHighlighter.HighlightData>();
        for (int i = 0; i < highlightedObjsWithColors.Count / 2; i++)
        {
            int objIndex = highlightedObjsWithColors[2 * i];
            int colorValue = highlightedObjsWithColors[2 * i + 1];

            SceneBuilder2.ObjectColliderMem obj = null;
            if (SceneBuilder2.Instance != null)
            {
                obj = SceneBuilder2.Instance.GetObjByIndex(objIndex) as SceneBuilder2.ObjectColliderMem;
            }

            // Objects that cannot be resolved are skipped, while i still indexes auxData, so flags
            // stay matched to their pairs.
            if (obj == null)
            {
                continue;
            }

            Color color = DeserializeColor(colorValue);
            bool clash;
            bool opaque;
            if (hasAuxData)
            {
                clash = (auxData[i] & 1) != 0;
                opaque = (auxData[i] & 2) != 0;
            }
            else
            {
                // Without flags, red or green counts as a clash, and only red is opaque when
                // RedClashOpaque is on; for example [12, 16711680] gives red, clash true, opaque
                // equal to RedClashOpaque.
                opaque = false;
                clash = color == Color.red || color == Color.green;
                if (clash)
                {
                    opaque = redClashOpaque && color == Color.red;
                }
            }

            highlights.Add(new ObjectHighlighter.HighlightData(obj, color, clash, opaque));
        }

        Singleton<ObjectHighlighter>.Instance.HighLightObjects(highlights);
    }

    private void HighlightingChanged(bool isclashAsync)
    {
        // Asynchronous clash highlighting is not published.
        if (isclashAsync)
        {
            return;
        }

        if (SceneBuilder2.Instance == null)
        {
            return;
        }

        var listInts = new List<int>();
        var listBytes = new List<byte>();
        foreach (var pair in Singleton<ObjectHighlighter>.Instance.CurrentHighlightedObjects)
        {
            var highlight = pair.Value;
            listInts.Add(SceneBuilder2.Instance.GetObjIndex(pair.Key));
            listInts.Add(SerializeColor(highlight.color));

            // Bit 1 is clash and bit 2 is opaque, the same bits UpdateHighlightedObjects decodes.
            byte flags = 0;
            if (highlight.clash)
            {
                flags |= 1;
            }
            if (highlight.opaque)
            {
                flags |= 2;
            }
            listBytes.Add(flags);
        }

        OnBacklightObjectsChanged(listInts, listBytes);
    }

    private int SerializeColor(Color color)
    {
        // Components are scaled to 0–255 and rounded by Convert.ToInt32, which rounds halves to
        // even, then packed as 0xRRGGBB with alpha dropped; (1, 0.5, 0) becomes 255, 128, 0,
        // giving 16744448.
        int r = Convert.ToInt32(255f * color.r);
        int g = Convert.ToInt32(255f * color.g);
        int b = Convert.ToInt32(255f * color.b);
        return 65536 * r + 256 * g + b;
    }

    private Color DeserializeColor(int bigint)
    {
        // Inverse of SerializeColor: 16744448 unpacks to 255, 128, 0 and so to (1, 0.502, 0), with
        // alpha 1 from the three-argument Color constructor.
        int r = (bigint >> 16) & 255;
        int g = (bigint >> 8) & 255;
        int b = bigint & 255;
        return new Color(r / 255f, g / 255f, b / 255f);
    }

    /// <summary>
    /// Set by OnLoadedProject and consumed by onRoomReadyEstablished.
    /// </summary>
    bool ignoteFirstOnRoomReadyEstablished = false;
}
