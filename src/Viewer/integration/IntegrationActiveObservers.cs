/*
 * Two observers publish, as a bool property that starts false, whether the loaded project's
 * external links hold a Procore entry or a Box entry. Each one recomputes in Refresh, which Awake
 * hooks to link changes and to project switches and also runs once, so the value is correct before
 * either event fires.
 */
using vim;

namespace integration.procore
{
    /// <summary>Whether the loaded project is connected to a Procore project.</summary>
    public class ProcoreIntegrationActiveObserver : EventedPropertyGet<bool>
    {
        public ProcoreIntegrationActiveObserver() : base(false) { }

        public void Awake()
        {
            ralveto.Project.OnExternalLinksChanged += obj => Refresh();
            LoadedProject.OnProjectWasChanged += (oldProj, newProj) => Refresh();
            Refresh();
        }

        void Refresh()
        {
            var links = LoadedProject.Instance != null ? LoadedProject.Instance.Params.ExternalLinks : null;
            // With no loaded project or no links the value is false, and it stays false until a
            // project carrying the entry is loaded or linked.
            Value = links != null && links.procore != null;
        }
    }
}

namespace integration.box
{
    /// <summary>Whether the loaded project is connected to a Box folder.</summary>
    public class BoxIntegrationActiveObserver : EventedPropertyGet<bool>
    {
        public BoxIntegrationActiveObserver() : base(false) { }

        public void Awake()
        {
            ralveto.Project.OnExternalLinksChanged += obj => Refresh();
            LoadedProject.OnProjectWasChanged += (oldProj, newProj) => Refresh();
            Refresh();
        }

        void Refresh()
        {
            var links = LoadedProject.Instance != null ? LoadedProject.Instance.Params.ExternalLinks : null;
            Value = links != null && links.box != null;
        }
    }
}
