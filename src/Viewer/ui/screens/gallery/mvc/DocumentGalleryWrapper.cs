using System;
using ralveto;

namespace ui.screens.gallery.mvc
{
    /// <summary>A project document (a track, a picture) as a gallery element shows it: its uuid, its name (the last part of its path) and its date.</summary>
    public sealed class DocumentGalleryWrapper : IGalleryData
    {
        public DocumentGalleryWrapper(Project.IDocument document)
        {
            Document = document;
        }

        public Project.IDocument Document { get; private set; }

        public string Id { get { return Document != null ? Document.UUID : string.Empty; } }

        public string Title
        {
            get
            {
                var path = Document != null ? Document.path : null;
                return path != null && path.Count > 0 ? path[path.Count - 1] ?? string.Empty : string.Empty;
            }
        }

        public DateTime DateCreated { get { return Document != null ? Document.created : DateTime.MinValue; } }
    }
}
