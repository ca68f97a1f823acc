namespace vim
{
	public partial class UserInfo
	{
		/// <summary>The project the user has open now (the last one whose revision was selected).</summary>
		public static ralveto.Project Project { get; private set; }

		public static void ProjectOpen(ralveto.Project project)
		{
			Project = project;
		}

		public static void ProjectClose()
		{
			Project = null;
		}
	}
}
