/*
 * Adapts the TransferSettings new-project rights call to the ILoader interface, so the import
 * controller can wrap it and cancel it.
 */
using System;
using amazon.lib;
using amazon.lib.vim4;
using loader;
using ralveto;

namespace settings.transfer.import
{
    public class ImportSettingsForNewProjectRightsLoader : ILoader<amazon.lib.TransferSettings.Responce>
    {
        private readonly ProjectReference projectReference;
        private readonly string licenseUuid;

        public ImportSettingsForNewProjectRightsLoader(ProjectReference projectReference, string licenseUuid)
        {
            this.projectReference = projectReference;
            this.licenseUuid = licenseUuid;
        }

        /// <summary>
        /// Only the response is passed on to the handler; the ResultInfo argument is not forwarded.
        /// </summary>
        public void Load(Action<amazon.lib.TransferSettings.Responce> loadHandler)
        {
            TransferSettings.RequestNewProject(projectReference, licenseUuid,
                (ResultInfo result, amazon.lib.TransferSettings.Responce responce) =>
                {
                    loadHandler(responce);
                });
        }
    }
}
