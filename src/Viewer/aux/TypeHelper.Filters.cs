using System.Collections.Generic;

namespace aux
{
    public static partial class TypeHelper
    {
        /// <summary>How a team member is shown and sorted: the full name, else the e-mail.</summary>
        public static string FullNameOrEmail(this ralveto.Project.TeamUser user)
        {
            if (user == null)
                return string.Empty;
            var fullName = user.FullName;
            return string.IsNullOrEmpty(fullName) ? (user.EMail ?? string.Empty) : fullName;
        }

        /// <summary>The rules of a filter preset; an empty list when the preset has none.</summary>
        public static List<vim.MarkerFilterPreset.Rule> notNullRules(vim.MarkerFilterPreset preset)
        {
            if (preset == null || preset.Rules == null)
                return new List<vim.MarkerFilterPreset.Rule>();
            return preset.Rules;
        }
    }
}
