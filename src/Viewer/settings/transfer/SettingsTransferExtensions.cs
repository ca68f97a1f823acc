using System;
using amazon.lib;

namespace settings.transfer
{
    /// <summary>
    /// Maps each option type to its right in a transfer rights answer.
    /// </summary>
    public static class SettingsTransferExtensions
    {
        /// <summary>The reader of the option's right; null for a type without one.</summary>
        public static Func<TransferSettings.Responce, TransferSettings.Responce.Right> GetRightAccessor(OptionType type)
        {
            switch (type)
            {
                case OptionType.Tags: return x => x.tags;
                case OptionType.ClashSyncSettings: return x => x.clashSyncSettings;
                case OptionType.SharedIssueFilters: return x => x.sharedIssueFilters;
                case OptionType.StampTemplates: return x => x.stampTemplates;
                case OptionType.Reports: return x => x.reports;
                case OptionType.Dashboards: return x => x.dashboards;
                case OptionType.UsersAndPermissions: return x => x.usersAndPermissions;
                default: return null;
            }
        }

        public static TransferSettings.Responce.Right GetRights(this TransferSettings.Responce responce, OptionType type)
        {
            var accessor = GetRightAccessor(type);
            return accessor != null ? accessor(responce) : TransferSettings.Responce.Right.NONE;
        }
    }
}
