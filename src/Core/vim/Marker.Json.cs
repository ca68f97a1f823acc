namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// LitJson writes a marker's Guids (GUID, comments' ids) as their text: by reflection it would
        /// walk the Guid's own members without end. The CAD bridges hand markers to their add-ons as JSON.
        /// </summary>
        static SMarker()
        {
            LitJson.JsonMapper.RegisterExporter<System.Guid>((g, w) => w.Write(g.ToString()));
        }
    }
}
