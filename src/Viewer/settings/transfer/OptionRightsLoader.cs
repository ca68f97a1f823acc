/*
 * Loader that fetches transfer rights for one source project against a list of target project ids
 * and hands the response list to a callback.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using loader;
using ralveto;

namespace settings.transfer
{
    public class OptionRightsLoader : ILoader<List<TransferSettings.Responce>>
    {
        private readonly ProjectReference sourceProjectReference;
        private readonly List<string> targetProjectsUuids;

        public OptionRightsLoader(ProjectReference sourceProjectReference, List<string> targetProjectsUuids)
        {
            this.sourceProjectReference = sourceProjectReference;
            this.targetProjectsUuids = targetProjectsUuids;
        }

        /// <summary>
        /// The result flag from RequestShow is dropped; the handler receives only the response
        /// list.
        /// </summary>
        public void Load(Action<List<TransferSettings.Responce>> loadHandler)
        {
            TransferSettings.RequestShow(sourceProjectReference, targetProjectsUuids, (result, responces) => { loadHandler(responces); });
        }
    }
}
