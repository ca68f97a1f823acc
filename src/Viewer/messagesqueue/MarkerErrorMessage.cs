/*
 * Wraps one marker error as an Error-severity queue message. Identity, creation time and read
 * state all come from the underlying error, so marking the message read writes straight into that
 * error. Its row presenter uses the marker-error prefab held by the queue view singleton.
 */
using System;
using UnityEngine;
using vim;
using aux;

namespace messagesqueue
{
    public class MarkerErrorMessage : IMessage
    {
        public event Action OnDismissCommand;

        public Severity Severity => Severity.Error;
        public Guid Guid => Data.GUID;
        public DateTime Created => Data.created;
        public MarkerError Data { get; private set; }

        public bool IsRead
        {
            get => Data.readed;
            set => Data.readed = value;
        }

        public MarkerErrorMessage(MarkerError data)
        {
            Data = data;
        }

        /// <summary>
        /// Only raises the event; the queue's handler removes both the message and the error.
        /// </summary>
        public void TriggerDismissCommand()
        {
            OnDismissCommand?.Invoke();
        }

        public IMessagePresenter CreateQueueViewPresenter()
        {
            var view = Singleton<MessagesQueueView>.Instance;
            var prefabs = view.prefabs;

            return new MarkerErrorMessagePresenter(this, prefabs.markerErrorMessagePrefab);
        }
    }
}
