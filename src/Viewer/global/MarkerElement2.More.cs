using UnityEngine;

public partial class MarkerElement2
{
    /// <summary>
    /// How a row shows its issue's status (text and colour); made from the status table of
    /// MarkersHelper.
    /// </summary>
    public class Status
    {
        public readonly vim.Marker.StatusEnum status;
        public readonly string text;
        public readonly Color color;

        public Status(vim.Marker.StatusEnum status, string text, Color color)
        {
            this.status = status;
            this.text = text;
            this.color = color;
        }

        public static implicit operator Status(MarkersHelper.Status s)
        {
            return s == null ? null : new Status(s.status, s.text, s.color);
        }
    }
}
