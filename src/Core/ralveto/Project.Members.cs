using ralveto.db;

namespace ralveto
{
    // Members of Project that its files use and none of them declares.
    public partial class Project
    {
        /// <summary>Backing field of the storage property (Project.MiscFilesAndNotifications.cs).</summary>
        private Storage _storage;

        /// <summary>The revision being worked on, as Rollback and Copy (Project.RollbackAndCopy.cs) name it.</summary>
        private ProjectRev cur { get { return _currentProjectRev; } }
    }
}
