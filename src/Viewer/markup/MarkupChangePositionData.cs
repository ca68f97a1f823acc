namespace markup
{
    /// <summary>
    /// A snapshot of a markup's geometry (points, rect, rotation) that the same markup can restore
    /// through IEditableMarkup.SetPositionFromData.
    /// </summary>
    public interface IPositionData
    {
    }

    /// <summary>
    /// A move or resize step: the geometry saved before it (SavePositionData) and the geometry after.
    /// Undo restores the first, redo the second.
    /// </summary>
    public class MarkupChangePositionData
    {
        public readonly IPositionData oldPosition;
        public readonly IPositionData newPosition;

        public MarkupChangePositionData(IPositionData oldPosition, IPositionData newPosition)
        {
            this.oldPosition = oldPosition;
            this.newPosition = newPosition;
        }

        /// <summary>
        /// False when nothing moved, so no history step is worth saving.
        /// </summary>
        public bool changed
        {
            get { return oldPosition != null && newPosition != null && !oldPosition.Equals(newPosition); }
        }
    }
}
