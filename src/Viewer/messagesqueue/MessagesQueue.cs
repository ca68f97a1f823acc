/*
 * Keeps the list of queue messages and the highest severity among unread ones, and raises events
 * when messages are added or removed. On each loaded-project change it either clears the list or
 * replays the existing marker errors and subscribes for new ones. Incoming marker errors are
 * sorted three ways. Attach-operation errors are dropped, detach-operation errors are merged into
 * one aggregate message, and the rest become individual marker error messages. Each message's
 * dismiss handler is wired here; it removes the message and recomputes the severity when needed.
 */
using System;
using System.Collections.Generic;
using vim;
using static ralveto.Project;
using Project = ralveto.Project;
using aux;

namespace messagesqueue
{
    public class MessagesQueue 
    {
        public static MessagesQueue Instance { get { return aux.LSingleton<MessagesQueue>.Instance; } }
        /// <summary>
        /// Single aggregate for detach-operation errors; null until the first such error arrives,
        /// and null again after it is dismissed.
        /// </summary>
        private ProcoreDetachErrorAggregate procoreDetachErrors;

        public event Action<IMessage> OnMessageAdded;
        public event Action<IMessage> OnMessageRemoved;
        /// <summary>
        /// Raised for every detach-operation error, including ones merged into an existing
        /// aggregate.
        /// </summary>
        public event Action<MarkerError> OnProcoreErrorAdded;

        public EventedPropertyGet<Severity> HighestUnreadSeverity { get { return highestUnreadSeverity; } }

        private EventedProperty<Severity> highestUnreadSeverity = new EventedProperty<Severity>();

        List<IMessage> messages = new List<IMessage>();

        public MessagesQueue()
        {
            LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
        }

        public IEnumerable<IMessage> GetMessagesForDisplay()
        {
            // Sorts the stored list in place, newest first, and returns that same list.
            messages.Sort((x, y) => y.Created.CompareTo(x.Created));
            return messages;
        }

        public void MarkAllMessagesAsRead()
        {
            foreach (var msg in messages)
            {
                msg.IsRead = true;
            }
            
            // Every message is now read, so no unread severity remains.
            highestUnreadSeverity.Value = Severity.NONE;
        }

        public void AddSimpleMessage(Severity severity, string source, string messageFormat, params object[] formatArgs)
        {
            var m = CreateSimpleMesage(severity, source, messageFormat, formatArgs);
            AddMessage(m);
        }

        private SimpleMessage CreateSimpleMesage(Severity severity, string source, string messageFormat, params object[] formatArgs)
        {
            SimpleMessage message = new SimpleMessage(severity, source, messageFormat, formatArgs);
            message.OnDismissCommand += () => RemoveMessage(message);
            return message;
        }

        /// <summary>
        /// Attach errors are checked first. Both checks need an error-code operation with the
        /// linked-field bit set, and they differ only in whether the operation's marker already
        /// holds the linked record.
        /// </summary>
        private void HandleMarkerErrorAdded(MarkerError rawData)
        {
            if (IsProcoreAttachOperationError(rawData))
            {
                return;
            }

            if (IsProcoreDetachOperationError(rawData))
            {
                AddProcoreDetachError(rawData);
                return;
            }

            AddMarkerError(rawData);
        }

        private void AddMarkerError(MarkerError rawData)
        {
            MarkerErrorMessage markerMessage = CreateMarkerErrorMessage(rawData);

            // A full rescan is used instead of a comparison because the new message's read flag
            // comes from the stored error.
            UpdateHighestUnreadSeverity();

            OnMessageAdded?.Invoke(markerMessage);
        }

        private MarkerErrorMessage CreateMarkerErrorMessage(MarkerError rawData)
        {
            MarkerErrorMessage message = new MarkerErrorMessage(rawData);
            messages.Add(message);
            message.OnDismissCommand += () => HandleMarkerErrorDismiss(message);

            return message;
        }

        public void AddSyncMessage(SyncMessage message)
        {
            if (message == null)
                return;

            // The sync command both removes the message and closes the queue view.
            message.OnDismissCommand += () => RemoveMessage(message);
            message.OnSyncCommand += () =>
            {
                RemoveMessage(message);
                Singleton<MessagesQueueView>.Instance.Close();
            };

            AddMessage(message);
        }

        public void AddMessage(IMessage message)
        {
            if (message == null)
                return;

            messages.Add(message);

            Severity msgSeverity = message.Severity;
            // The value only ever goes up here, e.g. a current Warning plus a new Info stays
            // Warning; the message's read flag is not consulted.
            if (highestUnreadSeverity.Value < msgSeverity)
            {
                highestUnreadSeverity.Value = msgSeverity;
            }
            OnMessageAdded?.Invoke(message);
        }

