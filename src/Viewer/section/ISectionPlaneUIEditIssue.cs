/*
 * Plane section UI for issue editing with done, cancel and Show.
 */
using UnityEngine.UI;

namespace section
{
	public interface ISectionPlaneUIEditIssue : IPlaneUISimple
	{
		Button doneIssueEdit { get; }
		Button cancelIssueEdit { get; }
		
		void Show();
	}
}
