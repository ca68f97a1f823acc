/*
 * Info-level queue message that offers a sync action as well as dismissal. Each instance gets a
 * fresh GUID and the current local time and starts unread. The queue subscribes to both events, so
 * either one removes the message.
 */
using System;
using aux;

namespace messagesqueue
{
    public class SyncMessage : IMessage
    {
        public bool IsRead { get; set; }
        public Severity Severity => Severity.Info;
        public Guid Guid { get; private set; }
        public DateTime Created { get; private set; }

        public event Action OnDismissCommand;
        public event Action OnSyncCommand;

        public SyncMessage()
        {
            Guid = Guid.NewGuid();
            Created = DateTime.Now;
        }

        /// <summary>
        /// Raises the sync action; with the queue's handler this removes the message and closes the
        /// queue view.
        /// </summary>
        public void FireOnSyncCommand()
        {
            OnSyncCommand?.Invoke();
        }

        public void TriggerDismissCommand()
        {
            OnDismissCommand?.Invoke();
        }

        public IMessagePresenter CreateQueueViewPresenter()
        {
            var view = Singleton<MessagesQueueView>.Instance;
            var prefabs = view.prefabs;

            return new SyncMessagePresenter(this, prefabs.syncMessageViewPrefab);
        }
    }
}