        /// <summary>
        /// The message leaves the queue first, then Remove is called on the underlying error.
        /// </summary>
        private void HandleMarkerErrorDismiss(MarkerErrorMessage message)
        {
            RemoveMessage(message);
            message.Data.Remove();
        }

        /// <summary>
        /// The first detach error creates the aggregate and announces it once; later ones only add
        /// to it, so listeners see one message for all of them. The aggregate is announced through
        /// OnMessageAdded but is not stored in the messages list.
        /// </summary>
        private void AddProcoreDetachError(MarkerError rawData)
        {
            if (procoreDetachErrors == null)
            {
                procoreDetachErrors = new ProcoreDetachErrorAggregate(rawData);
                procoreDetachErrors.OnDismissCommand += HandleProcoreDetachErrorDismiss;

                OnMessageAdded?.Invoke(procoreDetachErrors);
            }
            else
            {
                procoreDetachErrors.AddError(rawData);
            }

            UpdateHighestUnreadSeverity();
            OnProcoreErrorAdded?.Invoke(rawData);
        }

        

        /// <summary>
        /// Removes the aggregate, removes every error it holds, and clears the field so the next
        /// detach error starts a new aggregate.
        /// </summary>
        private void HandleProcoreDetachErrorDismiss()
        {
            RemoveMessage(procoreDetachErrors);
            procoreDetachErrors.RemoveErrorsFromQueue();
            procoreDetachErrors = null;
        }

        private bool IsProcoreAttachOperationError(MarkerError rawData)
        {
            return IsProcoreOperationError(rawData) && rawData.operation.in_marker.procore == null;
        }

        private bool IsProcoreDetachOperationError(MarkerError rawData)
        {
            return IsProcoreOperationError(rawData) && rawData.operation.in_marker.procore != null;
        }

        /// <summary>
        /// False when there is no operation, its code is not error, or it has no marker. Otherwise
        /// it is true only if the uploading-fields mask includes the linked-field bit.
        /// </summary>
        private bool IsProcoreOperationError(MarkerError rawData)
        {
            SMarkerOperation operation = rawData.operation;
            if (operation == null || operation.code != SMarkerOperation.Code.error || operation.in_marker == null)
            {
                return false;
            }

            return (operation.uploading_fields & SMarker.FieldMask.CorrespondingProcore) != 0;
        }

        private void HandleLoadedProjectChanged(Project from, Project to)
        {
            if (to == null)
            {
                Unload();
            }
            else
            {
                Load();
            }
        }

        /// <summary>
        /// Existing errors are replayed before subscribing, so each one goes through the same
        /// sorting as later arrivals.
        /// </summary>
        private void Load()
        {
            List<vim.MarkerError> errors = Marker.api.Errors;
            foreach (vim.MarkerError error in errors)
            {
                HandleMarkerErrorAdded(error);
            }
            UpdateHighestUnreadSeverity();
            Marker.api.OnMarkersAddedError += HandleMarkerErrorAdded;
        }

        /// <summary>
        /// Empties the list and stops listening for marker errors.
        /// </summary>
        private void Unload()
        {
            messages.Clear();
            Marker.api.OnMarkersAddedError -= HandleMarkerErrorAdded;
        }

        /// <summary>
        /// The rescan is skipped when the removed message's severity is not the current highest,
        /// e.g. removing an Info while the highest is Error leaves Error in place.
        /// </summary>
        private void RemoveMessage(IMessage message)
        {
            messages.Remove(message);

            Severity currentHighest = highestUnreadSeverity.Value;

            if (message.Severity == currentHighest)
            {
                UpdateHighestUnreadSeverity();
            }
            OnMessageRemoved?.Invoke(message);
        }

        /// <summary>
        /// Takes the largest severity among unread messages, or NONE if there are none, and stops
        /// scanning once an unread Error is reached.
        /// </summary>
        private void UpdateHighestUnreadSeverity()
        {
            Severity newHighestSeverity = Severity.NONE;

            foreach (IMessage msg in messages)
            {
                if (!msg.IsRead)
                {
                    if (newHighestSeverity < msg.Severity)
                    {
                        newHighestSeverity = msg.Severity;
                    }
                    if (newHighestSeverity == Severity.Error)
                    {
                        break;
                    }
                }
            }
            highestUnreadSeverity.Value = newHighestSeverity;
        }
    }
}
