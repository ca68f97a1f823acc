/*
 * Handles the local user's camera-share state changes, storing and restoring the local view around
 * following another user. On entering Master or Slave from Free, or on going from Master to Slave,
 * each view part is first saved into the free* fields. When the new state is Slave, that part is
 * then overwritten from the master player's stored properties. Only a change back to Free from
 * Slave reads those fields back, so they are shared state between the two branches. Applying
 * master data reuses UpdateClipping, UpdateHighlightedObjects and OnUpdateSheetPort, so stored
 * values go through the same paths as live updates.
 */
using aux;
using Notifier;
using Notifier.protocol;
using System.Collections.Generic;
using UnityEngine;
using static amazon.lib.Notifier.NetworkUser;

public partial class NetworkClient
{
    /// <summary>
    /// Leaving Free for Master or Slave, or Master for Slave, stores the local view first, and a
    /// Slave then takes the master's stored properties. Returning to Free from Slave puts the
    /// stored view back.
    /// </summary>
    protected override void OnCameraShare_LocalUser_State(amazon.lib.Notifier.NetworkUser.CameraShareState state)
    {
        // The base handler runs before any local view is stored or replaced.
        base.OnCameraShare_LocalUser_State(state);

        // A non-Free state other than Slave or Master passes the inner test and does nothing.
        if (state != CameraShareState.Free)
        {
            if (state == CameraShareState.Slave || state == CameraShareState.Master)
            {
                if (state == CameraShareState.Master)
                {
                    // A new master posts its pose at once, even if the camera is still.
                    cameraPostChangedTime = Time.realtimeSinceStartup;
                }

                // A change out of Free stores the local view, and so does Master to Slave (a master's
                // view is the user's own) before the new master's is taken.
                if (LocalUser.CameraShare_StatePrev == CameraShareState.Free
                    || LocalUser.CameraShare_StatePrev == CameraShareState.Master && state == CameraShareState.Slave)
                {
                    // Transitions not matched above, such as Slave to Master or Slave to Slave,
                    // store and take nothing. When NetworkControl is null, the scene selections
                    // are neither stored nor taken, but the settings, highlight, clipping and
                    // sheet steps below still run.
                    if (Singleton<NetworkControl>.Instance != null)
                    {
                        // Reads Scene.vimRoot without a null check here, unlike the property
                        // handlers.
                        freeNVisSelect = new vim.NVisSelect()
                        {
                            sceneVisibility = (int)Scene.vimRoot.SceneVisibility,
                            discipline = (int)Scene.vimRoot.DisciplineFilter,
                            group = Scene.vimRoot.GetNStates()
                        };
                        freeNColorSelect = new vim.NColorSelect()
                        {
                            group = Scene.vimRoot.GetNColors()
                        };
                        freeNPhaseSelect = new vim.NPhaseSelect()
                        {
                            sceneState = (int)Scene.vimRoot.ScenePhaseState,
                            activeId = Scene.vimRoot.ActivePhaseId,
                            filter = (int)Scene.vimRoot.PhaseFilter
                        };
                        // Each part is stored before the master's value overwrites it.
                        if (state == CameraShareState.Slave)
                        {
                            // With no master player found, the local scene selections stay as they
                            // are, although they were already stored.
                            var masterCameraPlayerCS = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                            if (masterCameraPlayerCS != null)
                            {
                                if (masterCameraPlayerCS.CustomProperties.ContainsKey(27))
                                {
                                    // Property 27 has the same layout as the OnUpdateVisSelect
                                    // payload and is applied the same way.
                                    var buf = vim.NVisSelect.Deserialize(masterCameraPlayerCS.CustomProperties[27].asBytes);
                                    if (Scene.vimRoot != null)
                                    {
                                        Scene.vimRoot.SceneVisibility = buf.sceneVisibility.FromInt(Scene.vimRoot.SceneVisibility);
                                        Scene.vimRoot.SetNStates(buf.group);
                                        Scene.vimRoot.DisciplineFilter = buf.discipline.FromInt(Scene.vimRoot.DisciplineFilter);
                                    }
                                }
                                if (masterCameraPlayerCS.CustomProperties.ContainsKey(28))
                                {
                                    // Property 28 carries the color selection, applied as in
                                    // OnUpdateColorSelect.
                                    var buf = vim.NColorSelect.Deserialize(masterCameraPlayerCS.CustomProperties[28].asBytes);
                                    if (Scene.vimRoot != null)
                                    {
                                        Scene.vimRoot.SetNColors(buf.group);
                                    }
                                }
                                if (masterCameraPlayerCS.CustomProperties.ContainsKey(29))
                                {
                                    // Property 29 carries the phase selection, applied as in
                                    // OnUpdatePhaseSelect.
                                    var buf = vim.NPhaseSelect.Deserialize(masterCameraPlayerCS.CustomProperties[29].asBytes);
                                    if (Scene.vimRoot != null)
                                    {
                                        Scene.vimRoot.ActivePhaseId = buf.activeId;
                                        Scene.vimRoot.PhaseFilter = buf.filter.FromInt(Scene.vimRoot.PhaseFilter);
                                        Scene.vimRoot.ScenePhaseState = buf.sceneState.FromInt(Scene.vimRoot.ScenePhaseState);
                                    }
                                }
                            }
                        }
                    }
                    if (state == CameraShareState.Slave)
                    {
                        var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                        if (masterPlayer != null && masterPlayer.CustomProperties.ContainsKey(25))
                        {
                            // Property 25 holds the isolation flag as a bool. Isolation is applied
                            // here but never stored.
                            var state2 = masterPlayer.CustomProperties[25].asBool.val;
                            SceneBuilder.isolateController.SetCameraShareIsolation(state2);
                        }
                    }
                    // FOV is stored for both Master and Slave, and only a Slave overwrites it from
                    // property 14. For example, with a local FOV of 60 and a master FOV of 90,
                    // freeFOV becomes 60, the FOV becomes 90, and 60 comes back on leaving Slave.
                    freeFOV = Singleton<SettingsService>.Instance.CurrentSettings.FOV;
                    if (state == CameraShareState.Slave)
                    {
                        var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                        if (masterPlayer != null && masterPlayer.CustomProperties.ContainsKey(14))
                        {
                            var fov = masterPlayer.CustomProperties[14].asFloat.val;
                            Singleton<SettingsService>.Instance.CurrentSettings.FOV = fov;
                        }
                    }

                    // Visibility distance follows the same store-then-take pattern, using property
                    // 15.
                    freeDist = Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance;
                    if (state == CameraShareState.Slave)
                    {
                        var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                        if (masterPlayer != null && masterPlayer.CustomProperties.ContainsKey(15))
                        {
                            var dist = masterPlayer.CustomProperties[15].asFloat.val;
                            Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = dist;
                        }
                    }

                    // Camera height follows the same pattern, using property 16.
                    freeCameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
                    if (state == CameraShareState.Slave)
                    {
                        var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                        if (masterPlayer != null && masterPlayer.CustomProperties.ContainsKey(16))
                        {
                            var height = masterPlayer.CustomProperties[16].asFloat.val;
                            Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = height;
                        }
                    }

                    if (state == CameraShareState.Slave)
                    {
                        var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                        if (masterPlayer != null)
                        {
                            if (masterPlayer.CustomProperties.ContainsKey(17))
                            {
                                // The backlight index from property 17 is set on the tooltip
                                // directly. Leaving Slave resets it to -1.
                                var indx = masterPlayer.CustomProperties[17].asInt.val;
                                ToolTip.Instance.BacklightObjectIndex = indx;
                            }

                            if (masterPlayer.CustomProperties.ContainsKey(24))
                            {
                                // This decodes like OnUpdateBacklightObjects, but property 26 is
                                // read from the same master player fetched here. A failure leaves
                                // the other steps unaffected.
                                byte[] bytes = masterPlayer.CustomProperties[24].asBytes;
                                try
                                {
                                    var r = Notifier.protocol.ObjInts.Deserialize(bytes);
                                    var highlightedObjsWithColors = r.val;

                                    byte[] auxData = null;
                                    if (masterPlayer.CustomProperties.ContainsKey(26))
                                    {
                                        auxData = masterPlayer.CustomProperties[26].asBytes;
                                    }

                                    UpdateHighlightedObjects(highlightedObjsWithColors, auxData);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    if (state == CameraShareState.Slave)
                    {
                        var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                        if (masterPlayer != null && masterPlayer.CustomProperties.ContainsKey(18))
                        {
                            // Property 18 uses the same rule as OnUpdateShowObjectInfo, where only
                            // 1 means on. This path sets IsActive, whereas the live handler sets
                            // IsVisible.
                            var state2 = masterPlayer.CustomProperties[18].asInt.val;

                            ToolTip.Instance.IsActive = state2 == 1;
                        }
                    }

                    if (SceneBuilder.Instance != null)
                    {
                        // Only section clipping is stored as active; clipping of any other kind
                        // comes back as off when leaving Slave.
                        freeClipping = SceneBuilder.Instance.Clipping
                          && SceneBuilder.Instance.IsSectionClipping;
                        // The cube flag is stored even when clipping is off, but it is read on
                        // restore only when freeClipping is true.
                        freeIsClippingCube = SceneBuilder.Instance.IsClippingCube;
                        if (freeClipping)
                        {
                            if (freeIsClippingCube)
                            {
                                // Cloned so later edits to the live box do not change the stored
                                // one.
                                freeClippingBox = SceneBuilder.Instance.clippingBox.Clone();
                            }
                            else
                            {
                                // The plane and gizmo position are stored as a pair and later
                                // passed together to GetDataFromPlane.
                                freeClippingPlane = SceneBuilder.Instance.ClippingPlane;
                                freeClippingPoint = Singleton<SectionPlaneModel>.Instance.GetCutGizmoPosition();
                            }
                        }

                        if (state == CameraShareState.Slave)
                        {
                            var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                            if (masterPlayer != null && masterPlayer.CustomProperties.ContainsKey(19))
                            {
                                byte[] bytes = masterPlayer.CustomProperties[19].asBytes;
                                try
                                {
                                    var r = Notifier.protocol.ObjFloats.Deserialize(bytes);

                                    List<float> floats = r.val;
                                    // The silent flag is false here, whereas OnUpdateClipping
                                    // passes true.
                                    UpdateClipping(floats, false);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    // A visible sheet is stored as its sheet id, port id and container position,
                    // the three values SetSheetFromCameraShare takes on restore.
                    if (Singleton<SceneSheet>.Instance.IsVisible())
                    {
                        freeSheetPort.SheetId = Singleton<SceneSheet>.Instance.currentSSheet.guid;
                        freeSheetPort.PortId = Singleton<SceneSheet>.Instance.sheetPort.Id;
                        freeSheetPortPosition = Singleton<SceneSheet>.Instance.GetSheetContainer().position;
                    }
                    else
                    {
                        // A null sheet id marks that no sheet was shown before following.
                        freeSheetPort.SheetId = null;
                    }

                    if (state == CameraShareState.Slave)
                    {
                        var masterPlayer = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
                        if (masterPlayer != null && masterPlayer.CustomProperties.ContainsKey(22))
                        {
                            byte[] bytes = masterPlayer.CustomProperties[22].asBytes;
                            // Goes through the normal handler, which also reads the master's
                            // position from 23.
                            OnUpdateSheetPort(bytes);
                        }
                    }
                }
            }
        }
        else if (LocalUser.CameraShare_StatePrev == CameraShareState.Slave)
        {
            // Restoring happens only when the previous state was Slave. Master to Free restores
            // nothing, so a former master keeps its current view.
            if (Scene.vimRoot != null)
            {
                // These fields hold the values saved at the last entry, applied in the same order
                // as the live property handlers.
                Scene.vimRoot.SceneVisibility = freeNVisSelect.sceneVisibility.FromInt(Scene.vimRoot.SceneVisibility);
                Scene.vimRoot.SetNStates(freeNVisSelect.group);
                Scene.vimRoot.DisciplineFilter = freeNVisSelect.discipline.FromInt(Scene.vimRoot.DisciplineFilter);

                Scene.vimRoot.SetNColors(freeNColorSelect.group);

                Scene.vimRoot.ActivePhaseId = freeNPhaseSelect.activeId;
                Scene.vimRoot.PhaseFilter = freeNPhaseSelect.filter.FromInt(Scene.vimRoot.PhaseFilter);
                Scene.vimRoot.ScenePhaseState = freeNPhaseSelect.sceneState.FromInt(Scene.vimRoot.ScenePhaseState);
            }
            // Isolation is not stored on entry; rendering is always resumed.
            SceneBuilder.isolateController.ResumeRendering();

            // Settings are written back whether or not the master had sent them.
            Singleton<SettingsService>.Instance.CurrentSettings.FOV = freeFOV;
            Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = freeDist;
            Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = freeCameraHeight;
            // Setting -1 resets the backlight index that was taken from property 17.
            ToolTip.Instance.BacklightObjectIndex = -1;

            // An empty list clears all highlighting.
            UpdateHighlightedObjects(new List<int>(), null);

            ToolTip.Instance.IsActive = false;

            if (SceneBuilder.Instance != null)
            {
                // The stored box or plane fields are read only when freeClipping is true, so
                // values left from an earlier entry are ignored when clipping was off.
                var data = new List<float>();
                if (freeClipping)
                {
                    if (freeIsClippingCube)
                    {
                        data.AddRange(GetDataFromCube(freeClippingBox));
                    }
                    else
                    {
                        data.AddRange(GetDataFromPlane(freeClippingPlane, freeClippingPoint));
                    }
                }
                // The stored clipping is rebuilt into the wire format so restoring uses the same
                // parser as receiving; an empty list disables clipping.
                UpdateClipping(data, false);
            }

            // When no sheet was shown, the null id saved at entry is passed along with the port id
            // and position left from any earlier entry.
            Singleton<SceneSheet>.Instance.SetSheetFromCameraShare(freeSheetPort.SheetId, freeSheetPort.PortId, freeSheetPortPosition);
        }
    }
}
