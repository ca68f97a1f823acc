/*
 * Adapts a Forge project to IGotName so that dropdowns display it by the project's name; the
 * project is fixed at construction.
 */
using static amazon.lib.Forge;
using UnityEngine;

namespace integration.forge
{
	public class ProjectWrapper : IGotName
	{
		public Project project { get; private set; }

		public ProjectWrapper(Project project)
		{
			this.project = project;
		}

		public string nameStr
		{
			get
			{
				return project.name;
			}
		}
	}
}
