/*
 * Holds the cache-management settings as observable properties and keeps them in step with the
 * settings stored through WorkingFolderDB. Apply copies a stored LoadFullCahceAndGCSettings into
 * the properties, and GetDbSetting builds one back from them. Every property change runs
 * FireOnChaned, which writes the whole settings object and then raises OnChanged for the view. The
 * constructor loads before it subscribes, so the initial load neither writes back nor notifies.
 */
using System;
using aux;
using IssueFilterEnum = vim.LoadFullCahceAndGCSettings.ZENROVEX.IssueFilterEnum;
using RemoveBySyncOpenDateEnum = vim.LoadFullCahceAndGCSettings.ZENROVEX.RemoveBySyncOpenDateEnum;
using vim;
using ralveto;

namespace ui.screens
{
    sealed internal class CacheManagmentModel
    {
        public event Action OnChanged;
        /// <summary>
        /// Writing happens before notifying, so listeners see a change that has already been sent
        /// to storage. A failed write is only logged, and OnChanged is raised regardless.
        /// </summary>
        void FireOnChaned()
        {
            WriteSettings();
            if (OnChanged != null)
                OnChanged();
        }

        /// <summary>
        /// Every initializer here is replaced by Apply when the constructor reads the stored
        /// settings.
        /// </summary>
        public EventedProperty<bool> DoesNeedOffloadContentsOfClosedIissuesFromLocalCache = 
            new EventedProperty<bool>(true);
        public EventedProperty<bool> DoesNeedDownloadContentsOfClosedIssuesForField = 
            new EventedProperty<bool>(false);

        public EventedProperty<IssueFilterEnum> ZENROVEXIssueFilter = 
            new EventedProperty<IssueFilterEnum>(IssueFilterEnum.OnlyCurrentIssue);
        /// <summary>
        /// Megabytes; stored as IssueMaxFileSizeMB.
        /// </summary>
        public EventedProperty<int> AttachedDocumentsSize = 
            new EventedProperty<int>(20);

        public EventedProperty<bool> DoesNeedOffloadDocumentsThatAreGreaterThan = 
            new EventedProperty<bool>(true);            
        /// <summary>
        /// Megabytes; stored as MaxFileSizeMB.
        /// </summary>
        public EventedProperty<int> FileSize = 
            new EventedProperty<int>(100);

        public EventedProperty<bool> DoesNeedKeepProjectTemporaryCacheSizeUnder = 
            new EventedProperty<bool>(true);
        /// <summary>
        /// Megabytes; stored as MaxTempSizeMB.
        /// </summary>
        public EventedProperty<int> CacheSize = 
            new EventedProperty<int>(500);

        public EventedProperty<bool> DoesNeedOffloadDocumentsByDate = 
            new EventedProperty<bool>(false);
        public EventedProperty<RemoveBySyncOpenDateEnum> RemoveByDate = 
            new EventedProperty<RemoveBySyncOpenDateEnum>(RemoveBySyncOpenDateEnum.NextSync);
        /// <summary>
        /// Number of days; stored as RemoveBySyncOpenDateDays.
        /// </summary>
        public EventedProperty<int> Date = 
            new EventedProperty<int>(14);

        public CacheManagmentModel()
        {
            // Runs before any OnChanged handler below is attached, so setting all eleven
            // properties here triggers no write.
            this.ReadSettings();

            this.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.OnChanged += (bool value ) => {
                FireOnChaned ();
            };
            this.DoesNeedDownloadContentsOfClosedIssuesForField.OnChanged += (bool value ) => {
                FireOnChaned ();
            };

            this.ZENROVEXIssueFilter.OnChanged += (IssueFilterEnum value ) => {
                FireOnChaned ();
            };
            this.AttachedDocumentsSize.OnChanged += (int value) => {
                FireOnChaned();
            };

            this.DoesNeedOffloadDocumentsThatAreGreaterThan.OnChanged += (bool value ) => {
                FireOnChaned ();
            };
            this.FileSize.OnChanged += (int value) => {
                FireOnChaned();
            };

            this.DoesNeedKeepProjectTemporaryCacheSizeUnder.OnChanged += (bool value ) => {
                FireOnChaned ();
            };
            this.CacheSize.OnChanged += (int value) => {
                FireOnChaned();
            };

            this.DoesNeedOffloadDocumentsByDate.OnChanged += (bool value ) => {
                FireOnChaned ();
            };
            this.RemoveByDate.OnChanged += (RemoveBySyncOpenDateEnum value) => {
                FireOnChaned();
            };
            this.Date.OnChanged += (int value) => {
                FireOnChaned();
            };
        }

