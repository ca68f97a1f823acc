/*
 * Plain queue message built from a severity, a source and a format string with arguments. It keeps
 * the format and arguments as given. At construction it gets a fresh GUID and the current local
 * time, and it starts unread. Dismissing only raises OnDismissCommand; the queue that created it
 * does the removal.
 */
using System;
using aux;

namespace messagesqueue
{
    public class SimpleMessage : IMessage
    {
        public Severity Severity { get; private set; }

        public Guid Guid { get; private set; }

        public DateTime Created { get; private set; }

        public bool IsRead { get; set; }
        public string Source { get; private set; }
        public string MessageFormat { get; private set; }
        /// <summary>
        /// Stored as given alongside MessageFormat; nothing here formats them.
        /// </summary>
        public object[] FormatArgs { get; private set; }

        public event Action OnDismissCommand;

        public SimpleMessage(Severity severity, string source, string messageFormat, params object[] formatArgs)
        {
            Source = source;
            MessageFormat = messageFormat;
            FormatArgs = formatArgs;
            Severity = severity;
            Guid = Guid.NewGuid();
            Created = DateTime.Now;
        }

        public void TriggerDismissCommand()
        {
            OnDismissCommand?.Invoke();
        }

        public IMessagePresenter CreateQueueViewPresenter()
        {
            var view = Singleton<MessagesQueueView>.Instance;
            var prefabs = view.prefabs;

            return new SimpleMessagePresenter(this, prefabs.simpleMessagePrefab);
        }
    }
}
