/*
 * Filtered, sorted scroll list of the source files associated with importers. Refresh reconciles
 * the item list with the model's sources by id: it adds new items, releases vanished ones,
 * re-sorts only when needed and marks the list builder dirty. A search request narrows the shown
 * items by title or importer name. Item actions reach listeners through events only when the host
 * database is not locked.
 */
using System;
using System.Linq;
using UnityEngine;
using ImportAndSync;
using System.Collections.Generic;

namespace ui5
{
   
   public sealed class ImporterAssociatedFileFilteredScrollViewController : FilteredScroll<ImporterAssociatedFileController, ImporterAssociatedFileModel, ImporterAssociatedFileView>
   {
      /// <summary>
      /// Orders items by path, with importer id as the tie-break. Paths that are equal ignoring
      /// case, such as 'a.fbx' and 'A.FBX', are ordered by importer id; other paths are ordered by
      /// string CompareTo.
      /// </summary>
      private class ImporterAssociatedFileModelComparer: IComparer<ImporterAssociatedFileModel>
      {
         public int Compare(ImporterAssociatedFileModel left, ImporterAssociatedFileModel right)
         {
            return Compare(left.RawData, right.RawData);
         }

         public int Compare(IImporterSourceModel left, IImporterSourceModel right)
         {
            if (!left.Path.Equals(right.Path, StringComparison.OrdinalIgnoreCase))
            {
               return left.Path.CompareTo(right.Path);
            }
            Int32 leftId = (Int32)left.ImporterId;
            Int32 rightId = (Int32)right.ImporterId;
            return leftId.CompareTo(rightId);
         }
      }

      private static readonly ImporterAssociatedFileModelComparer comparer = new ImporterAssociatedFileModelComparer();

      private class ImporterAssociatedFileSearchRequest : SearchRequest5<ImporterAssociatedFileModel>
      {
         public ImporterAssociatedFileSearchRequest(SimpleFilterViewImpl5 view, Int32 orderId = 0)
            : base(view, orderId)
         { }

         public override bool MatchFilter(ImporterAssociatedFileModel item)
         {
            // An inactive search shows every item; an active one hides items with no title.
            if (!IsActive)
            {
               return true;
            }
            System.String title = item.Title;
            if (System.String.IsNullOrEmpty(title))
            {
               return false;
            }
            // Case-insensitive substring match on the title first, then on the importer name,
            // where a missing name counts as an empty string.
            System.String match = StringRequest.ToLowerInvariant();
            if (title.ToLowerInvariant().Contains(match))
            {
               return true;
            }
            return (string.IsNullOrEmpty(item.ImporterName) ? string.Empty : item.ImporterName).ToLowerInvariant().Contains(match);
         }
      }

      #region SerializeField
      [SerializeField] private UnityEngine.UI.ScrollRect scrollView;
      [SerializeField] private ImporterAssociatedFileView itemPrefab;
      #endregion

      #region Events
      public event Action<IImporterSourceModel> OnChangeImporterSettings;
      private void FierOnChangeImporterSettings(IImporterSourceModel data)
      {
         // A locked host database turns the action into a warning and raises no event; the same
         // check guards removal below.
         if (DorviLin.ViewerMaster.instance.IsLockHostDB)
         {
            aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
            return;
         }
         if (this.OnChangeImporterSettings != null)
         {
            this.OnChangeImporterSettings(data);
         }
      }

      public event Action<IImporterSourceModel> OnRemoveAssociation;
      private void FierOnRemoveAssociation(IImporterSourceModel data)
      {
         if (DorviLin.ViewerMaster.instance.IsLockHostDB)
         {
            aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
            return;
         }

         if (this.OnRemoveAssociation != null)
         {
            this.OnRemoveAssociation(data);
         }
      }
      #endregion

      #region MonoBehavior

      private void Awake()
      {
         InitializeComponents();
      }

      #endregion

      #region FilteredScrollViewController
      private void InitializeComponents()
      {
         // Runs from both Awake and Init; the guard makes the first call create the list builder
         // and stops a second component from being added.
         if (listBuilder != null)
         {
            return;
         }
         listBuilder = gameObject.AddComponent<ImporterAssociatedFileController>();
         listBuilder.Init(scrollView, itemPrefab);
      }

      public override void Init()
      {
         InitializeComponents();
         ConnectRequest(new ImporterAssociatedFileSearchRequest(filterInput));
         base.Init();
      }
      #endregion

      #region Access
      public bool Remove(String modelId)
      {
         // Looks the item up by FileName, not by Id. Returns false when no match exists or the
         // removal fails; on success the item is released, the list re-sorted and the view marked
         // dirty.
         ImporterAssociatedFileModel model = items.Find(item => item.FileName == modelId);
         if (model == null)
         {
            return false;
         }
         Debug.Log("Remove associated model: " + modelId);
         if (!items.Remove(model))
         {
            Debug.LogErrorFormat("Can't remove model: {0} (file - {1}) from associated files...", model.Title, model.FileName);
            return false;
         }
         model.Release();
         items.Sort(comparer);
         listBuilder.SetDirty();
         return true;
      }

      public void Refresh(IList<IImporterSourceModel> sources)
      {
         // Mark and sweep: every item starts as expired, matched sources unmark their item, and
         // whatever stays marked is removed below.
         items.ForEach(item => item.Expired = true);
         
         Boolean needResort = false;
         foreach (IImporterSourceModel descriptor in sources)
         {
            // Ids are matched ignoring case, so 'Scene1' and 'scene1' count as the same source.
            Int32 index = items.FindIndex(item => item.Id.Equals(descriptor.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
               items[index].Expired = false;
            }
            else
            {
               ImporterAssociatedFileModel model = new ImporterAssociatedFileModel(descriptor) { Expired = false };
               // The new item's actions forward its source data to the lock-checked event raisers.
               model.OnChangeImporterSettings += () => FierOnChangeImporterSettings(model.RawData);
               model.OnRemoveAssociation += () => FierOnRemoveAssociation(model.RawData);
               items.Add(model);
               needResort = true;
            }
         }
         Boolean needApply = false;
         // The loop runs backwards so RemoveAt doesn't shift items that have not been checked yet.
         for (int indexOfItem = items.Count - 1; indexOfItem >= 0; indexOfItem--)
         {
            ImporterAssociatedFileModel item = items[indexOfItem];
            if (item.Expired)
            {
               needApply = true;
               item.Release();
               items.RemoveAt(indexOfItem);
            }
         }
         // Example: items A and B, sources B and C. A is released and removed, B is kept, C is
         // added, and the list is re-sorted; because C was added and A removed, the builder is
         // marked dirty.
         if (needResort)
         {
            items.Sort(comparer);
         }
         if (needApply || needResort)
         {
            listBuilder.SetDirty();
         }
      }
      #endregion
   }
}
