/*
 * Gallery model for a video track. It reads the track duration when its descriptor is set and
 * shows it through VideoTrackElementView. Action opens the track in the full view screen, and
 * Export saves the track as a movie. Export asks for a path with a native save dialog, then runs
 * the progress-yielding Export(fullPath) on ProgressScreen. That overload builds a tracking model,
 * queues it with the VideoTrackExporter singleton, and yields ExportingProgress until it reaches
 * 1, wiring the exporter's events for that time.
 */
namespace ui.screens.gallery.mvc
{
    using System;
    using System.Collections.Generic;
    using application.logic;
    using aux;
    using vi;
    using ralveto;

    /// <summary>
    /// Video track element model in gallery collection.
    /// </summary>
    public sealed class VideoTrackElementModel : ImageBasedOnDocumentModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoTrackElementModel"/> class.
        /// </summary>
        public VideoTrackElementModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab) 
            : base(data, _controller, _viewPrefab)
        {
        }

        public override IGalleryData Descriptor
        {
            get
            {
                return base.Descriptor;
            }
            // Assigning the same descriptor again is skipped; otherwise Duration is reread from
            // the track body.
            set
            {
                if (base.Descriptor == value)
                {
                    return;
                }

                base.Descriptor = value;

                Duration = (this.Document as ralveto.Project.Track).body.DurationMS;
            }
        }

        int _duration;
        /// <summary>
        /// Track duration in milliseconds.
        /// </summary>
        public int Duration
        {
            get
            {
                return _duration;
            }
            // Raises a VisualState change only when the value really changes, which makes
            // OnDataWasChangedHandler refresh the duration label.
            set
            {
                if (_duration == value)
                {
                    return;
                }

                _duration = value;
                FierOnDataChanged(GalleryElementModel.ChangesEnum.VisualState);
            }
        }

        public override void Action()
        {
            VideoTrackFullViewScreen.Instance.VisualizedModelId = Id;
        }

        public override void Export()
        {
            // Without a loaded project or a descriptor, no dialog is shown.
            var project = LoadedProject.Instance;
            if (project == null || Descriptor == null)
            {
                return;
            }
            // A declined dialog does nothing. On approval the export enumerator is handed to
            // ProgressScreen: stopping it stops the exporter, and finishing reverts the feature
            // state.
            Action<bool, string> OnApprove = delegate(bool approved, string fullPath)
            { 
				if (!approved) 
				{ 
					return; 
				}   
		        System.Collections.Generic.IEnumerable<float> operationPack = Export(fullPath);
	            ProgressScreen.OperationName = string.Empty;
	            ProgressScreen.Information = string.Empty;
	            Action OnFinishProc = delegate
		        {
		                FeaturesController.Instance.RevertState();
	            };
	            Func<MessageBoxWindow.UserDecisionEnum, bool> OnStopProc = delegate(MessageBoxWindow.UserDecisionEnum result)
				{
					VideoTrackExporter.Instance.StopExport();
		            return false;
	            };

	            ProgressScreen.Run(operationPack, OnStopProc, OnFinishProc, true);
            };

            string fileExtensionList = string.Empty;
            // Label and pattern pairs for the save dialog, with "mov" as the default extension.
            fileExtensionList = "MOV|*.mov|AVI|*.avi||";
            // Colons in the title become dots in the suggested name: "Scene 1:2" becomes "Scene
            // 1.2".
            string newName = Title.Replace(':', '.');
            NativeDialogs.ShowSaveVideoDialog(OnApprove, newName, fileExtensionList, "mov");
        }


        /// <summary>
        /// As an iterator, nothing here runs until ProgressScreen starts enumerating it.
        /// </summary>
        public override IEnumerable<float> Export(string fullPath)
        {
            this.ExportingProgress = 0;
            //get active project
            var project = LoadedProject.Instance;
            if (project == null) 
            { 
                yield break; 
            }

            //get movie name
            string movieName = Title;
            if (string.IsNullOrEmpty(movieName)) 
            { 
                UnityEngine.Debug.LogWarning("Tried to export videotrack with empty Title!"); 
                yield return 1;
            }

            //get movie filename
            if (!fullPath.EndsWith("avi") && !fullPath.EndsWith("mov"))
            {
                fullPath = string.Format("{0}.avi", fullPath);
            }

            ProgressScreen.OperationName = string.Format(UserText.Exporting, Title);
            {
                TrackingModel model = null;
                try
                {
                    model = new TrackingModelImplementation(Document as ralveto.Project.Track);
                    model.SetFrames(Document as ralveto.Project.Track);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
                // If the model could not be built, the error is logged, progress reports 1 and
                // nothing is queued.
                if (model == null) { yield return 1; yield break; }

                // Handlers are attached before the movie is queued, so events raised while queuing
                // still reach this model.
                VideoTrackExporter.Instance.OnStartExportMovie += this.ExportStarted;
                VideoTrackExporter.Instance.OnEndExportMovie += this.ExportFinished;
                VideoTrackExporter.Instance.OnExportProgressChange += this.ExportProgressChanged;

                VideoTrackExporter.Instance.AddMovie2Export(fullPath, model);
            }

            // Polls once per step; ends only when ExportFinished or a progress event brings
            // ExportingProgress to 1.
            while (this.ExportingProgress < 1)
            {
                yield return this.ExportingProgress;
            }


            VideoTrackExporter.Instance.OnStartExportMovie -= this.ExportStarted;
            VideoTrackExporter.Instance.OnEndExportMovie -= this.ExportFinished;
            VideoTrackExporter.Instance.OnExportProgressChange -= this.ExportProgressChanged;

            yield return 1;
        }

        private void ExportProgressChanged(TrackingModel model, float progress)
        {
            // Progress for other movies is ignored by matching the model's Name against this
            // model's Title.
            if (model == null || model.Name != this.Title)
            {
                return;
            }
            ExportingProgress = progress;
        }

        private void ExportStarted()
        {
            this.ExportingProgress = 0;
        }



        private void ExportFinished(bool hasErrors, int exportCount, int errorCount)
        {
            // Completion sets progress to 1 whether or not errors occurred, which ends the polling
            // loop in Export.
            this.ExportingProgress = 1;
        }


        protected override void RequestPreview(Action<UnityEngine.Texture> answer)
        {
            RequestImage(true, answer);
        }

        public void RequestImage(bool small, Action<UnityEngine.Texture> answer)
        {
            // If answer is null or no project is loaded, answer is never called.
            if (answer == null)
            {
                return;
            }
            var project = LoadedProject.Instance;
            if (project == null)
            {
                return;
            }

            ProjectHelper.CreateImage(Document.Body, small, answer);
        }

        public override void Repaint(float x, float y)
        {
            base.Repaint(x, y);

            VideoTrackElementView imgElementView = this.View as VideoTrackElementView;
            if (imgElementView == null)
            {
                return;
            }

            // The duration label is refreshed on every repaint as well as on VisualState changes.
            imgElementView.Refresh(Duration);
        }

        public override void OnDataWasChangedHandler(ChangesEnum changes)
        {
            base.OnDataWasChangedHandler(changes);

            VideoTrackElementView imgElementView = this.View as VideoTrackElementView;
            if (imgElementView == null)
            {
                return;
            }

            if (changes.Has(ChangesEnum.VisualState))
            {
                imgElementView.Refresh(Duration);
            }
        }
    }
}
