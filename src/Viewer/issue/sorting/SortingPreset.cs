/*
 * Holds one sort configuration: a primary and a secondary option, each with a type and a
 * direction, plus whether unread markers go first. A preset can be built from a stored vim preset,
 * from two option providers such as pickers, or by reading Unity PlayerPrefs, and SaveSorting
 * writes it back there. Stored keys join a caller prefix, a slot suffix and a field suffix.
 * SortingTypeExtensions supplies the default direction for each sort type.
 */
using aux;
using System;
using UnityEngine;
using vim;

namespace issue.sorting
{
    public class SortingPreset {
        /// <summary>
        /// Status ascending, then newest created first, with unread first. This is one shared
        /// instance, and its public fields can be changed.
        /// </summary>
        public static readonly SortingPreset DEFAULT = new SortingPreset
        {
            primary = new SortingOption { type = SortingType.Status, isAscending = true },
            secondary = new SortingOption { type = SortingType.CreationDate, isAscending = false },
            unreadFirst = true
        };

        public struct SortingOption {
            public SortingType type;
            public bool isAscending;
        }

        public SortingOption primary;
        public SortingOption secondary;
        public bool unreadFirst;

        /// <summary>
        /// With prefix "list" the keys are list1type, list1order, list2type, list2order and list3;
        /// the unread flag uses the slot key alone.
        /// </summary>
        private const string PRIMARY_KEY = "1";
        private const string SECONDARY_KEY = "2";
        private const string UNREADSTATE_KEY = "3";
        private const string TYPE_KEY = "type";
        private const string ASCENDING_KEY = "order";

        public SortingPreset() { }

        public SortingPreset(MarkerFilterPreset.SortingPreset vimPreset)
        {
            // Stored ints convert through EnumUtil.FromInt, with LastUpdateDate as the fallback
            // argument.
            primary = new SortingOption { isAscending = vimPreset.Primary.IsAscending, type = EnumUtil.FromInt(vimPreset.Primary.Type, SortingType.LastUpdateDate) };
            secondary = new SortingOption { isAscending = vimPreset.Secondary.IsAscending, type = EnumUtil.FromInt(vimPreset.Secondary.Type, SortingType.LastUpdateDate) };
            unreadFirst = vimPreset.UnreadFirst;
        }

        public SortingPreset(ISortingOptionsProvider primaryProvider, ISortingOptionsProvider secondaryProvider, bool unreadFirst)
        {
            primary = new SortingOption { isAscending = primaryProvider.GetAscending(), type = primaryProvider.GetSortingType() };
            secondary = new SortingOption { isAscending = secondaryProvider.GetAscending(), type = secondaryProvider.GetSortingType() };
            this.unreadFirst = unreadFirst;
        }

        /// <summary>
        /// Compares field by field; a null other throws NullReferenceException.
        /// </summary>
        public bool IsSame(SortingPreset other)
        {
            return this.primary.type == other.primary.type
                && this.primary.isAscending == other.primary.isAscending
                && this.secondary.type == other.secondary.type
                && this.secondary.isAscending == other.secondary.isAscending
                && other.unreadFirst == this.unreadFirst;
        }
        
        /// <summary>
        /// Only SetInt is called and there is no PlayerPrefs.Save here, so Unity writes to disk on
        /// its own schedule, such as on quit.
        /// </summary>
        public static void SaveSorting(string keyPrefix, SortingPreset preset)
        {
            SaveOption(keyPrefix + PRIMARY_KEY, preset.primary);
            SaveOption(keyPrefix + SECONDARY_KEY, preset.secondary);
            SaveUnreadFirstState(keyPrefix + UNREADSTATE_KEY, preset.unreadFirst);
        }

        public static SortingPreset LoadSorting(string keyPrefix, SortingType defaultPrimaryType, bool defaultPrimaryAscending, SortingType defaultSecondaryType, bool defaultSecondaryAscending, bool defaultUnreadFirstState)
        {
            var primary = LoadOption(keyPrefix + PRIMARY_KEY, defaultPrimaryType, defaultPrimaryAscending);
            var secondary = LoadOption(keyPrefix + SECONDARY_KEY, defaultSecondaryType, defaultSecondaryAscending);
            var unread = LoadUnreadState(keyPrefix + UNREADSTATE_KEY, defaultUnreadFirstState);
            return new SortingPreset { primary = primary, secondary = secondary, unreadFirst = unread };
        }

        private static void SaveOption(string keyPrefix, SortingOption option)
        {
            PlayerPrefs.SetInt(keyPrefix + TYPE_KEY, (int)option.type);
            PlayerPrefs.SetInt(keyPrefix + ASCENDING_KEY, option.isAscending ? 1 : 0);
        }

        private static void SaveUnreadFirstState(string keyPrefix, bool value)
        {
            PlayerPrefs.SetInt(keyPrefix, value ? 1 : 0);
        }

        private static SortingOption LoadOption(string keyPrefix, SortingType defaultType, bool defaultAscending)
        {
            // Each GetInt default applies only when the key is absent; the given default type is
            // also the fallback passed to FromInt.
            int type = PlayerPrefs.GetInt(keyPrefix + TYPE_KEY, (int)defaultType);
            int isAscending = PlayerPrefs.GetInt(keyPrefix + ASCENDING_KEY, defaultAscending ? 1 : 0);
            SortingType sortingType = EnumUtil.FromInt(type, defaultType);
            // Only a stored 1 reads as ascending; 0 or any other int reads as descending.
            return new SortingOption { type = sortingType, isAscending = isAscending == 1 };
        }

        private static bool LoadUnreadState(string keyPrefix, bool defaultState)
        {
            // As with direction, only a stored 1 reads as true.
            return PlayerPrefs.GetInt(keyPrefix, defaultState ? 1 : 0) == 1;
        }
    }

    public static class SortingTypeExtensions
    {
        /// <summary>
        /// Creation, priority, comment, update and unread sorts default to descending; status,
        /// deadline, assignee and title default to ascending; any other type defaults to
        /// descending.
        /// </summary>
        public static bool GetDefaultAscending(this SortingType sortingType)
        {
            switch (sortingType)
            {
                case SortingType.CreationDate:
                case SortingType.Priority:
                case SortingType.LastCommentDate:
                case SortingType.LastUpdateDate:
                case SortingType.Unread:
                    return false;

                case SortingType.Status:
                case SortingType.Deadline:
                case SortingType.Assignee:
                case SortingType.Title:
                    return true;

                default:
                    return false;
            }
        }
    }
}
