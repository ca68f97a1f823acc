namespace ralveto
{
    public partial class Project
    {
        /// <summary>The sheet with the external uuid in the current revision (016's name of GetSheet); null when there is none.</summary>
        public Sheet Prj4_GetSheet(string external_uuid)
        {
            return GetSheet(external_uuid);
        }

        public partial class TeamUser
        {
            /// <summary>True when the user has neither a first nor a last name (FullName is then empty).</summary>
            public bool IsFullNameEmpty()
            {
                return string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName);
            }
        }
    }
}
