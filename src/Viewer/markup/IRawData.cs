/*
 * Raw markup data that builds drawable or editable markups, lists markups for an issue save, and
 * checks for a 2D pin.
 */
using vim;

namespace markup
{
    public interface IRawData
    {
        IDrawbleMarkup GetDrawbleMarkup();

        IEditableMarkup GetEditableMarkup(IUIData viewData);

        System.Collections.Generic.IEnumerable<Marker.Markup> GetVimMarkupDataForIssueSave();

        aux.MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin();
    }
}
