/*
 * A section mode's lifecycle, visibility flags, clipping-change handling and cut clearing.
 */
namespace section 
{
	public interface IMode
	{
		bool IsVisible {get;}
		bool AllowsSheetApartFromPlaneCut { get; }
		bool IsClearSectionVisible { get; }
		
		void Activate();
		void Close();
		void HandleClippingModeChanged();
		void ClearCut();
	}
}
