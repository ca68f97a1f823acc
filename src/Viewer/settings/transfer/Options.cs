/*
 * Holds one transfer request's choices: three conflict-handling flags, a source project, a list of
 * target projects and a set of checked option types.
 */
using System.Collections.Generic;
using System.Linq;

namespace settings.transfer
{
    public class Options
    {
        /// <summary>
        /// Replacing existing values defaults to on; the two user-related flags default to off.
        /// </summary>
        public bool replaceExistingValuesInGeneralConflicts = true;
        public bool setNewUserRoleOnConflict;
        public bool removeNonExistingUser;
        
        public ProjectWrapper sourceProject { get; private set; }
        public List<ProjectWrapper> targetProjects { get; private set; }

        private HashSet<OptionType> selectedOptionTypes;

        public int CheckedOptionCount => selectedOptionTypes.Count;

        /// <summary>
        /// true checks all seven option types; false starts with none checked.
        /// </summary>
        public Options(bool defaultCheckValue)
        {
            selectedOptionTypes = new HashSet<OptionType>();
            targetProjects = new List<ProjectWrapper>();
            if (defaultCheckValue)
            {
                selectedOptionTypes.Add(OptionType.Tags);
                selectedOptionTypes.Add(OptionType.ClashSyncSettings);
                selectedOptionTypes.Add(OptionType.Reports);
                selectedOptionTypes.Add(OptionType.SharedIssueFilters);
                selectedOptionTypes.Add(OptionType.StampTemplates);
                selectedOptionTypes.Add(OptionType.Dashboards);
                selectedOptionTypes.Add(OptionType.UsersAndPermissions);
            }
        }

        /// <summary>
        /// A null argument becomes an empty list, so targetProjects is never null and
        /// targetProjects.Count can be read safely. A non-null list is stored as given, so later
        /// changes to the caller's list show up here.
        /// </summary>
        public void SetTargetProjects(List<ProjectWrapper> projects)
        {
            if (projects == null)
            {
                projects = new List<ProjectWrapper>();
            }
            targetProjects = projects;
        }

        public void SetSourceProject(ProjectWrapper project)
        {
            sourceProject = project;
        }

        /// <summary>
        /// The set ignores duplicate adds, and removing a type that is not checked does nothing, so
        /// CheckedOptionCount counts distinct checked types.
        /// </summary>
        public void SetOption(OptionType type, bool value)
        {
            if (value)
            {
                selectedOptionTypes.Add(type);
            }
            else
            {
                selectedOptionTypes.Remove(type);
            }
        }

        public void DeselectAll()
        {
            selectedOptionTypes.Clear();
        }

        public bool IsChecked(OptionType type)
        {
            return selectedOptionTypes.Contains(type);
        }

        public bool AnyChecked()
        {
            return selectedOptionTypes.Any();
        }
    }
}