        /// <summary>
        /// After construction the handlers are attached, so each property whose OnChanged fires
        /// during Apply causes a full write and a notification.
        /// </summary>
        public void ReadSettings()
        {
            LoadFullCahceAndGCSettings dbSettings = WorkingFolderDB.ReadLoadFullCahceAndGCSettings();
            Apply( dbSettings );
        }

        /// <summary>
        /// Enums are stored as ints and converted back by EnumUtil.FromInt, which is given
        /// OnlyCurrentIssue or NextSync. Properties are assigned one at a time, so after
        /// construction a write caused by an early assignment still carries the old values of the
        /// properties assigned later.
        /// </summary>
        void Apply( LoadFullCahceAndGCSettings dbSettings )
        {
            DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value = dbSettings.UnloadClosedIssuesContent;
            DoesNeedDownloadContentsOfClosedIssuesForField.Value = dbSettings.LoadClosedIssuesContent;

            ZENROVEXIssueFilter.Value = EnumUtil.FromInt( dbSettings.zenrovex.IssueFilter, IssueFilterEnum.OnlyCurrentIssue);
            AttachedDocumentsSize.Value = dbSettings.zenrovex.IssueMaxFileSizeMB;

            DoesNeedOffloadDocumentsThatAreGreaterThan.Value = dbSettings.zenrovex.EnableMaxFileSize;
            FileSize.Value = dbSettings.zenrovex.MaxFileSizeMB;

            DoesNeedKeepProjectTemporaryCacheSizeUnder.Value = dbSettings.zenrovex.EnableMaxTempSize;
            CacheSize.Value = dbSettings.zenrovex.MaxTempSizeMB;

            DoesNeedOffloadDocumentsByDate.Value = dbSettings.zenrovex.EnableRemoveBySyncOpenDate;
            RemoveByDate.Value = EnumUtil.FromInt(dbSettings.zenrovex.RemoveBySyncOpenDate, RemoveBySyncOpenDateEnum.NextSync);

            Date.Value = dbSettings.zenrovex.RemoveBySyncOpenDateDays;
        }

        /// <summary>
        /// Starting from SetDefaults means that any field not assigned below is written with the
        /// value SetDefaults gives it, not the previously stored one.
        /// </summary>
        LoadFullCahceAndGCSettings GetDbSetting()
        {
            var settings = new LoadFullCahceAndGCSettings();
            settings.SetDefaults();

            settings.UnloadClosedIssuesContent = DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value;
            settings.LoadClosedIssuesContent = DoesNeedDownloadContentsOfClosedIssuesForField.Value;

            settings.zenrovex.IssueFilter = (int) ZENROVEXIssueFilter.Value;
            settings.zenrovex.IssueMaxFileSizeMB = AttachedDocumentsSize.Value;

            settings.zenrovex.EnableMaxFileSize = DoesNeedOffloadDocumentsThatAreGreaterThan.Value;
            settings.zenrovex.MaxFileSizeMB = FileSize.Value;

            settings.zenrovex.EnableMaxTempSize = DoesNeedKeepProjectTemporaryCacheSizeUnder.Value;
            settings.zenrovex.MaxTempSizeMB = CacheSize.Value;

            settings.zenrovex.EnableRemoveBySyncOpenDate = DoesNeedOffloadDocumentsByDate.Value;
            settings.zenrovex.RemoveBySyncOpenDate = (int) RemoveByDate.Value;
            settings.zenrovex.RemoveBySyncOpenDateDays = Date.Value;

            return settings;
        }

        void WriteSettings()
        {
            // On failure the reason is taken from the result and logged through a localized format
            // string. Nothing is retried, and the in-memory values stay as they are.
            amazon.lib.ResultInfo result = WorkingFolderDB.WriteLoadFullCahceAndGCSettings(GetDbSetting());
            if( result.IsOk == false )
            {
                string reason = SkipContextBase.GetReason( result, string.Empty);
                Trace.Error(string.Format(UserText.GetLocalizedString("Failed to write settings: {0}"), reason));
            }
        }

        public void Reset()
        {
            // SetDefaults runs on the freshly read object, so every field it sets is replaced
            // before Apply. The explicit FireOnChaned afterwards guarantees one more write and
            // notification, whatever the property events did during Apply.
            LoadFullCahceAndGCSettings dbSettings = WorkingFolderDB.ReadLoadFullCahceAndGCSettings();
            dbSettings.SetDefaults();
            Apply( dbSettings );
            FireOnChaned();
        }
    }
}
