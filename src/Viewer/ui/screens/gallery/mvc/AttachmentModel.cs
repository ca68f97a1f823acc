/*
 * Wraps one attachment comment of a marker and offers two operations on it: exporting it to a
 * user-chosen file and requesting its picture as a texture. Both operations look up the owning
 * marker through AttachmentsStorage, ask the marker API for a local path, and then have
 * ProjectHelper download the image from that path. Export runs as a lazy float sequence that a
 * progress screen enumerates. Asynchronous callbacks move ExportingProgress forward, and the
 * sequence keeps yielding until that value reaches 1.
 */
using System;
using amazon.lib;
using application.logic;
using aux;
using IO = System.IO;
using system;
using UI = UnityEngine;

namespace ui.screens.gallery.mvc
{
    public sealed class AttachmentModel
    {
        public AttachmentModel(vim.Marker.AttachmentComment data)
        {
            this.Attachment = data;
        }

        /// <summary>
        /// True when the attachment's MIME type matches any entry in the supported image file list,
        /// so other files never become models.
        /// </summary>
        public static bool CheckIsImage(vim.Marker.AttachmentComment attachment)
        {
            return SerializedDataHolder.SupportedImageFiles.Exists(sp => MarkersHelper.IsTypeOf(attachment, sp.mimeType));
        }

        public vim.Marker.AttachmentComment Attachment { get; private set; }

        public float ExportingProgress { get; private set; }

        public bool Is360
        {
            get
            {
                return this.Attachment.Is360;
            }
        }

        /// <summary>
        /// Asks the user for a target file and then hands the progress sequence of the path-taking
        /// overload to ProgressScreen; a cancelled dialog does nothing.
        /// </summary>
        public void Export()
        {
            if (LoadedProject.Instance == null) return;

            Action<bool, string> targetFileSelected = (bool approved, string fullPath) =>
            {
                if (!approved)
                {
                    return;
                }

                // Iterator body: nothing runs until ProgressScreen starts enumerating this
                // sequence.
                System.Collections.Generic.IEnumerable<float> progress = this.Export(fullPath);
                ProgressScreen.OperationName = string.Format(UserText.Exporting, this.Attachment.Filename);
                ProgressScreen.Information = string.Empty;
                // On cancel the feature state is reverted through FeaturesController.
                Action cancelCallback = () => { FeaturesController.Instance.RevertState(); };
                Func<MessageBoxWindow.UserDecisionEnum, bool> answer = (MessageBoxWindow.UserDecisionEnum result) => { return false; };

                ProgressScreen.Run(progress, answer, cancelCallback);
            };

            string fileExtension = string.Empty;
            if (!string.IsNullOrEmpty(IO.Path.GetExtension(this.Attachment.Filename)))
            {
                // Drops the leading dot, e.g. "scan.png" gives "png"; a name with no extension
                // leaves the filter empty.
                fileExtension = IO.Path.GetExtension(this.Attachment.Filename).Substring(1);
            }

            // Colons are replaced by dots in the suggested file name only; Attachment.Filename
            // itself is unchanged.
            string filename = this.Attachment.Filename.Replace(':', '.');
            NativeDialogs.ShowSaveFileDialog(targetFileSelected, filename, fileExtension);
        }

        /// <summary>
        /// Progress runs 0, then 0.25 after the checks, then 0.85 once bytes arrive, then 1 when
        /// writing ends. Every early exit either stops the sequence at once or sets 1, so the loop
        /// below ends.
        /// </summary>
        public System.Collections.Generic.IEnumerable<float> Export(string fullPath)
        {
            this.ExportingProgress = 0.0f;

            if (LoadedProject.Instance == null || this.Attachment == null)
            {
                yield break;
            }
            this.ExportingProgress = 0.25f;

            vim.Marker marker = AttachmentsStorage.Instance.GetMarker(this.Attachment);
            if (marker == null || string.IsNullOrEmpty(fullPath))
            {
                this.ExportingProgress = 1.0f;
                yield break;
            }

            Action<ResultInfo, string> answer = (ResultInfo result, string path) =>
            {
                // A failed lookup or an empty path still sets progress to 1, so the waiting loop
                // can finish.
                if (result.res != Result.OK || string.IsNullOrEmpty(path))
                {
                    this.ExportingProgress = 1.0f;
                    return;
                }
                Action<byte[]> callback = (byte[] buffer) => { this.ExportRawData(fullPath, buffer); };
                ProjectHelper.RequestToDownloadImage(path, true, UI.FilterMode.Point, callback);
            };

            vim.Marker.api.RequestAttachment(marker, this.Attachment, false, answer);

            // Yields the current value each step while the callbacks advance ExportingProgress in
            // the background.
            while (this.ExportingProgress < 1.0f)
            {
                yield return this.ExportingProgress;
            }

            yield return 1.0f;
        }

        /// <summary>
        /// Writes the downloaded bytes to the chosen path and reports a null buffer or an exception
        /// to the user.
        /// </summary>
        void ExportRawData(string path, byte[] buffer)
        {
            try
            {
                this.ExportingProgress = 0.85f;

                if (buffer == null || string.IsNullOrEmpty(path))
                {
                    Trace.Confirmation(
                            string.Format(
                                    UserText.CantExportItem,
                                    this.Attachment.Filename),
                            UserText.Continue,
                            UserText.Cancel);
                    return;
                }

                IO.File.WriteAllBytes(path, buffer);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
                Trace.Error(
                        string.Format(
                                UserText.CantExportItem,
                                this.Attachment.Filename));
            }
            finally
            {
                // Runs on success, on early return and on exception alike, so the progress
                // sequence always reaches 1 after this call.
                this.ExportingProgress = 1.0f;
            }
        }

        /// <summary>
        /// Fetches the picture asynchronously: the marker API resolves a path, which is then
        /// downloaded with the given filter mode. For a non-image, no loaded project or no marker,
        /// the method returns without calling answer.
        /// </summary>
        public void RequestImage(bool small, UI.FilterMode filterMode, Action<UI.Texture> answer)
        {
            if (answer == null || !AttachmentModel.CheckIsImage(this.Attachment))
            {
                return;
            }

            ralveto.Project lproj = LoadedProject.Instance;
            if (lproj == null)
            {
                return;
            }

            vim.Marker marker = AttachmentsStorage.Instance.GetMarker(this.Attachment);
            if (marker == null)
            {
                return;
            }

            Action<ResultInfo, string> localResult = (ResultInfo res, string path) =>
            {
                if (!string.IsNullOrEmpty(path))
                {
                    ProjectHelper.RequestToDownloadImage(path, true, filterMode, answer);
                }
                else
                {
                    // An empty path gives the caller a null texture instead of leaving it waiting.
                    answer(null);
                }
            };

            vim.Marker.api.RequestAttachment(marker, this.Attachment, small, localResult);
        }
    }
}
