/*
 * Creation sub-mode contract with events for inspector close, inspector delete and a created MP.
 */
using System;

namespace markup.create
{
	public interface ICreatingSubMode<MP> : IMarkupCreationSubMode
	{
		event Action OnInspectorClose;
		event Action OnInspectorDelete;
		event Action<MP> OnCreated;
	}
}
