/*
 * Wraps one importer source record for display in a list row, reading Id, file name, title and
 * importer name live from RawData. RefreshView pushes these into the attached view and hands the
 * view this model's event handlers.
 */
using System;
using ImportAndSync;
using UnityEngine;

namespace ui5
{
    public sealed class ImporterAssociatedFileModel : 
        ViewModelBase<ImporterAssociatedFileView>
    {
        public bool Expired { get; set; }

        public IImporterSourceModel RawData { get; private set; }

        public string Id { get { return RawData.Id; } }
        public string FileName { get { return RawData.Path; } }
        public string Title { get { return RawData.Name; } }

        public string ImporterName { get { return RawData.ImporterId.ToString(); } }
        #region Events

        public event Action OnChangeImporterSettings;
        public event Action OnRemoveAssociation;

        #endregion
        public ImporterAssociatedFileModel(IImporterSourceModel rawData)
        {
            RawData = rawData;
        }

        protected override void RefreshView()
        {
            if (View == null)
            {
                return;
            }

            // Clearing first keeps repeated refreshes from leaving the same handlers attached
            // twice.
            View.ResetEvents();
            
            // Adds the model's delegate as it stands now. Handlers subscribed to the model after
            // this refresh reach the view only on the next RefreshView, and a null delegate adds
            // nothing.
            View.OnChangeImporterSettings += OnChangeImporterSettings;
            View.OnRemoveAssociation += OnRemoveAssociation;

            View.Repaint(Title, ImporterName);
            View.Repaint(RawData.IsEditable, RawData.IsRemoveable);
        }
    }
}
