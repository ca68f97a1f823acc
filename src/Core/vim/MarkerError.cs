/*
 * Wraps a stored notification as a marker error, parsing its uuid and operation. While the owning
 * project is not disposed, read-state changes and deletion are passed on to it.
 */
using System;

namespace vim {
    public class MarkerError {

        private Boolean _readed;

        public long id { get; private set; }
        public DateTime created { get; private set; }
        public Guid GUID { get; private set; }
        public SMarkerOperation operation { get; private set; }

        public Boolean readed {
            get {
                return _readed;
            }
            // Only a real change reaches the project, so setting the same value twice makes no
            // call.
            set {
                if (_readed != value) {
                    _readed = value;
                    if ((project != null) && !project.IsDisposed) {
                        project.NotificationSetReaded(id, _readed);
                    }
                }
            }
        }

        private ralveto.Project project;

        public void Remove() {
            if ((project != null) && !project.IsDisposed) {
                project.NotificationDelete(id);
            }
        }

        public MarkerError(ralveto.Project project, ralveto.db.Notification note, SMarkerOperation operation = null) {
            this.project = project;
            // id is set before readed because the readed setter passes id to the project.
            this.id = note.id;
            this.created = new DateTime(note.created.Ticks, DateTimeKind.Utc);
            this.readed = note.readed;
            // If the uuid or body cannot be parsed, the error is logged and whatever was not yet
            // set stays at its default. The object is still built.
            try {
                this.GUID = new Guid(note.uuid);
                if (operation != null) this.operation = operation;
                else this.operation = SMarkerOperation.Deserialize(note.body);
            } catch (Exception e) {
                amazon.lib.Log.Write(e.ToString());
            }
        }
    }
}
