/*
 * Combo box specialised for Procore projects, plus a wrapper that exposes a Project's name through
 * IGotName and keeps the Project itself.
 */
using static amazon.lib.Procore;
using UnityEngine;


namespace integration.procore
{
    public class ProcoreProjectComboBox : ProcoreIntegrationComboBox<ProcoreProjectWrapper>
    {
    }


    public class ProcoreProjectWrapper : IGotName
    {
        public ProcoreProjectWrapper(Project project)
        {
            this.project = project;
        }

        public Project project { get; private set; }

        public string nameStr
        {
            get { return project.Name; }
        }
    }
}
