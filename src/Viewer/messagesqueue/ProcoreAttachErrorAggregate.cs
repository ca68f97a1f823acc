/*
 * Groups the marker errors of one attach or detach operation into a single error message for the
 * messages queue. The constructor takes the message's Guid and Operation from the first error.
 * Later errors come in through AddError, which raises OnErrorAdded so a presenter can redraw. The
 * queries read the result codes of the grouped errors to find a failure reason and map the errors
 * to the affected issues. The dismiss and relogin triggers only raise events for their
 * subscribers.
 */
using amazon.lib;
using aux;
using System;
using System.Collections.Generic;
namespace messagesqueue {
    public class ProcoreAttachErrorAggregate : IMessage {
        /// <summary>
        /// The list must exist before AddError runs below.
        /// </summary>
        public ProcoreAttachErrorAggregate(vim.MarkerError sourceError, ProcoreIssueAttachHelper.Operation operation) {
            this.errors = new List<vim.MarkerError>();
			Guid = sourceError.GUID;
			Operation = operation;
			AddError(sourceError);
		}

        public Severity Severity {
            get {
                return Severity.Error;
            }
        }
        public Guid Guid { get; private set; }
		public ProcoreIssueAttachHelper.Operation Operation { get; private set; }
        public DateTime Created { get; private set; }

        /// <summary>
        /// Reads as true only when at least one error is held and every error is marked read.
        /// Setting it marks all errors alike.
        /// </summary>
        public bool IsRead {
            get {
                return errors.Count > 0 && errors.TrueForAll(x => x.readed);
            }
            set {
                foreach(vim.MarkerError e in errors) {
                    e.readed = value;
                }
            }
        }

        public void AddError(vim.MarkerError error) {
            errors.Add(error);
            // Created follows the most recently added error.
            Created = error.created;
            if(OnErrorAdded != null) {
                OnErrorAdded.Invoke();
            }
        }

        public void TriggerDismissCommand() {
            if(OnDismissCommand != null) {
                OnDismissCommand();
            }
        }

        public void TriggerReloginCommand() {
            if(OnReloginCommand != null) {
                OnReloginCommand();
            }
        }

        public void RemoveErrorsFromQueue() {
            foreach(vim.MarkerError e in errors) {
                e.Remove();
            }
        }

        public bool IsFailedDueToLackOfPermission() {
            return errors.Exists(x => x.operation != null && x.operation.ResInfo.res == ResultInfo.Code.PROCORE_NO_PERMISSION);
        }

        public bool IsFailedDueToIncorrectLoginState() {
            return errors.Exists(x => x.operation != null && (x.operation.ResInfo.res == ResultInfo.Code.PROCORE_UNAUTHORREACHED || x.operation.ResInfo.res == ResultInfo.Code.AUTHREQUIRED));
        }

        /// <summary>
        /// Lists each issue once. Errors are keyed by their operation's marker GUID, and the marker
        /// lookup runs only for the first error with a given GUID. List.Find yields null when no
        /// marker matches.
        /// </summary>
        public List<MarkerComponent> GetAffectedIssues() {
            Dictionary<Guid, MarkerComponent> issueById = new Dictionary<Guid, MarkerComponent>();
            foreach(vim.MarkerError error in errors) {
                Guid issueGuid = error.operation.in_marker.GUID;
                MarkerComponent issue;
                if (!issueById.TryGetValue(issueGuid, out issue)) {
                    issue = Singleton<Markers2>.Instance.markers.Find(x => x.data.GUID == issueGuid);
                    issueById.Add(issueGuid, issue);
                }
            }
            return new List<MarkerComponent>(issueById.Values);
        }

        /// <summary>
        /// Returns the issues' Ids in ascending order; for example, errors for issues 7, 3 and 7
        /// give [3, 7].
        /// </summary>
        public List<int> GetAffectedIssueIds() {
            List<int> issueIds = GetAffectedIssues().ConvertAll(x => x.data.Id);
            issueIds.Sort();
            return issueIds;
        }

        public IMessagePresenter CreateQueueViewPresenter() {
            MessagePresenterPrefabs prefabs = Singleton<MessagesQueueView>.Instance.prefabs;
            return new ProcoreAttachErrorAggregatePresenter(this, prefabs.procoreAttachStateErrorAggregatePrefab);
        }

        public event Action OnReloginCommand;
        public event Action OnDismissCommand;
        public event Action OnErrorAdded;

        private List<vim.MarkerError> errors;
    }
}
