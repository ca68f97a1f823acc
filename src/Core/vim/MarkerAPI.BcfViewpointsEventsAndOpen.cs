/*
 * Converts BCF viewpoints into SMarker view fields: cameras, markup lines, component selections,
 * clipping planes and snapshots. It also raises the API's change events and opens a project
 * session. Import enters through the dictionary overload of bcf_importViewpoint, which may reset
 * fields and then hands off to the VisualizationInfo overload and to bcf_importSnapshot; every
 * field they touch gets the same dateTime stamp. The post* methods capture projectReference and
 * queue the handler call on MainThreadActions, and the call is dropped if a different project is
 * open by the time it runs. OpenProject closes any previous session, fills markersMap and
 * markersList from the cache, pulls team, permissions and tags for cloud projects, and marks
 * entries still pending in the change log as unposted before raising OnProjectAfterLoad.
 * postOnCacheChanged schedules delayed FlushCache calls whose delay grows with the last measured
 * flush time.
 */
using amazon.lib;
using vim.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime;

namespace vim
{
    public partial class MarkerAPI
    {
        Web web = new Web();
        Cache cache = new Cache();
/// <summary>
/// True only when the host application id is Viewer.
/// </summary>
public static bool IsLocalCoordSystem     => HostApp.id == HostApp.Id.Viewer ;

        /// <summary>
        /// For cloud projects OpenProject replaces this with cache.teamLoad(), and FlushCache
        /// writes it back through cache.teamSave when team_changed is set.
        /// </summary>
        List<ralveto.Project.TeamUser> team = new List<ralveto.Project.TeamUser>();

        /// <summary>
        /// Lookup by marker GUID; OpenProject fills it together with markersList from the same
        /// cache.All() loop, so both hold the same Marker instances.
        /// </summary>
        Dictionary<Guid, Marker> markersMap = new Dictionary<Guid, Marker>();
        /// <summary>
        /// Keeps the cache's load order. GetAllLoaded hands out copies of this list, and
        /// updateMarkersUnreadedComments iterates it.
        /// </summary>
        List<Marker> markersList = new List<Marker>();
        /// <summary>
        /// OpenProject replaces this with a new list built from cache.Tags() before the markers are
        /// loaded.
        /// </summary>
        List<string> tagsList = new List<string>();

        Dictionary<Guid, SMarkerOperation> upload_ops = new Dictionary<Guid, SMarkerOperation>();

        /// <summary>
        /// Copies every view field and its timestamp from one marker to another. bind3d, camera,
        /// lines, selections, sectioncuts and snapshot are assigned by reference, so both markers
        /// share those objects afterwards and changing one changes the other. internal_properties
        /// is the only field that gets a fresh instance, built from the source's value.
        /// </summary>
        private void bcf_copyViewAndSnapshot(SMarker from, SMarker to)
        {
            to.bind3d = from.bind3d;
            to._t_bind3d = from._t_bind3d;

            to.camera = from.camera;
            to._t_camera = from._t_camera;

            to.lines = from.lines;
            to.t_lines = from.t_lines;

            to.selections = from.selections;
            to._t_selections = from._t_selections;

            to.sectioncuts = from.sectioncuts;
            to._t_sectioncuts = from._t_sectioncuts;

            to.snapshot = from.snapshot;
            to.t_snapshot = from.t_snapshot;

            // Built with the InternalProperties constructor rather than assigned, so later edits
            // to to.internal_properties do not reach from.
            to.internal_properties = new SMarker.InternalProperties(from.internal_properties);
            to.t_internal_properties = from.t_internal_properties;
        }

        /// <summary>
        /// Imports one BCF viewpoint entry. It looks up the visualization by viewpoint.Viewpoint
        /// and the snapshot by viewpoint.Snapshot in the supplied dictionaries. A null key or a key
        /// that is not in the dictionary skips that part without error, leaving the field as it was
        /// after the optional reset below.
        /// </summary>
        private void bcf_importViewpoint(ralveto.Project.ViewerSceneProps viewerSceneProps, SMarker s, DateTime dateTime, Dictionary<string, bcf.VisualizationInfo> viewpoints, Dictionary<string, bcf.SnapShot> snapshots, bcf.ViewPoint viewpoint, bool first, FindTarget findTarget)
        {
            // For every viewpoint after the first, all six view fields are cleared and stamped
            // before importing, so the new viewpoint replaces the old view rather than merging
            // with it. For the first viewpoint the existing values stay in place unless the import
            // overwrites them.
            if (!first)
            {
                s.bind3d = null;
                s._t_bind3d = dateTime;

                s.camera = null;
                s._t_camera = dateTime;

                s.lines = null;
                s.t_lines = dateTime;

                s.selections = null;
                s._t_selections = dateTime;

                s.sectioncuts = null;
                s._t_sectioncuts = dateTime;

                s.snapshot = null;
                s._t_snapshot = dateTime;
            }

            if (viewpoint.Viewpoint != null)
            {
                bcf.VisualizationInfo value;
                if (viewpoints.TryGetValue(viewpoint.Viewpoint, out value))
                {
                    bcf_importViewpoint(viewerSceneProps, s, dateTime, value, findTarget);
                }
            }

            if (viewpoint.Snapshot != null)
            {
                bcf.SnapShot value;
                if (snapshots.TryGetValue(viewpoint.Snapshot, out value))
                {
                    // The snapshot file name comes from the viewpoint's Guid plus ".png", not from
                    // the snapshot key.
                    bcf_importSnapshot(s, dateTime, viewpoint.Guid + ".png", value);
                }
            }
        }

