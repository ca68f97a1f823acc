/*
 * Groups detach-operation marker errors into one Error-severity queue message. Its identity comes
 * from the first error, while its creation time follows the most recently added one. Read state is
 * shared with the underlying errors, and dismissal is raised for the queue to handle. The affected
 * issues are looked up by the marker GUIDs of the grouped errors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using aux;

namespace messagesqueue
{
    public class ProcoreDetachErrorAggregate : IMessage
    {
        List<MarkerError> errors;

        public bool IsRead
        {
            get
            {
                // An empty group counts as unread; otherwise every grouped error must be read.
                return errors.Count != 0 && errors.TrueForAll(x => x.readed);
            }
            set
            {
                foreach (MarkerError error in errors)
                {
                    error.readed = value;
                }
            }
        }

        public Severity Severity => Severity.Error;
        public System.Guid Guid { get; private set; }
        public System.DateTime Created { get; private set; }

        public event Action OnDismissCommand;
        public event Action OnErrorAdded;

        public ProcoreDetachErrorAggregate(MarkerError sourceError)
        {
            errors = new List<MarkerError>();
            Guid = sourceError.GUID;

            AddError(sourceError);
        }

        public void AddError(MarkerError error)
        {
            errors.Add(error);
            // Moves the timestamp to the latest error, so the grouped message sorts by its newest
            // entry.
            Created = error.created;

            OnErrorAdded?.Invoke();
        }

        public void TriggerDismissCommand()
        {
            OnDismissCommand?.Invoke();
        }

        public void RemoveErrorsFromQueue()
        {
            foreach (MarkerError error in errors)
            {
                error.Remove();
            }
        }

        /// <summary>
        /// Collects one entry per distinct marker GUID, looking each one up once in the scene's
        /// marker list; e.g. three errors on two markers give two entries.
        /// </summary>
        public List<MarkerComponent> GetAffectedIssues()
        {
            var ids = new Dictionary<Guid, MarkerComponent>();
            foreach (MarkerError error in errors)
            {
                Guid issueGuid = error.operation.in_marker.GUID;

                if (!ids.TryGetValue(issueGuid, out MarkerComponent marker))
                {
                    marker = Singleton<Markers2>.Instance.markers.Find(x => x.data.GUID == issueGuid);
                    ids.Add(issueGuid, marker);
                }
            }

            return new List<MarkerComponent>(ids.Values);
        }

        public List<int> GetAffectedIssueIds()
        {
            // Issue ids in ascending order.
            List<int> issueIds = GetAffectedIssues().ConvertAll(x => x.data.Id);
            issueIds.Sort();

            return issueIds;
        }

        public IMessagePresenter CreateQueueViewPresenter()
        {
            var view = Singleton<MessagesQueueView>.Instance;
            var prefabs = view.prefabs;

            return new ProcoreDetachErrorAggregatePresenter(this, prefabs.procoreAttachStateErrorAggregatePrefab);
        }
    }
}
