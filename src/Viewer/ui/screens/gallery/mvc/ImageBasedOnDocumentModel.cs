using System;
using System.Collections.Generic;
using aux;
using ralveto;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    /// <summary>
    /// A gallery element made from a project document with a preview picture (a video track, an image):
    /// while it is on screen it borrows a tile from the scroll view, shows its title and asks for its
    /// preview (RequestPreview). Export asks where to and writes the document there (Export(path)),
    /// reporting ExportingProgress.
    /// </summary>
    public abstract class ImageBasedOnDocumentModel : GalleryElementModel
    {
        private readonly GalleryScrollView controller;
        private readonly GalleryElementView viewPrefab;
        private IGalleryData descriptor;
        private float exportingProgress;
        private int previewRequest;

        protected ImageBasedOnDocumentModel(DocumentGalleryWrapper data, GalleryScrollView controller, GalleryElementView viewPrefab)
        {
            this.controller = controller;
            this.viewPrefab = viewPrefab;
            OnDataChanged += (model, changes) => OnDataWasChangedHandler(changes);
            Descriptor = data;
        }

        public virtual IGalleryData Descriptor
        {
            get { return descriptor; }
            set
            {
                if (descriptor == value)
                    return;
                descriptor = value;
                FierOnDataChanged(ChangesEnum.Data);
            }
        }

        /// <summary>The document behind the element (null when the descriptor is not a document).</summary>
        public Project.IDocument Document
        {
            get
            {
                var wrapper = descriptor as DocumentGalleryWrapper;
                return wrapper != null ? wrapper.Document : null;
            }
        }

        public string Id { get { return descriptor != null ? descriptor.Id : string.Empty; } }

        public string Title { get { return descriptor != null ? descriptor.Title ?? string.Empty : string.Empty; } }

        public GalleryElementView View { get; private set; }

        /// <summary>How far the running export is (0..1); a change redraws the tile.</summary>
        public float ExportingProgress
        {
            get { return exportingProgress; }
            protected set
            {
                if (Mathf.Approximately(exportingProgress, value))
                    return;
                exportingProgress = value;
                FierOnDataChanged(ChangesEnum.VisualState);
            }
        }

        public abstract void Export();

        public abstract IEnumerable<float> Export(string fullPath);

        protected abstract void RequestPreview(Action<Texture> answer);

        /// <summary>Shows the element at (x, y) of the gallery, taking a tile when it has none.</summary>
        public virtual void Repaint(float x, float y)
        {
            if (View == null)
            {
                if (controller == null)
                    return;
                View = controller.TakeView(viewPrefab);
                if (View == null)
                    return;
                ShowData();
            }
            View.SetPosition(x, y);
        }

        /// <summary>Gives the tile back (the element left the visible part of the gallery).</summary>
        public void Release()
        {
            previewRequest++;
            if (View != null && controller != null)
                controller.GiveBack(View);
            View = null;
        }

        public virtual void OnDataWasChangedHandler(ChangesEnum changes)
        {
            if (View == null)
                return;
            if (changes.Has(ChangesEnum.Data))
                ShowData();
            if (changes.Has(ChangesEnum.Selection))
                View.Selected = Selected;
        }

        private void ShowData()
        {
            View.Title = Title;
            View.Selected = Selected;
            var imageView = View as ImageElementView;
            if (imageView == null)
                return;
            int id = ++previewRequest;
            RequestPreview(texture =>
            {
                if (id == previewRequest && View == imageView)
                    imageView.Preview = texture;
            });
        }
    }
}