        /// <summary>
        /// Maps one VisualizationInfo onto marker fields. Each BCF point goes through M2Foot and
        /// then the axis remap (x, y, z) -&gt; (-x, z, -y); for example (1, 2, 3) becomes (-1, 3,
        /// -2). Directions skip M2Foot but get the same remap and are normalised. Only cameras and
        /// clipping planes set regen, which invalidates bind3d at the end. Lines and selections
        /// leave it alone.
        /// </summary>
        private void bcf_importViewpoint(ralveto.Project.ViewerSceneProps viewerSceneProps, SMarker s, DateTime dateTime, bcf.VisualizationInfo viewpoint, FindTarget findTarget)
        {
            // Set by the camera and clipping-plane branches and read once near the end to decide
            // whether bind3d is reset.
            bool regen = false;

            if (viewpoint.PerspectiveCamera != null)
            {
                regen = true;

                Vector3d cameraViewPoint = new Vector3d()
                {
                    x = M2Foot(viewpoint.PerspectiveCamera.CameraViewPoint.X),
                    y = M2Foot(viewpoint.PerspectiveCamera.CameraViewPoint.Y),
                    z = M2Foot(viewpoint.PerspectiveCamera.CameraViewPoint.Z),
                };
                // Normalised before the remap. The remap only permutes and negates components, so
                // the second Normalise below only re-normalises the float result.
                Vector3 forward = new Vector3()
                {
                    x = (float)viewpoint.PerspectiveCamera.CameraDirection.X,
                    y = (float)viewpoint.PerspectiveCamera.CameraDirection.Y,
                    z = (float)viewpoint.PerspectiveCamera.CameraDirection.Z,
                }.Normalise();
                Vector3 up = new Vector3()
                {
                    x = (float)viewpoint.PerspectiveCamera.CameraUpVector.X,
                    y = (float)viewpoint.PerspectiveCamera.CameraUpVector.Y,
                    z = (float)viewpoint.PerspectiveCamera.CameraUpVector.Z,
                }.Normalise();

                // Only the perspective branch sets exist_bind. fov is copied unchanged, without
                // M2Foot.
                s.camera = new SMarker.CameraTransform()
                {
                    type = SMarker.CameraTransform.CameraType.Perspective,
                    exist_bind = true,
                    position_bind = new Vector3d()
                    {
                        x = -cameraViewPoint.x,
                        y = cameraViewPoint.z,
                        z = -cameraViewPoint.y,
                    },
                    forward_bind = new Vector3()
                    {
                        x = -forward.x,
                        y = forward.z,
                        z = -forward.y,
                    }.Normalise(),
                    up_bind = new Vector3()
                    {
                        x = -up.x,
                        y = up.z,
                        z = -up.y,
                    }.Normalise(),
                    fov = (float)viewpoint.PerspectiveCamera.FieldOfView,
                };
                // position, forward and up are copied from the *_bind values, so right after
                // import both sets describe the same camera.
                s.camera.position = s.camera.position_bind.ToVector3();
                s.camera.forward = s.camera.forward_bind;
                s.camera.up = s.camera.up_bind;
                s._t_camera = dateTime;
            }

            // This branch runs after the perspective branch, so when a viewpoint has both cameras
            // the orthogonal one is the camera that remains on the marker.
            if (viewpoint.OrthogonalCamera != null)
            {
                regen = true;

                Vector3d cameraViewPoint = new Vector3d()
                {
                    x = M2Foot(viewpoint.OrthogonalCamera.CameraViewPoint.X),
                    y = M2Foot(viewpoint.OrthogonalCamera.CameraViewPoint.Y),
                    z = M2Foot(viewpoint.OrthogonalCamera.CameraViewPoint.Z),
                };
                Vector3 forward = new Vector3()
                {
                    x = (float)viewpoint.OrthogonalCamera.CameraDirection.X,
                    y = (float)viewpoint.OrthogonalCamera.CameraDirection.Y,
                    z = (float)viewpoint.OrthogonalCamera.CameraDirection.Z,
                }.Normalise();
                Vector3 up = new Vector3()
                {
                    x = (float)viewpoint.OrthogonalCamera.CameraUpVector.X,
                    y = (float)viewpoint.OrthogonalCamera.CameraUpVector.Y,
                    z = (float)viewpoint.OrthogonalCamera.CameraUpVector.Z,
                }.Normalise();

                // viewToWorldScale is a length, so unlike fov it goes through M2Foot.
                s.camera = new SMarker.CameraTransform()
                {
                    type = SMarker.CameraTransform.CameraType.Orthogonal,
                    position_bind = new Vector3d()
                    {
                        x = -cameraViewPoint.x,
                        y = cameraViewPoint.z,
                        z = -cameraViewPoint.y,
                    },
                    forward_bind = new Vector3()
                    {
                        x = -forward.x,
                        y = forward.z,
                        z = -forward.y,
                    }.Normalise(),
                    up_bind = new Vector3()
                    {
                        x = -up.x,
                        y = up.z,
                        z = -up.y,
                    }.Normalise(),
                    viewToWorldScale = M2Foot((float)viewpoint.OrthogonalCamera.ViewToWorldScale),
                };
                s.camera.position = s.camera.position_bind.ToVector3();
                s.camera.forward = s.camera.forward_bind;
                s.camera.up = s.camera.up_bind;
                s._t_camera = dateTime;
            }

            // Runs only for a non-empty Lines array. Otherwise s.lines keeps whatever it held
            // before, which is null after the non-first reset.
            if (viewpoint.Lines != null && viewpoint.Lines.Length > 0)
            {
                int len = viewpoint.Lines.Length;

                s.lines = new List<SMarker.Line>(len);
                for (int i = 0; i < len; ++i)
                {
                    bcf.Line line = viewpoint.Lines[i];

                    // Same remap as the camera position, applied to each endpoint after M2Foot: a
                    // BCF start point (a, b, c) is stored as (-M2Foot(a), M2Foot(b)... with y and
                    // z swapped, i.e. (-M2Foot(a), M2Foot(c), -M2Foot(b)).
                    var l = new SMarker.Line()
                    {
                        start = new Vector3()
                        {
                            x = -M2Foot((float)line.StartPoint.X),
                            y = M2Foot((float)line.StartPoint.Z),
                            z = -M2Foot((float)line.StartPoint.Y),
                        },
                        end = new Vector3()
                        {
                            x = -M2Foot((float)line.EndPoint.X),
                            y = M2Foot((float)line.EndPoint.Z),
                            z = -M2Foot((float)line.EndPoint.Y),
                        },
                    };
                    s.lines.Add(l);
                }
                s.t_lines = dateTime;
            }

            if (viewpoint.Components != null)
            if (viewpoint.Components.Selection != null && viewpoint.Components.Selection.Length > 0)
            {
                int len = viewpoint.Components.Selection.Length;
                // At most the first 32 selected components are imported; any beyond that are
                // ignored.
                if (len > 32) len = 32;

                if(len > 0)
                {
                    s.selections = new List<SMarker.Selection>(len);
                    for (int i = 0; i < len; ++i)
                    {
                        bcf.Component component = viewpoint.Components.Selection[i];

                        SMarker.Selection selection = null;

                        // The first choice is to resolve the IFC GUID through the loaded scene to
                        // get both ids. This step is skipped when viewerSceneProps is null.
                        if (viewerSceneProps != null)
                        {
                            // Any exception from the GUID conversion or the scene lookup is logged
                            // and swallowed, so one malformed component falls through to the
                            // fallback instead of stopping the loop.
                            try
                            {
                                Guid guid = IfcGuid.FromIfcGuid(component.IfcGuid);

                                long unique_evvirel_id;
                                string authoring_tool_id;
                                if (viewerSceneProps.FindByIfcGuid(guid, out unique_evvirel_id, out authoring_tool_id))
                                    selection = new SMarker.Selection()
                                    {
                                        unique_evvirel_id = unique_evvirel_id,
                                        authoring_tool_id = authoring_tool_id,
                                    };
                            }
                            catch (Exception e)
                            {
                                Log.Write("{0}", e.ToString());
                            }
                        }

                        // Falls back to the component's own AuthoringToolId. A component with
                        // neither a scene match nor a tool id is dropped, so s.selections can end
                        // up shorter than len or even empty.
                        if (selection == null)
                            if (!string.IsNullOrEmpty(component.AuthoringToolId))
                                selection = new SMarker.Selection()
                                {
                                    authoring_tool_id = component.AuthoringToolId,
                                };

                        if (selection != null)
                            s.selections.Add(selection);
                    }
                    s.t_selections = dateTime;
                }
            }

            // Each BCF clipping plane becomes a plane stored as a normal n and distance d, with
            // n·x + d = 0 on the plane. d is computed from the location p as -(p·n).
            if (viewpoint.ClippingPlanes != null && viewpoint.ClippingPlanes.Length > 0)
            {
                regen = true;

                int len = viewpoint.ClippingPlanes.Length;

                s.sectioncuts = new List<SMarker.Plane>(len);
                for (int i = 0; i < len; ++i)
                {
                    bcf.ClippingPlane clippingPlane = viewpoint.ClippingPlanes[i];

                    var pos = new Vector3d()
                    {
                        x = M2Foot(clippingPlane.Location.X),
                        y = M2Foot(clippingPlane.Location.Y),
                        z = M2Foot(clippingPlane.Location.Z),
                    };
                    var dr = new Vector3()
                    {
                        x = (float)clippingPlane.Direction.X,
                        y = (float)clippingPlane.Direction.Y,
                        z = (float)clippingPlane.Direction.Z,
                    }.Normalise();

                    var pos1 = new Vector3d()
                    {
                        x = -pos.x,
                        y = pos.z,
                        z = -pos.y,
                    };
                    var dr2 = new Vector3()
                    {
                        x = -dr.x,
                        y = dr.z,
                        z = -dr.y,
                    }.Normalise();

                    // Worked example: with pos1 = (0, 5, 0) and dr2 = (0, 1, 0), dist_bind = -5.
                    // plane2 below then gets normal (0, -1, 0) and distance 5. That is the same
                    // plane facing the opposite side.
                    var plane = new SMarker.Plane()
                    {
                        normal_bind = dr2,
                        dist_bind = -(pos1.x * dr2.x + pos1.y * dr2.y + pos1.z * dr2.z),
                    };

                    // The stored plane is the flipped one: normal and distance are both negated,
                    // so the kept side of the cut is reversed relative to the BCF direction.
                    var plane2 = new SMarker.Plane()
                    {
                        exist_bind = true,
                        normal_bind = new Vector3()
                        {
                            x = -plane.normal_bind.x,
                            y = -plane.normal_bind.y,
                            z = -plane.normal_bind.z,
                        },
                        dist_bind = -plane.dist_bind,
                    };
                    plane2.normal = plane2.normal_bind;
                    plane2.dist = (float)plane2.dist_bind;

                    s.sectioncuts.Add(plane2);
                }

                // Exactly 6 planes (a section box) or exactly 1 plane are kept as they are. Any
                // other count keeps only the first plane; for example 3 imported planes shrink to
                // 1.
                if (len != 6)
                    if (len != 1)
                        s.sectioncuts.RemoveRange(1, len - 1);

                s._t_sectioncuts = dateTime;
            }

            // When the camera or the section cuts change, any bound 3D state is discarded and its
            // stamp updated. If there was none and the stamp was never set (still MinValue), the
            // stamp is still set, so the change is recorded either way.
            if (regen)
            {
                if (s.bind3d != null)
                {
                    s.bind3d = null;
                    s._t_bind3d = dateTime;
                }
                else if (s._t_bind3d == DateTime.MinValue)
                {
                    s._t_bind3d = dateTime;
                }
            }

            // The optional findTarget callback receives a temporary Marker that wraps s and may
            // report a target point. A reported point is used only if all three coordinates are
            // finite and not NaN. It is then stored through Marker.api.PointToWorld, in both the
            // float and the double form.
            if (findTarget != null)
            {
                Marker marker = new Marker(s);
                Vector3 target;
                if (findTarget(marker, out target))
                {
                    bool valid = !float.IsInfinity(target.x) && !float.IsNaN(target.x)
                        && !float.IsInfinity(target.y) && !float.IsNaN(target.y)
                        && !float.IsInfinity(target.z) && !float.IsNaN(target.z);

                    if (valid)
                    {
                        s.camera.target = Marker.api.PointToWorld(target);
                        s.camera.exist_target = true;
                        s.camera.target_bind = Marker.api.PointToWorld(new Vector3d((double)target.x, (double)target.y, (double)target.z));
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the original PNG stream as data_original and stores a 231×174 copy produced by
        /// CropAndResizePng as data_small.
        /// </summary>
        private void bcf_importSnapshot(SMarker s, DateTime dateTime, string filename, bcf.SnapShot snapshot)
        {
            s.snapshot = new SMarker.Snapshot();
            s.snapshot.filename = filename;
            s.snapshot.data_original = snapshot.stream;
            s.snapshot.data_small = ralveto.Utils.CropAndResizePng(snapshot.stream, 231, 174);
            // The same stream object is kept as data_original. Rewinding it after CropAndResizePng
            // has read it means later readers of data_original start at the first byte.
            snapshot.stream.Position = 0;
            s._t_snapshot = dateTime;
            s.snapshot.sub_markups_type = 10;
        }

        /**Событие при открытии проекта. */
        public event Action OnProjectAfterLoad;
        /// <summary>
        /// Runs handlers synchronously on the caller's thread. A handler exception is logged and
        /// does not escape. This is unlike the post* methods, which queue the call.
        /// </summary>
        private void sendOnProjectAfterLoad()
        {
            if (enable_events)
                if (OnProjectAfterLoad != null)
            {
                try { OnProjectAfterLoad(); }
                catch (Exception e) { Log.Write("{0}", e.ToString()); }
            }
        }

        /**Событие при закрытии проекта. */
        public event Action OnProjectBeforeClose;
        /// <summary>
        /// Same synchronous, exception-logging pattern as sendOnProjectAfterLoad, for the close
        /// event.
        /// </summary>
        private void sendOnProjectBeforeClose()
        {
            if (enable_events)
                if (OnProjectBeforeClose != null)
            {
                try { OnProjectBeforeClose(); }
                catch (Exception e) { Log.Write("{0}", e.ToString()); }
            }
        }

        /**Поступили дополнительные данные по списку участников проекта. */
        public event Action OnTeamChanged;
        /// <summary>
        /// The reference captured here is compared with projectReference when the queued action
        /// runs. If another project has been opened or the session closed in between, the handler
        /// is not called.
        /// </summary>
        private void postOnTeamChanged()
        {
            if (enable_events)
                if (OnTeamChanged != null)
            {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    // The event field is read only when the action runs on the main thread, so the
                    // handlers called are the ones subscribed at that moment.
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnTeamChanged();
                        }
                    });
                }
        }

        public event Action OnTagsChanged;
        /// <summary>
        /// Same queued, project-checked delivery as postOnTeamChanged.
        /// </summary>
        private void postOnTagsChanged()
        {
            if (enable_events)
                if (OnTagsChanged != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnTagsChanged();
                        }
                    });
                }
        }

        public event Action<Marker.ClashProp> OnClashPropChanged;
        /// <summary>
        /// clashProp is captured by the closure, so each queued call delivers the value it was
        /// posted with.
        /// </summary>
        private void postOnClashPropChanged(Marker.ClashProp clashProp)
        {
            if (enable_events)
                if (OnClashPropChanged != null)
            {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnClashPropChanged(clashProp);
                        }
                    });
                }
        }

        /// <summary>
        /// Posts one event for each of the 7 clash property lists that is non-empty, casting the
        /// list index to Marker.ClashProp. It relies on the 7 lists created in the constructor.
        /// </summary>
        private void postAllOnClashPropChanged()
        {
            if (enable_events)
                if (OnClashPropChanged != null)
            {
                for (int i = 0; i < 7; ++i)
                    if(clashPropsLists[i].Count>0)
                        postOnClashPropChanged((Marker.ClashProp)i);
            }
        }


        public event Action OnClashesExistChanged;
        /// <summary>
        /// Queued on the main thread and skipped if the open project changed in the meantime.
        /// </summary>
        void postOnClashesExistChanged()
        {
            if (enable_events)
                if (OnClashesExistChanged != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnClashesExistChanged();
                        }
                    });
                }
        }

        public event Action OnPermissionsChanged;
        /// <summary>
        /// Same queued delivery pattern; the permissions branch of OpenProject is one place that
        /// may lead here.
        /// </summary>
        void postOnPermissionsChanged()
        {
            if (enable_events)
                if (OnPermissionsChanged != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnPermissionsChanged();
                        }
                    });
                }
        }

        public event Action OnMarkersSynced;
        /// <summary>
        /// Queued on the main thread with the same project-reference check.
        /// </summary>
        void postOnMarkersSynced()
        {
            if (enable_events)
                if (OnMarkersSynced != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnMarkersSynced();
                        }
                    });
                }
        }

        /// <summary>
        /// Declared here; this file never reads or writes it.
        /// </summary>
        int clashesCount = 0;

        /* Data */

        List<Guid> background_markers = new List<Guid>();
        /// <summary>
        /// Guid.Empty is the starting value, before any marker is assigned.
        /// </summary>
        Guid background_marker = Guid.Empty;

        /// <summary>
        /// -1 means no count has been sent yet, so the first computed count, even 0, differs from
        /// it and triggers an event. OpenProject resets it to -1 for each session.
        /// </summary>
        int markersUnreadedComments = -1;

        /* Life */
        protected internal MarkerAPI()
        {
            /* Для background_update. */
            OnMarkersAdded += background_add_markers;
            // The API subscribes its own background handlers to its events. Those events go
            // through post*, so the handlers run only when enable_events is set and only on the
            // main thread.
            OnMarkerAddedComments += background_add_comments;
            OnMarkerDeleted += background_delete_marker;

            // Seven slots, one per clash property index. This matches the loop bound in
            // postAllOnClashPropChanged, which indexes these lists directly.
            clashPropsLists = new List<string>[7];
            clashPropsCounts = new Dictionary<string, int>[7];

            for (int i = 0; i < 7; ++i)
            {
                clashPropsLists[i] = new List<string>();
                clashPropsCounts[i] = new Dictionary<string, int>();
            }

            // Both preset APIs receive this instance; OpenProject calls their OpenProject after
            // the markers have been loaded.
            FilterPresets = new FilterPresetsAPI(this);
            Presets = new PresetsAPI(this);
        }

        public bool IsReadOnly()
        {
            return read_only;
        }

        public bool IsEnable()
        {
            // The API counts as enabled when a user is signed in, or when the global config
            // reports IsBinaryConsolidated. OpenProject refuses with AccessDenied otherwise.
            return UserInfo.CurrentUser != null || ralveto.Utils.GlobalConfig.IsBinaryConsolidated;
        }

        /* Управление */

        /** Получение кэша. */
        public Cache getCache()
        {
            return cache;
        }

        /** Установить конфигурацию Web. */
        public void SetWebAPI(Web web)
        {
            this.web = web;
        }
        /** Запросить конфигурацию Web. */
        public Web GetWebAPI()
        {
            return web;
        }

        /** Количество событий */
        public int LogCount  { get { return cache.getLog().Count; } }

        /** Количество событий для выгрузки */
        public int LogMaxCount { get { return cache.max_log_count; } }

        /** Текущий открытый проект. */
        public ralveto.ProjectReference CurrentProjectReference()
        {
            return projectReference;
        }

        public ralveto.Project CurrentProject()
        {
            return project;
        }

        /** Проект открыт */
        public bool IsOpen()
        {
            return projectReference != null;
        }

        /** Сохранить кэш в базу. */
        public void FlushCache()
        {
            // Does nothing while no project is open.
            if (projectReference == null) return;

            // The team list is persisted only for cloud projects and only when team_changed is
            // set. The flag is cleared straight after saving, so an unchanged team is not
            // rewritten.
            if (team_changed && projectReference.IsCloudProject())
            {
                cache.teamSave(team);
                team_changed = false;
            }

            cache.Flush();
        }

        /** Возвращает загруженный маркёр с идентификатором guid
         * или null, если его нет.
         */
        public Marker GetLoaded(Guid guid)
        {
            // Returns null whenever no project is open, even if markersMap still holds entries.
            if (projectReference == null) return null;
            if (markersMap.ContainsKey(guid)) return markersMap[guid];
            else return null;
        }

        /** Возвращает список загруженных маркёров
         * или пустой список, если проекта нет.
         */
        public void GetAllLoaded(out List<Marker> result)
        {
            if (projectReference == null)
            {
                result = new List<Marker>();
                return;
            }
            // A copy, so callers can sort or edit the result without changing the API's own list.
            result = new List<Marker>(markersList);
        }

        /** Возвращает ссылку на API для работы с пресетами фильтров. */
        public FilterPresetsAPI FilterPresets
        {
            get; private set;
        }

        /** Возвращает ссылку на API для работы с пресетами состояний. */
        public PresetsAPI Presets
        {
            get; private set;
        }

        void sendMarkersUnreadedComments(int count)
        {
            // Posts only when the value differs from the last one sent, so repeated calls with an
            // unchanged count raise nothing.
            if (markersUnreadedComments != count)
            {
                markersUnreadedComments = count;
                postOnMarkersUnreadedComments(count);
            }
        }

        void updateMarkersUnreadedComments()
        {
            // Stops early only when events are on but nobody listens. With events off the count is
            // still computed and stored, and the post call then does nothing.
            if (enable_events) 
                if(OnMarkersUnreadedComments == null) return;

            int count = 0;

            if (projectReference != null)
            {
                // Counts markers with unread comments that concern the current user. A marker
                // qualifies when that user's e-mail equals Assigned (case-insensitive) or appears
                // in watchersSet. For example, two markers with unread comments, one assigned to
                // the user and one where the user is not a watcher, give a count of 1.
                foreach (Marker marker in markersList)
                {
                    if (marker.UnreadComments > 0)
                    {
                        bool forCurrentUser = false;
                        {
                            string userEMail = UserInfo.CurrentUserEMail;
                            if (string.Equals(userEMail, marker.Assigned, StringComparison.InvariantCultureIgnoreCase))
                            {
                                forCurrentUser = true;
                            }
                            else
                            {
                                var watchers = marker.watchersSet;
                                if (watchers != null)
                                {
                                    // This match depends on the comparer of watchersSet, unlike
                                    // the explicit case-insensitive comparison used for Assigned.
                                    if (watchers.Contains(userEMail))
                                        forCurrentUser = true;
                                }
                            }
                        }

                        if (forCurrentUser)
                        {
                            ++count;
                        }
                    }
                }
            }

            sendMarkersUnreadedComments(count);
        }

        /* Управление */

        /** Начало работы с проектом. Открытие сессии. */
        public amazon.lib.ResultInfo OpenProject(ralveto.Project project, bool autoFlush = true, bool read_only = false)
        {
            // A null project returns WrongParameters. Otherwise this forwards with events enabled
            // and the project's own reference.
            if (project == null)
                return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters, null, null);
            else return OpenProject(project.GetProjectReference(), project, autoFlush, true, read_only);
        }

        /** OpenProject
         * @param autoFlush - автоматически выгружать кэш.
         */
        public amazon.lib.ResultInfo OpenProject(ralveto.ProjectReference projectReference, ralveto.Project project, bool autoFlush = true, bool enable_events = true, bool read_only = false)
        {
            // A null reference and a disabled API are both rejected before CloseProject runs, so
            // the current session stays open on those failures.
            if (projectReference == null)
                return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters, null, null);

            if (!IsEnable())
                return new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, null, null);

            // The previous session is closed before any field is overwritten, and handlers see its
            // OnProjectBeforeClose before the new project is set.
            CloseProject();

            this.projectReference = projectReference;
            this.project = project;

            // Auto-flush is forced off when there is no Project object or the session is
            // read-only.
            if (project == null || read_only)
                autoFlush = false;
            is_auto_flush = autoFlush;
            // Clears any pending auto-flush state and the measured flush time left from the
            // previous session, so the first delay in postOnCacheChanged falls back to the default
            // 3 seconds.
            auto_flush_activated = false;
            auto_flush_time = 0;

            this.enable_events = enable_events;

            this.read_only = read_only;
            // Marker web operations are turned off for read-only sessions. Later checks of
            // MarkerWebOperationEnabled therefore skip the team, permission and tag requests.
            web.MarkerOperationEnable(!read_only);

            markersUnreadedComments = -1;

            // Загрузка кэша.
            cache.OpenProject(projectReference, project);

            // This copy must exist before the loop below, which adds marker tags to it for
            // non-cloud projects.
            tagsList = new List<string>(cache.Tags());

            {
                List<SMarker> markers = cache.All();
                foreach (var m in markers)
                {
                    Marker marker = new Marker(m);

                    // Dictionary.Add throws on a duplicate GUID, so the cache must not return two
                    // markers with the same GUID.
                    markersMap.Add(marker.GUID, marker);
                    markersList.Add(marker);

                    // Only local projects collect tags from their markers; cloud projects take
                    // tags from project parameters or from tagsUpdate further down.
                    if (!projectReference.IsCloudProject())
                        addTags(marker.Tags);

                    addClash(marker, false);
                }
            }

            // Preset APIs are opened after the markers are loaded, and clash property events are
            // posted after the loop has filled the clash lists through addClash.
            FilterPresets.OpenProject();
            Presets.OpenProject();

            postAllOnClashPropChanged();

            if (projectReference.IsCloudProject())
            {
                // Cloud-only setup: reset uploading state, load the cached team, then refresh it
                // from the web if web operations are enabled.
                uploadingFieldsReset();

                team = cache.teamLoad();

                if (web.MarkerWebOperationEnabled())
                    teamUpdate();

                // Permissions that come with the project parameters are applied directly.
                // Visibility is recomputed only when setPermissions succeeds and reports a change.
                // Without them, permissions are requested from the web.
                if (project.Params.Permissions != null)
                {
                    bool visibilityChanged;
                    if (cache.setPermissions(project.Params.Permissions, out visibilityChanged))
                        if (visibilityChanged)
                            updateVisibility(false);
                }
                else
                    if (web.MarkerWebOperationEnabled())
                    {
                        permissionsUpdate();
                    }

                if (project.Params.markerTags != null)
                    setTags(projectReference, project.Params.markerTags);
                else
                    if (web.MarkerWebOperationEnabled()) tagsUpdate();

                // A handler is added on every cloud-project open.
                UserInfo.OnChange += TeamUpdate;
            }

            // Every loaded marker and comment is first marked as posted. The pass over the pending
            // change log below then marks back as unposted the ones that still have queued
            // operations.
            foreach (var marker in markersList)
            {
                marker.isPosted = true;
                if (marker.orderComments != null)
                foreach (var comment in marker.orderComments)
                    comment.isPosted = true;
            }

            var log = cache.getLogChanges();
            if (log.Count > 0)
            {
                for (var node = log.First; node != null; node = node.Next)
                {
                    SMarkerOperation op = node.Value;
                    // Add and Change operations mark their whole marker as unposted. Operations
                    // whose marker is no longer loaded are skipped.
                    if (op.code == SMarkerOperation.Code.Add
                        || op.code == SMarkerOperation.Code.Change
                        )
                    {
                        if (op.in_marker != null)
                        {
                            Marker marker = GetLoaded(op.in_marker.GUID);
                            if (marker != null)
                                marker.isPosted = false;
                        }
                    }
                    else if (op.code == SMarkerOperation.Code.AddComments)
                    {
                        // For AddComments operations, every loaded comment with the same GUID as a
                        // queued comment is marked unposted. The nested loops cost queued × loaded
                        // comments per operation.
                        if (op.in_marker != null && op.in_comments != null)
                        {
                            Marker marker = GetLoaded(op.in_marker.GUID);
                            if (marker != null)
                                if(marker.orderComments!=null)
                                foreach (var comment in op.in_comments)
                                foreach (var comment2 in marker.orderComments)
                                {
                                        if (comment.GUID == comment2.GUID)
                                        {
                                            comment2.isPosted = false;
                                        }
                                }
                        }
                    }
                }
            }

            // Runs before OnProjectAfterLoad, so handlers of that event already see the project
            // location.
            UpdateProjectLocation();

            sendOnProjectAfterLoad();

            // The unread count is computed after the after-load event, and with
            // markersUnreadedComments reset to -1 it always posts the first value.
            updateMarkersUnreadedComments();
            background_open_project();

            lastAccessOpen(projectReference);

            return amazon.lib.ResultInfo.Ok;
        }

        public void UpdateProjectLocation(bool generate_event = false)
        {
            // Nothing happens without a project. It also does nothing when the Project object is
            // null or its Prj4 data is empty, so the previous location is kept in those cases.
            if (projectReference == null) return;


            if (project != null && project.Prj4_IsEmpty() == false)
            {
                ralveto.Project.SceneDesc sceneDesc = project.Prj4_GetSceneDesc();
                if (sceneDesc != null
                    && sceneDesc.Data != null
                    && sceneDesc.Data.project_location != null)
                {
                    SProjectLocation p = sceneDesc.Data.project_location;
                    // The four location fields are copied one by one from the scene description
                    // into a new MProjectLocation.
                    setProjectLocation(new MProjectLocation() { EastWest=p.EastWest, NorthSouth=p.NorthSouth, Angle=p.Angle, Elevation=p.Elevation }, generate_event);

                    Log.Write("vim.Marker.api.SetProjectLocation {0}:{1}:{2}:{3}", p.EastWest, p.NorthSouth, p.Angle, p.Elevation);
                }
                else
                {
                    // A scene without location data clears the location. This branch always passes
                    // false, whatever generate_event holds.
                    setProjectLocation(null, false);

                    Log.Write("vim.Marker.api.SetProjectLocation EMPTY");
                }
            }

        }

        /** Событие. Статус закачки маркёров на сервер
         * и выгрузки с сервера. */
        public event Action<bool> OnUploading;
        /// <summary>
        /// Logging happens whenever events are enabled, whether or not anyone subscribed.
        /// </summary>
        void postOnUploading()
        {
            if (enable_events)
            {
                Log.Write("Markers Uploading: {0}", uploading);

                if (OnUploading != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    // The uploading flag is copied now, so the handler gets the value from the
                    // moment of posting even if the flag flips before the main thread runs the
                    // action.
                    bool up = uploading;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnUploading(up);
                        }
                    });
                }
            }
        }

        public event Action<List<Marker>> OnMarkersAdded;
        /// <summary>
        /// Queued delivery; the list instance is passed to handlers as it stands when the action
        /// runs.
        /// </summary>
        void postOnMarkersAdded(List<Marker> list)
        {
            if (enable_events)
                if (OnMarkersAdded != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnMarkersAdded(list);
                        }
                    });
                }
        }

        public event Action<Marker, Marker.Field> OnMarkerChanged;
        /// <summary>
        /// Marker and field mask are captured at post time and delivered on the main thread, if the
        /// same project is still open.
        /// </summary>
        void postOnMarkerChanged(Marker m, Marker.Field changed)
        {
            if (enable_events)
                if (OnMarkerChanged != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnMarkerChanged(m, changed);
                        }
                    });
                }
        }

        public event Action<Marker> OnMarkerDeleted;
        /// <summary>
        /// Delivered through the same queue; the constructor's background_delete_marker is one of
        /// its subscribers.
        /// </summary>
        void postOnMarkerDeleted(Marker m)
        {
            if (enable_events)
                if (OnMarkerDeleted != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnMarkerDeleted(m);
                        }
                    });
                }
        }

        public event Action<Marker, List<Marker.Comment>> OnMarkerAddedComments;
        /// <summary>
        /// Before delivery, DiffComments whose Fields include none of the listed header fields are
        /// removed; other comments are kept. If every comment is removed that way, the event is not
        /// raised at all. For example, with three comments, one of them such a DiffComment,
        /// handlers get the other two.
        /// </summary>
        void postOnMarkerAddedComments(Marker marker, List<Marker.Comment> comments)
        {
            if (enable_events)
                if (OnMarkerAddedComments != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            List<Marker.Comment> list = null;
                            foreach (var comment in comments)
                            {
                                if (comment is Marker.DiffComment diffComment)
                                {
                                    if ((diffComment.Fields & (Marker.Field.Header | Marker.Field.Reporter | Marker.Field.Title
                                        | Marker.Field.Status | Marker.Field.Assigned | Marker.Field.Watchers
                                        | Marker.Field.Visibility | Marker.Field.Tags | Marker.Field.Deadline | Marker.Field.Priority
                                        | Marker.Field.StampColor | Marker.Field.StampAbbr
                                        | Marker.Field.Procore | Marker.Field.ZENROVEXLinks
                                        ))==0

                                        )
                                    {
                                        if (list == null)
                                            list = new List<Marker.Comment>();
                                        list.Add(comment);
                                    }
                                }
                            }
                            if (list != null)
                            {
                                // All comments were filtered out, so nothing is delivered.
                                if (list.Count == comments.Count) return;
                                List<Marker.Comment> restComments = new List<Marker.Comment>();
                                foreach (var comment in comments)
                                {
                                    if (!list.Contains(comment))
                                        restComments.Add(comment);
                                }
                                comments = restComments;
                            }

                            OnMarkerAddedComments(marker, comments);
                        }
                    });
                }
        }

        public event Action<int> OnMarkersUnreadedComments;
        /// <summary>
        /// count is captured per call, so each queued action delivers the value it was posted with.
        /// </summary>
        void postOnMarkersUnreadedComments(int count)
        {
            if (enable_events)
                if (OnMarkersUnreadedComments != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnMarkersUnreadedComments(count);
                        }
                    });
                }
        }

        public event Action<SMarkerOperation> OnMarkerOperation;
        /// <summary>
        /// The operation object is handed to handlers as is, on the main thread.
        /// </summary>
        void postOnMarkerOperation(SMarkerOperation op)
        {
            if (enable_events)
                if (OnMarkerOperation != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnMarkerOperation(op);
                        }
                    });
                }
        }

        public event Action<List<MarkerChanged>> OnMarkersChangedOnSceneReload;
        /// <summary>
        /// Unlike the other post methods, this one does not check enable_events.
        /// </summary>
        void postOnMarkersChangedOnSceneReload(List<MarkerChanged> changes)
        {
            // The project check still applies, and the null-conditional Invoke lets the action run
            // even when nobody is subscribed.
            ralveto.ProjectReference prjRef = projectReference;
            MainThreadActions.Add(() =>
            {
            if(prjRef == projectReference)
            {
                    OnMarkersChangedOnSceneReload?.Invoke(changes);
            }
            });
        }

        /** Событие изменения состояния в данном маркёре. */
        public event Action<Marker, Marker.Field> OnMarkerUploadingChanged;
        /// <summary>
        /// Queued on the main thread with the same project check as the other post methods.
        /// </summary>
        void postOnMarkerUploadingChanged(Marker m, Marker.Field fields)
        {
            if (enable_events)
                if (OnMarkerUploadingChanged != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnMarkerUploadingChanged(m, fields);
                        }
                    });
                }
        }

        /** Ошибка добавления маркёров. Маркеры остаются в кэше. */
        public event Action<MarkerError> OnMarkersAddedError;
        /// <summary>
        /// Uses the same queued delivery; the error object is captured at post time.
        /// </summary>
        void postOnMarkersAddedError(MarkerError err)
        {
            if (enable_events)
                if (OnMarkersAddedError != null)
                {
                    // UI всеже надо информировать из главного треда.
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnMarkersAddedError(err);
                        }
                    });
                }
        }

        /// <summary>
        /// Seconds taken by the last auto-flush. Zero means no flush has been measured yet in this
        /// session.
        /// </summary>
        float auto_flush_time = 0;
        public event Action<int, int> OnLogChanged;
        /// <summary>
        /// Unlike the post methods, this calls handlers synchronously on the caller's thread and
        /// has no project check.
        /// </summary>
        internal protected void sendOnLogChanged(int cur, int max)
        {
            if (enable_events)
                if (OnLogChanged != null)
            {
                OnLogChanged(cur, max);
            }
        }

        public event Action<bool> OnCacheChanged;
        /// <summary>
        /// Besides posting the event, a change arms one delayed flush. auto_flush_activated keeps
        /// further changes from arming another flush until the scheduled one has run.
        /// </summary>
        internal protected void postOnCacheChanged(bool changed)
        {
            if (enable_events)
                if (OnCacheChanged != null)
                {
                    // Треды не должны ждать выполнения в главном потоке.
                    ralveto.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (prjRef == projectReference)
                        {
                            OnCacheChanged(changed);
                        }
                    });
                }

            if (changed)
                if (is_auto_flush)
                    if (!auto_flush_activated)
                    {
                        auto_flush_activated = true;

                        // Время одной выгрузки.
                        ralveto.ProjectReference prjRef = projectReference;
                        // The default delay is 3 seconds. Once a flush time has been measured and
                        // the log has entries, the delay becomes ten times that time, clamped to
                        // 3–600. For example, 0.2 s gives 2, clamped to 3; 12 s gives 120; 90 s
                        // gives 900, clamped to 600.
                        float time = 3.0f;
                        if (auto_flush_time != 0.0f)
                            if(LogCount > 0)
                        {
                            float autoTime = auto_flush_time * 10.0f;

                            // Не чаще, чем раз 3 секунды и не реже чем раз 10 минут.
                            if (autoTime < 3.0f) autoTime = 3.0f;
                            if (autoTime > 600.0f) autoTime = 600.0f;

                            time = autoTime;
                        }

                        // IsOpen нельзя проверять т.к. при какой-то сетевой ошибке будет просто закрытие проекта,
                        // а flush еще нужно попробовать.
                        MainThreadActions.Add(time, () =>
                        {
                            // A flush scheduled for an earlier project neither runs nor clears
                            // auto_flush_activated; OpenProject resets that flag for the new
                            // session.
                            if (prjRef == projectReference)
                            {
                                auto_flush_activated = false;
                                // Flushes only when the project is not disposed and the cache
                                // reports changes. Even when it skips the flush it has already
                                // cleared the flag, so the next change can arm a new flush.
                                if(project != null)
                                if (project.IsDisposed == false
                                    && cache.Changed)
                                {
                                    // Times the flush so that the next delay above scales with how
                                    // long flushing takes.
                                    DateTime time1 = DateTime.Now;

                                    FlushCache();

                                    DateTime time2 = DateTime.Now;
                                    TimeSpan timeSpan = time2 - time1;
                                    auto_flush_time = (float)timeSpan.TotalSeconds;
                                    }
                            }
                        });
                    }
        }

        public event Action<ResultInfo, int> OnSyncList;

        /// <summary>
        /// Starts as null, which is distinct from false; this file never assigns it.
        /// </summary>
        bool? isOwner = null;

        /// <summary>
        /// Keyed by ProjectReference; OpenProject ends by calling lastAccessOpen with the newly
        /// opened reference.
        /// </summary>
        Dictionary<ralveto.ProjectReference, SProjectLastAccess> lastAccessMap = new Dictionary<ralveto.ProjectReference, SProjectLastAccess>();
        /// <summary>
        /// MinValue marks a map that has never been updated.
        /// </summary>
        DateTime lastAccessMap_updateTime = DateTime.MinValue;
    }
}
