/*
 * Applies camera-share updates from the master to the local viewer. Visibility, color and phase
 * selections are deserialized and applied to Scene.vimRoot, but only while it exists. FOV,
 * visibility distance and camera height are written into the current settings. Highlight, clipping
 * and sheet payloads are deserialized inside try blocks whose catches swallow any failure. The
 * highlight and sheet handlers also read companion data from the master player's stored properties
 * 26 and 23. UpdateClipping turns a float list into a plane, a box or no clipping, and the state
 * handler reuses it to restore the stored view.
 */
using amazon.lib.Notifier.protocol;
using aux;
using Notifier;
using Notifier.protocol;
using project.settings;
using System.Collections.Generic;
using UnityEngine;
using ui.screens.gallery.mvc;
using static vim.Marker;
using ralveto;

public partial class NetworkClient
{
    public override void OnUpdateVisSelect(byte[] bytes)
    {
        // The three parts are applied in a fixed order: visibility, then states, then discipline.
        // While no scene root exists the update is dropped, not kept for later.
        var buf = vim.NVisSelect.Deserialize(bytes);
        if (Scene.vimRoot != null)
        {
            // FromInt takes the current value as its second argument alongside the received int.
            Scene.vimRoot.SceneVisibility = buf.sceneVisibility.FromInt(Scene.vimRoot.SceneVisibility);
            // The group list goes to SetNStates as received, with no conversion.
            Scene.vimRoot.SetNStates(buf.group);
            Scene.vimRoot.DisciplineFilter = buf.discipline.FromInt(Scene.vimRoot.DisciplineFilter);
        }
    }

