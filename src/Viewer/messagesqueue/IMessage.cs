/*
 * Queued message: read flag, severity, Guid, creation time, dismiss trigger and presenter factory.
 */
using System;

namespace messagesqueue {
	public interface IMessage {
		bool IsRead { get; set; }
		Severity Severity { get; }
		Guid Guid { get; }
		DateTime Created { get; }
		void TriggerDismissCommand();
		IMessagePresenter CreateQueueViewPresenter();
	}
}
