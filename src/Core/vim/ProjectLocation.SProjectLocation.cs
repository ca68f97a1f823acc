namespace vim
{
    public partial class ProjectLocation
    {
        /// <summary>The location a CAD bridge reads from its host (012, 013 ConvertPositioning).</summary>
        public ProjectLocation(SProjectLocation l) : this(l.EastWest, l.NorthSouth, l.Angle, l.Elevation)
        {
        }
    }
}
