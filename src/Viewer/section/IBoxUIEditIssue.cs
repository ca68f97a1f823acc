/*
 * Box section UI for issue editing, adding done and cancel buttons and a clash-aware Show.
 */
using UnityEngine;
using UnityEngine.UI;

namespace section
{
	public interface IBoxUIEditIssue : IBoxUISimple
	{
		Button doneIssueEdit { get; }
		Button cancelIssueEdit { get; }
		
		void Show(bool isClash);
	}
}
