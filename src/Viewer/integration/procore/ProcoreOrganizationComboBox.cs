/*
 * Combo box specialised for Procore organizations, plus a wrapper that exposes a Company's name
 * through IGotName. The wrapper keeps the original Company for later requests.
 */
using static amazon.lib.Procore;
using aux;
using UnityEngine;

namespace integration.procore
{
    public class ProcoreOrganizationComboBox : ProcoreIntegrationComboBox<ProcoreOrganizationWrapper>
    {
    }


    public class ProcoreOrganizationWrapper : IGotName
    {
        public ProcoreOrganizationWrapper(Company organization)
        {
            this.organization = organization;
        }

        public Company organization { get; private set; }

        public string nameStr
        {
            get { return organization.Name; }
        }
    }
}
