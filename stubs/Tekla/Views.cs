// Stand-in for Tekla Structures' model views (Tekla.Structures.Model.UI): views with their camera, clip
// planes, work area and visibility settings, and which are shown. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model.UI
{
    using Tekla.Structures.Model;

    public class ViewVisibilitySettings
    {
        public bool PartsVisible { get; set; } = true;
        public bool BoltsVisible { get; set; } = true;
        public bool RebarsVisible { get; set; } = true;
        public bool ReferenceObjectsVisible { get; set; } = true;
    }

    public class ClipPlane
    {
        public View View { get; set; }
        public Point Location { get; set; } = new Point();
        public Vector UpVector { get; set; } = new Vector(0, 0, 1);
        /// <summary>Adds the clip plane to its view.</summary>
        public bool Insert() { View.clipPlanes.Add(this); return true; }
    }

    public class ClipPlaneCollection : IEnumerable
    {
        readonly List<ClipPlane> planes;
        internal ClipPlaneCollection(List<ClipPlane> planes) { this.planes = planes.ToList(); }
        public int Count => planes.Count;
        public IEnumerator GetEnumerator() => planes.GetEnumerator();
    }

    public class View
    {
        public enum DisplayOrientationType { PlaneView = 0, PerspectiveView = 1 }
        internal readonly List<ClipPlane> clipPlanes = new List<ClipPlane>();
        internal bool visible;
        internal Point cameraLocation = new Point(-10000, -10000, 10000);
        internal Vector cameraDirection = new Vector(1, 1, -1).GetNormal();
        internal Vector cameraUp = new Vector(0, 0, 1);
        internal double zoomFactor = 1;

        public Identifier Identifier { get; } = new Identifier();
        public string Name { get; set; }
        public DisplayOrientationType DisplayType { get; set; } = DisplayOrientationType.PerspectiveView;
        public ViewVisibilitySettings VisibilitySettings { get; set; } = new ViewVisibilitySettings();
        public AABB WorkArea { get; set; } = new AABB(new Point(-10000, -10000, -10000), new Point(10000, 10000, 10000));

        public bool IsVisible() => visible;
        public bool IsPerspectiveViewProjection() => DisplayType == DisplayOrientationType.PerspectiveView;
        public ClipPlaneCollection GetClipPlanes() => new ClipPlaneCollection(clipPlanes);

        /// <summary>Adds the view to the model's views (hidden until shown).</summary>
        public bool Insert() { Open.Views.Add(this); return true; }
    }

    public class ModelViewEnumerator : IEnumerator
    {
        readonly List<View> views;
        int index = -1;
        internal ModelViewEnumerator(IEnumerable<View> views) { this.views = views.ToList(); }
        public View Current => index >= 0 && index < views.Count ? views[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < views.Count;
        public void Reset() { index = -1; }
        public int Count => views.Count;
    }

    public static class ViewHandler
    {
        public static ModelViewEnumerator GetAllViews() => new ModelViewEnumerator(Open.Views);
        public static ModelViewEnumerator GetVisibleViews() => new ModelViewEnumerator(Open.Views.Where(v => v.visible));
        /// <summary>
        /// Showing or hiding only sets the flag that IsVisible and GetVisibleViews read. Unlike
        /// Tekla, no view window opens or closes, and both calls always return true.
        /// </summary>
        public static bool ShowView(View view) { view.visible = true; return true; }
        public static bool HideView(View view) { view.visible = false; return true; }
    }

    /// <summary>A view's camera: Select reads it from the view, Modify sets it.</summary>
    public class ViewCamera
    {
        public View View { get; set; }
        public Point Location { get; set; }
        public Vector DirectionVector { get; set; }
        public Vector UpVector { get; set; }
        public double ZoomFactor { get; set; }

        public bool Select()
        {
            if (View == null) return false;
            Location = new Point(View.cameraLocation);
            DirectionVector = new Vector(View.cameraDirection);
            UpVector = new Vector(View.cameraUp);
            ZoomFactor = View.zoomFactor;
            return true;
        }

        public bool Modify()
        {
            if (View == null) return false;
            View.cameraLocation = new Point(Location);
            View.cameraDirection = DirectionVector.GetNormal();
            View.cameraUp = UpVector.GetNormal();
            View.zoomFactor = ZoomFactor;
            return true;
        }
    }
}
