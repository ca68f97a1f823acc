/*
 * Contracts for integration screen content that gives a title format and visibility, plus a
 * variant that raises OnHideNeeded.
 */
using System;

namespace integration
{
	public interface IIntegrationScreenContent
	{
		string GetTitleFormat();
		void SetVisible(bool visible);
	}

	public interface ISelfHidingIntegrationScreenContent : IIntegrationScreenContent
	{
		event Action OnHideNeeded;
	}
}
