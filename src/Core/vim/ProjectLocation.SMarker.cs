/*
 * Converts a marker plane between world and local coordinates through the double-precision Plane3d
 * overload, writing the narrowed results back into p, which is returned.
 */
namespace vim
{
    public partial class ProjectLocation
    {
        /// <summary>The float plane and, when it has them, its bind values are converted.</summary>
        public SMarker.Plane PlaneConvert(SMarker.Plane p, bool fromWorld)
        {
            Plane3d t = PlaneConvert(new Plane3d { normal = p.normal.ToVector3d(), dist = p.dist }, fromWorld);
            p.normal = t.normal.ToVector3();
            p.dist = (float)t.dist;
            // The bind plane goes through the same conversion only when exist_bind is set;
            // otherwise its values stay as they were.
            if (p.exist_bind)
            {
                Plane3d b = PlaneConvert(new Plane3d { normal = p.normal_bind.ToVector3d(), dist = p.dist_bind }, fromWorld);
                p.normal_bind = b.normal.ToVector3();
                p.dist_bind = b.dist;
            }
            return p;
        }
    }
}
