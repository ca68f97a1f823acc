using amazon.lib;
using System;
using System.Collections.Generic;

namespace settings.transfer
{
    /// <summary>
    /// Class that validates the target projects against the ability to transfer a given option type.
    /// Target projects are classified into three groups: transferable, restricted and limited transferable.
    /// Restricted ones cannot be picked by the user for the given option, while transferable ones can, but
    /// with a warning that not all data will be transferred. It is also possible to expand the error reasoning,
    /// by storing more validation data in a single target project.
    /// 
    /// Usage:
    /// a) Instantiate
    /// b) For each selection change (in source or target projects) call ValidateOptions.
    /// c) Read results via 'results' dictionary. Loop by key - one result - for each option type. 
    /// </summary>
    public class OptionRightsValidator
    {
        /// <summary>
        /// There is one result for each option type.
        /// </summary>
        public Dictionary<OptionType, OptionRightsValidationResult> results { get; private set; }
        

        /// <summary>
        /// One result holder per option type; an option type not added here gets no validation.
        /// </summary>
        public OptionRightsValidator()
        {
            results = new Dictionary<OptionType, OptionRightsValidationResult>();
            CreateResultHolder(OptionType.Tags);
            CreateResultHolder(OptionType.ClashSyncSettings);
            CreateResultHolder(OptionType.Reports);
            CreateResultHolder(OptionType.SharedIssueFilters);
            CreateResultHolder(OptionType.StampTemplates);
            CreateResultHolder(OptionType.Dashboards);
            CreateResultHolder(OptionType.UsersAndPermissions);
        }
        
        public void ValidateOptions(Options currentOptions)
        {
            foreach (var kvp in results)
            {
                var result = kvp.Value;
                // Results are reused between calls, so lists are cleared before each run.
                ClearResultHolder(result);
                var rightAccessor = SettingsTransferExtensions.GetRightAccessor(result.type);
                ValidateOption(rightAccessor, currentOptions.sourceProject, currentOptions.targetProjects, result);
            }
        }

        private  void ValidateOption(Func<amazon.lib.TransferSettings.Responce, amazon.lib.TransferSettings.Responce.Right> rightAccessor, ProjectWrapper sourceProject, List<ProjectWrapper> targetProjects, OptionRightsValidationResult result)
        {
            // With no source, no targets or no rights mapping for the type, every target counts as
            // restricted.
            if (sourceProject == null || targetProjects.Count == 0 || rightAccessor == null)
            {
                result.restrictedTargetProjects.AddRange(targetProjects);
                return;
            }
            
            foreach (var target in targetProjects)
            {
                // Targets whose rights have not loaded yet are restricted.
                if (target.Rights == null)
                {
                    result.restrictedTargetProjects.Add(target);
                    continue;
                }
                var right = rightAccessor(target.Rights);
                if (right == TransferSettings.Responce.Right.NONE)
                {
                    result.restrictedTargetProjects.Add(target);
                    continue;
                }
                // DISPLAY and LIMITED targets go in both the limited and the transferable lists,
                // so limited is a subset of transferable.
                if (right == TransferSettings.Responce.Right.DISPLAY || right == TransferSettings.Responce.Right.LIMITED)
                {
                    result.limitedTargetProjects.Add(target);
                }
                result.transferableTargetProjects.Add(target);
            }
        }

        private void CreateResultHolder(OptionType type)
        {
            results.Add(type,new OptionRightsValidationResult(type));
        }

        private void ClearResultHolder(OptionRightsValidationResult result)
        {
            result.transferableTargetProjects.Clear();
            result.restrictedTargetProjects.Clear();
            result.limitedTargetProjects.Clear();
        }
    } 

    /// <summary>
    /// Grouping of target projects for one option type, refilled on each ValidateOptions call.
    /// </summary>
    public class OptionRightsValidationResult
    {
        public OptionType type { get; private set; }

        public List<ProjectWrapper> transferableTargetProjects { get; private set; }
        
        public List<ProjectWrapper> restrictedTargetProjects { get; private set; }
        
        public List<ProjectWrapper> limitedTargetProjects { get; private set; }

        public OptionRightsValidationResult(OptionType type)
        {
            this.type = type;
            transferableTargetProjects = new List<ProjectWrapper>();
            restrictedTargetProjects = new List<ProjectWrapper>();
            limitedTargetProjects = new List<ProjectWrapper>();
        }
    }
}