    public override void OnUpdateColorSelect(byte[] bytes)
    {
        var buf = vim.NColorSelect.Deserialize(bytes);
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.SetNColors(buf.group);
        }
    }

    public override void OnUpdatePhaseSelect(byte[] bytes)
    {
        var buf = vim.NPhaseSelect.Deserialize(bytes);
        if (Scene.vimRoot != null)
        {
            // ActivePhaseId takes the received int directly, while the filter and scene state go
            // through FromInt.
            Scene.vimRoot.ActivePhaseId = buf.activeId;
            Scene.vimRoot.PhaseFilter = buf.filter.FromInt(Scene.vimRoot.PhaseFilter);
            Scene.vimRoot.ScenePhaseState = buf.sceneState.FromInt(Scene.vimRoot.ScenePhaseState);
        }
    }

    public override void OnUpdateIsolate(bool isolate)
    {
        // The state handler makes the same call from the master's property 25 when a user starts
        // following.
        SceneBuilder.isolateController.SetCameraShareIsolation(isolate);
    }

    public override void OnUpdateFOV(float fov)
    {
        // This writes into the live settings. The value from before following is held in freeFOV
        // and written back when the user leaves Slave.
        Singleton<SettingsService>.Instance.CurrentSettings.FOV = fov;
    }

    public override void OnUpdateVisibilityDistance(float dist)
    {
        Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = dist;
    }

    public override void OnUpdateCameraHeight(float height)
    {
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = height;
    }

    public override void OnUpdateBacklightObject(int indx)
    {
        // The index is resolved through SceneBuilder2. A missing instance, or an object of another
        // type, yields null through the conditional and the "as" cast, and that null is passed to
        // both tooltip calls as is.
        var obj = SceneBuilder2.Instance != null ? SceneBuilder2.Instance.GetObjByIndex(indx) as SceneBuilder2.ObjectColliderMem : null;
        // The tooltip's scene object is set before the backlight call.
        ToolTip.Instance.SetSceneObject(obj, 0, true);
        ToolTip.Instance.BacklightObject(obj, false);
    }

    public override void OnUpdateBacklightObjects(byte[] buf)
    {
        try
        {
            // A failure while deserializing or applying is swallowed by the empty catch, so no
            // error reaches the caller.
            var r = Notifier.protocol.ObjInts.Deserialize(buf);
            var highlightedObjsWithColors = r.val;

            // Flags are read from the master's stored property 26, which OnBacklightObjectsChanged
            // sets before 24.
            var cameraPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
            // When there is no master player or no property 26, auxData stays null and only the
            // colors list is passed on.
            byte[] auxData = null;
            if (cameraPlayer != null && cameraPlayer.CustomProperties.ContainsKey(26))
            {
                auxData = cameraPlayer.CustomProperties[26].asBytes;
            }

            UpdateHighlightedObjects(highlightedObjsWithColors, auxData);
        }
        catch
        {

        }
    }

    public override void OnUpdateShowObjectInfo(int state)
    {
        // In forced VR the GUI is shown first so the tooltip opening here is visible.
        if (VRManager.VRForced && !ToolTip.Instance.IsActive && state == 1)
        {
            Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(true);
        }

        // Only state 1 shows the tooltip; 0 or any other value hides it.
        ToolTip.Instance.IsVisible = state == 1;
    }

    public override void OnUpdateClipping(byte[] buf)
    {
        // Without a scene builder the payload is not deserialized at all.
        if (SceneBuilder.Instance != null)
        {
            try
            {
                List<float> floats = Notifier.protocol.ObjFloats.Deserialize(buf).val;
                UpdateClipping(floats, true);
                // Runs only when the clipping update did not throw.
                DisableScreenshot.Call();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Dispatch is by float count: 0 or null disables, 7 is a plane, 15 is a box; any other count
    /// leaves clipping unchanged.
    /// </summary>
    private void UpdateClipping(List<float> f, bool silent)
    {
        // The null test comes before Count, so a null list is never dereferenced.
        if (f == null || f.Count == 0)
        {
            SceneBuilder.Instance.DisableClipping(silent);
            return;
        }

        if (f.Count == 7)
        {
            // Plane layout: floats 0–2 form a vector and float 3 a scalar for SetClippingPlane,
            // and floats 4–6 place the cut gizmo. For example, [0,1,0,2,5,2,5] gives the vector
            // (0,1,0), the value 2 and a gizmo at (5,2,5).
            SceneBuilder.Instance.SetClippingPlane(new Vector3(f[0], f[1], f[2]), f[3], silent);
            Singleton<SectionPlaneModel>.Instance.ChangeCutGizmoPosition(new Vector3(f[4], f[5], f[6]));
        }
        else if (f.Count == 15)
        {
            // Box layout: three groups of five floats, each a vector followed by two scalars, then
            // the silent flag.
            Singleton<SectionBoxModel>.Instance.SetSectionBox(
                new Vector3(f[0], f[1], f[2]), f[3], f[4],
                new Vector3(f[5], f[6], f[7]), f[8], f[9],
                new Vector3(f[10], f[11], f[12]), f[13], f[14],
                silent);
        }
    }


    public override void OnUpdateSheetPort(byte[] buf)
    {
        try
        {
            // The sheet id and port id come from the payload, while the position comes from the
            // master's stored property 23.
            var r = Notifier.protocol.SheetPort.Deserialize(buf);
            var sheetId = r.SheetId;
            var portId = r.PortId;
            var position = new Vector3();
            var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
            // Without a stored position the sheet is placed at the origin.
            if (masterPlayer != null && masterPlayer.CustomProperties.ContainsKey(23))
            {
                // Needs at least three floats; fewer throws and the whole update is dropped by the
                // catch.
                var data = Notifier.protocol.ObjFloats.Deserialize(masterPlayer.CustomProperties[23].asBytes).val;
                position = new Vector3(data[0], data[1], data[2]);
            }

            Singleton<SceneSheet>.Instance.SetSheetFromCameraShare(sheetId, portId, position);
        }
        catch
        {
        }
    }

    public override void OnUpdateSheetPortPosition(byte[] buf)
    {
        try
        {
            List<float> sheetPortPosition = Notifier.protocol.ObjFloats.Deserialize(buf).val;
            // A list with fewer than three floats throws here, and the catch drops the move.
            Vector3 position = new Vector3(sheetPortPosition[0], sheetPortPosition[1], sheetPortPosition[2]);

            Singleton<SceneSheet>.Instance.PositionSheet(position);
        }
        catch
        {
        }
    }
}
