/*
 * Holds the image attachments of one marker and the index of the one being viewed, and exposes the
 * count and index as evented properties that the viewer screen observes. Load fills the list from
 * the marker's comments. While subscribed, new comments on the same marker append more images, and
 * deleting that marker sets IsMarkerDeleted, which freezes navigation.
 */
namespace ui.screens.gallery.mvc.attachments.fullview
{
    using aux;
    using System.Collections.Generic;

    public class AttachmentViewContext
    {
        List<AttachmentModel> models;
        bool isSubscribed;

        public AttachmentViewContext()
        {
            this.AttachmentCount = new EventedProperty<int>();
            this.CurrentIndex = new EventedProperty<int>();
            this.models = new List<AttachmentModel>();
        }

        public EventedProperty<int> AttachmentCount { get; private set; }

        public EventedProperty<int> CurrentIndex { get; private set; }

        public bool IsMarkerDeleted { get; private set; }

        public vim.Marker Marker { get; private set; }

        /// <summary>
        /// Null when the index is out of range, including the -1 that Load sets when the requested
        /// attachment is not found.
        /// </summary>
        public AttachmentModel Model
        {
            get
            {
                int index = this.CurrentIndex.Value;
                return index < 0 || index >= this.models.Count ? null : this.models[index];
            }
        }

        public bool TrySwitchToNextAttachment()
        {
            if (this.IsMarkerDeleted)
            {
                return false;
            }

            // Example: with 3 attachments, index 2 fails because 2 >= 2, while index 1 moves to 2.
            if (this.CurrentIndex.Value >= this.AttachmentCount.Value - 1)
            {
                return false;
            }

            this.CurrentIndex.Value += 1;
            return true;
        }

        public bool TrySwitchToPrevAttachment()
        {
            if (this.IsMarkerDeleted)
            {
                return false;
            }

            if (this.CurrentIndex.Value < 1)
            {
                return false;
            }

            this.CurrentIndex.Value -= 1;
            return true;
        }

        /// <summary>
        /// Comments that are not supported images are skipped, so an index refers to a position in
        /// the filtered list. Clear must run first, or the new models are appended to the old ones.
        /// </summary>
        public void Load(vim.Marker marker, string currentAttachmentId)
        {
            this.Marker = marker;
            this.AddAttachmentsFromComments(MarkersHelper.notNullComments(marker));
            this.CurrentIndex.Value = this.models.FindIndex(x => x.Attachment.GUID.ToString() == currentAttachmentId);
        }

        public void SetEventSubscriptionState(bool needSubscribe)
        {
            if (needSubscribe)
            {
                // isSubscribed keeps a second call with true from adding the handlers twice.
                if (!this.isSubscribed)
                {
                    vim.Marker.api.OnMarkerAddedComments += this.HandleCommentsAdded;
                    vim.Marker.api.OnMarkerDeleted += this.HandleMarkerDeleted;
                }
            }
            else
            {
                vim.Marker.api.OnMarkerAddedComments -= this.HandleCommentsAdded;
                vim.Marker.api.OnMarkerDeleted -= this.HandleMarkerDeleted;
            }

            this.isSubscribed = needSubscribe;
        }

        void AddAttachmentsFromComments(List<vim.Marker.Comment> comments)
        {
            foreach (vim.Marker.Comment comment in comments)
            {
                vim.Marker.AttachmentComment attachment = comment as vim.Marker.AttachmentComment;
                if (attachment != null && AttachmentModel.CheckIsImage(attachment))
                {
                    this.models.Add(new AttachmentModel(attachment));
                }
            }

            // Raises the count event, which updates navigation; the current index is not changed.
            this.AttachmentCount.Value = this.models.Count;
        }

        void HandleMarkerDeleted(vim.Marker marker)
        {
            // Only the exact marker instance that was loaded counts; another object with the same
            // data does not.
            if (ReferenceEquals(marker, this.Marker))
            {
                this.IsMarkerDeleted = true;
            }
        }

        void HandleCommentsAdded(vim.Marker marker, List<vim.Marker.Comment> comments)
        {
            if (ReferenceEquals(marker, this.Marker) && comments != null)
            {
                // New images are appended at the end, so the current index keeps pointing at the
                // same attachment.
                this.AddAttachmentsFromComments(comments);
            }
        }

        /// <summary>
        /// Leaves CurrentIndex and AttachmentCount as they are; Load overwrites both.
        /// </summary>
        public void Clear()
        {
            this.models.Clear();
            this.IsMarkerDeleted = false;
            this.Marker = null;
        }
    }
}
