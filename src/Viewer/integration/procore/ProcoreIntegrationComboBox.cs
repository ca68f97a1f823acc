using System.Collections.Generic;
using UnityEngine;
using amazon.lib;

namespace integration.procore
{
	/// <summary>Drop-down list of the Procore connection steps; selects its only entry at once.</summary>
	public class ProcoreIntegrationComboBox<DATA> : OneSelectToggleDropdownWithCanvas<DATA>
		where DATA : class, IGotName
	{
		[Header("Custom Settings")]
		[SerializeField]
		private int maxVisibleElements = 6;

		/// <summary>Fills the list (entries of DATA or of a kind derived from it); a single entry is selected.</summary>
		public void Refresh<T>(List<T> elements) where T : DATA
		{
			var list = elements.ConvertAll(x => (DATA)x);
			Refresh(list, maxVisibleElements, list.Count == 1 ? 0 : -1);
		}

		public void DeselectItem()
		{
			SelectByIndex(-1, true);
		}
	}

	/// <summary>An organization known only by its name (the connected one, shown while editing the connection).</summary>
	public class OrganizationWrapper : ProcoreOrganizationWrapper
	{
		public OrganizationWrapper(string name) : base(new Procore.Company { Name = name })
		{
		}
	}

	/// <summary>A Procore project known only by its name (the connected one, shown while editing the connection).</summary>
	public class ProjectWrapper : ProcoreProjectWrapper
	{
		public ProjectWrapper(string name) : base(new Procore.Project { Name = name })
		{
		}
	}
}
