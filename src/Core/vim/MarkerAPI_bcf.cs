/*
 * Converts a marker's camera, lines, selected elements and section planes into an exchange-format
 * viewpoint, and loads exchange files back in as markers. The export builds each coordinate by
 * swizzling marker axes (x, y, z) into (-x, -z, y). When version is 0 it also runs the point
 * through convertToWorld, and it passes lengths through Foot2M. The import wraps bcf_import
 * between the project's Begin/End scene-prop calls, so the lookup is ended even when the import
 * throws. It reads the shared project field for this.
 */
namespace vim
{
    using A = amazon.lib;
    using System.Collections.Generic;
    using System.IO;
    using bcf;


    public partial class MarkerAPI
    {

        /// <summary>
        /// Builds the viewpoint in a fixed order: camera, lines, components, clipping planes. A
        /// null or empty list leaves that part unset, except the selection, which still gets an
        /// empty array; a null camera leaves both camera slots unset.
        /// </summary>
        bcf.VisualizationInfo bcf_exportViewpoint(ralveto.Project.ViewerSceneProps viewerSceneProps, int version, string guid, SMarker.CameraTransform camera, List<SMarker.Line> lines, List<SMarker.Selection> selections, List<SMarker.Plane> sectioncuts)
        {
            var vpi = new bcf.VisualizationInfo();
            vpi.Guid = guid;


            if (camera != null)
            {
                if (camera.type == SMarker.CameraTransform.CameraType.Perspective)
                {
                    vpi.PerspectiveCamera = new PerspectiveCamera();
                    // Swizzle example: a marker position of (1, 2, 3) becomes (-1, -3, 2). The
                    // direction vectors use the same swizzle without any length conversion.
                    var campos = new Vector3d(-camera.position_bind.x, -camera.position_bind.z, camera.position_bind.y);
                    var camfwd = new Vector3(-camera.forward_bind.x, -camera.forward_bind.z, camera.forward_bind.y);
                    var camup = new Vector3(-camera.up_bind.x, -camera.up_bind.z, camera.up_bind.y);
                    if (version == 0)
                        convertToWorld(ref campos, ref camfwd, ref camup, fromWorld: false); // back out the local <--> world translation+rotation (it's additive back+forth, no need to incl origin)
                    {
                        var persp = vpi.PerspectiveCamera;
                        persp.CameraViewPoint = new bcf.Point() { X = Foot2M(campos.x), Y = Foot2M(campos.y), Z = Foot2M(campos.z) };
                        persp.CameraDirection = new bcf.Direction() { X = camfwd.x, Y = camfwd.y, Z = camfwd.z }.Normalise(); // BIM Vision front-end has normalisation checkers, stay safely within bounds.
                        persp.CameraUpVector = new bcf.Direction() { X = camup.x, Y = camup.y, Z = camup.z }.Normalise(); // BIM Vision front-end has normalisation checkers, stay safely within bounds.
                        // The field of view is copied unchanged; only positions and scales go
                        // through Foot2M.
                        persp.FieldOfView = camera.fov;
                    }
                }
                else
                {
                    vpi.OrthogonalCamera = new OrthogonalCamera();
                    // Same swizzle as the perspective branch; only the last field differs.
                    var campos = new Vector3d(-camera.position_bind.x, -camera.position_bind.z, camera.position_bind.y);
                    var camfwd = new Vector3(-camera.forward_bind.x, -camera.forward_bind.z, camera.forward_bind.y);
                    var camup = new Vector3(-camera.up_bind.x, -camera.up_bind.z, camera.up_bind.y);
                    if (version == 0)
                        convertToWorld(ref campos, ref camfwd, ref camup, fromWorld: false); // back out the local <--> world translation+rotation (it's additive back+forth, no need to incl origin)
                    {
                        var ortho = vpi.OrthogonalCamera;
                        ortho.CameraViewPoint = new bcf.Point() { X = Foot2M(campos.x), Y = Foot2M(campos.y), Z = Foot2M(campos.z) };
                        ortho.CameraDirection = new bcf.Direction() { X = camfwd.x, Y = camfwd.y, Z = camfwd.z }.Normalise(); // BIM Vision front-end has normalisation checkers, stay safely within bounds.
                        ortho.CameraUpVector = new bcf.Direction() { X = camup.x, Y = camup.y, Z = camup.z }.Normalise(); // BIM Vision front-end has normalisation checkers, stay safely within bounds.
                        // The orthographic scale is a length, so unlike the field of view it is
                        // converted with Foot2M.
                        ortho.ViewToWorldScale = Foot2M(camera.viewToWorldScale);
                    }
                }
            }


            // The output array has exactly one entry per input line, in the same order.
            if (lines != null && lines.Count > 0)
            {
                vpi.Lines = new bcf.Line[lines.Count];
                for (int i = 0; i < lines.Count; i++)
                {
                    // left <--> right handed coord systems
                    var start = new Vector3d(-lines[i].start.x, -lines[i].start.z, lines[i].start.y);
                    var end = new Vector3d(-lines[i].end.x, -lines[i].end.z, lines[i].end.y);
                    if (version == 0)
                    {
                        // Points have no orientation, so placeholder forward and up vectors fill
                        // convertToWorld's ref parameters.
                        var linefwd = new Vector3(0, 0, 1);
                        var lineup = new Vector3(0, 0, 1);
                        convertToWorld(ref start, ref linefwd, ref lineup, fromWorld: false);
                        // The placeholders are reset because they are passed by ref, so the first
                        // call may have changed them before the end point is converted.
                        linefwd = new Vector3(0, 0, 1);
                        lineup = new Vector3(0, 0, 1);
                        convertToWorld(ref end, ref linefwd, ref lineup, fromWorld: false);
                    }
                    vpi.Lines[i] = new bcf.Line()
                    {
                        StartPoint = new bcf.Point { X = Foot2M(start.x), Y = Foot2M(start.y), Z = Foot2M(start.z) },
                        EndPoint = new bcf.Point { X = Foot2M(end.x), Y = Foot2M(end.y), Z = Foot2M(end.z) }
                    };
                }
            }

            vpi.Components = new bcf.Components();
            vpi.Components.ViewSetupHints = new ViewSetupHints() { SpacesVisible = true, SpacesVisibleSpecified = true, SpaceBoundariesVisible = false, SpaceBoundariesVisibleSpecified = true, OpeningsVisible = false, OpeningsVisibleSpecified = true };
            // A selection yields a component only if it has an IFC GUID, a tool id, or both. For
            // example, three selections where one has neither give a two-element Selection array.
            if (selections != null && selections.Count > 0)
            {
                List<Component> selected_components = new List<Component>();
                for (int i = 0; i < selections.Count; i++)
                {
                    var tool_id = selections[i].authoring_tool_id;
                    var ifc_guid = System.Guid.Empty;
                    // Without scene props, the IFC GUID stays Guid.Empty, so only the authoring
                    // tool id can identify the component.
                    if (viewerSceneProps != null) // could be, if required
                        ifc_guid = viewerSceneProps.GetIfcGuid(selections[i].unique_evvirel_id, tool_id);
                    if (ifc_guid != System.Guid.Empty || !string.IsNullOrEmpty(tool_id))
                    {
                        var rc = new Component();
                        if (ifc_guid != System.Guid.Empty)
                            rc.IfcGuid = vim.Ifc.IfcGuid.ToIfcGuid(ifc_guid);
                        if (!string.IsNullOrEmpty(tool_id))
                            rc.AuthoringToolId = tool_id;
                        selected_components.Add(rc);
                    }
                }
                vpi.Components.Selection = selected_components.ToArray();
            }
            else
            {
                vpi.Components.Selection = new Component[0]; // BIM Vision needs to explicitly clear the selection style, so the selection is set to an empty array
            }
            // Every component stays visible by default, with no exceptions and no coloring. This
            // gives the viewpoint a neutral display state.
            vpi.Components.Visibility = new ComponentVisibility() { DefaultVisibility = true, DefaultVisibilitySpecified = true, Exceptions = new Component[0] };
            vpi.Components.Coloring = new ComponentColoringColor[0];


            if (sectioncuts != null && sectioncuts.Count > 0)
            {
                vpi.ClippingPlanes = new ClippingPlane[sectioncuts.Count];
                for (int secI = 0; secI < sectioncuts.Count; secI++)
                {
                    // Each plane is negated first and then swizzled, so the exported normal works
                    // out to (n.x, n.z, -n.y). For a normal of (0, 1, 0) and a distance of 5, the
                    // normal becomes (0, 0, -1) and the origin (0, 0, -5).
                    var sectionCut = sectioncuts[secI];

                    // left <--> right handed coord systems + Z-up <--> Y-up swizzle. Plus, BIM Vision seems to use the inverse direction of the Evvirel Shapemaker Section Cut. So, we flip all the math.
                    var RevizSectionCutNormal = new SMarker.Plane() { normal_bind = new Vector3() { x = -sectionCut.normal_bind.x, y = -sectionCut.normal_bind.y, z = -sectionCut.normal_bind.z }, dist_bind = -sectionCut.dist_bind };

                    // The origin built next is the swizzle of the negated plane's normal times its
                    // negated distance, so it is that plane's normal scaled by the original
                    // distance.
                    var normal = new Vector3() { x = -RevizSectionCutNormal.normal_bind.x, y = -RevizSectionCutNormal.normal_bind.z, z = RevizSectionCutNormal.normal_bind.y }.Normalise();

                    // left <--> right handed coord systems
                    var origin = new Vector3d(
                        x: -(RevizSectionCutNormal.normal_bind.x * -RevizSectionCutNormal.dist_bind),
                        y: -(RevizSectionCutNormal.normal_bind.z * -RevizSectionCutNormal.dist_bind),
                        z: RevizSectionCutNormal.normal_bind.y * -RevizSectionCutNormal.dist_bind
                        );
                    // The up vector is only a filler for convertToWorld's third ref parameter; the
                    // clipping plane uses just the normal and the origin.
                    var up = normal;
                    if (version == 0)
                        convertToWorld(ref origin, ref normal, ref up, fromWorld: false);

                    // The direction is normalised again after any world conversion, while the
                    // location gets the same Foot2M treatment as camera positions.
                    vpi.ClippingPlanes[secI] = new ClippingPlane() { Direction = new bcf.Direction() { X = normal.x, Y = normal.y, Z = normal.z }.Normalise(), Location = new bcf.Point() { X = Foot2M(origin.x), Y = Foot2M(origin.y), Z = Foot2M(origin.z) } };
                }
            }

            return vpi;
        }
        public ImportStats ImportFromBCF( string file_name, FindTarget findTarget=null )
        {
            A.Log.Write( "ImportFromBCF {0}", file_name );
            var bcfFile = new bcf.BCFFile();
            // The whole file is loaded before any project state is touched, so a load failure
            // leaves scene props unopened.
            bcfFile.Load( file_name );
            var stats = new ImportStats();
            ralveto.Project.ViewerSceneProps viewerSceneProps = null;
            var prj = project;
            try
            {
                // The project may be missing or disposed. In that case the import runs with null
                // scene props, which turns off IFC GUID lookup.
                if( prj != null && !prj.IsDisposed )
                    viewerSceneProps = project.Prj4_ViewerScenePropsBeginFindByIfcGuid();
                // Only the file name without its directory is passed on.
                stats = bcf_import( viewerSceneProps, Path.GetFileName( file_name ), bcfFile, findTarget, true );
            }
            finally
            {
                // The disposed state is checked again because the project may be disposed during
                // the import. End is called only if the project is still live.
                if( prj != null && !prj.IsDisposed )
                    project.Prj4_ViewerScenePropsEndIfcGuid( viewerSceneProps );
            }
            A.Log.Write( "ImportFromBCF {0}: created {1}, updated {2}, rejected {3}", file_name, stats.Created, stats.Updated, stats.Rejected );
            return stats;
        }

        List<string> bcf_tags( string file_name, bcf.Topic topic )
        {
            var tags = new List<string>();
            // Tags are ordered as the fixed "BCF" tag, then the file name, then the topic's labels
            // in their own order. Duplicates are kept.
            tags.Add( "BCF" );
            tags.Add( file_name );
            // A topic with null Labels still gets the two leading tags.
            if( topic.Labels != null )
                foreach( var l in topic.Labels )
                    tags.Add( l );
            return tags;
        }
    }
}
