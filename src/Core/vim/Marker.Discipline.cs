using System;

namespace vim
{
    public partial class Marker
    {
        /// <summary>Disciplines as flags, the same bits as SViewPoint.ViewDiscipline (the viewer filters issues by them).</summary>
        [Flags]
        public enum DisciplineEnum
        {
            None = SViewPoint.ViewDiscipline.None,
            Architectural = SViewPoint.ViewDiscipline.Architectural,
            Structural = SViewPoint.ViewDiscipline.Structural,
            Mechanical = SViewPoint.ViewDiscipline.Mechanical,
            Electrical = SViewPoint.ViewDiscipline.Electrical,
            Plumbing = SViewPoint.ViewDiscipline.Plumbing,
        }
    }
}
