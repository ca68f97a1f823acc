using amazon.lib;
using ralveto;

namespace settings.transfer
{
    /// <summary>
    /// A cloud project offered as transfer source or target, with the user's transfer rights on it
    /// (null until loaded). Shows its title in a list.
    /// </summary>
    public class ProjectWrapper : IGotName
    {
        public ProjectReference Reference { get; private set; }
        public string Uuid { get; private set; }
        public string Title { get; private set; }
        public TransferSettings.Responce Rights { get; set; }

        public ProjectWrapper(amazon.lib.RevisionControl.ProjectItem project)
        {
            Reference = project.Reference;
            Uuid = project.CloudUUID;
            Title = project.Title;
        }

        /// <summary>A project just created or loaded, with the rights already known for it.</summary>
        public ProjectWrapper(Project project, TransferSettings.Responce rights)
        {
            Reference = project.GetProjectReference();
            Uuid = Reference.BucketName;
            Title = project.Title;
            Rights = rights;
        }

        public string nameStr
        {
            get { return Title; }
        }
    }
}
